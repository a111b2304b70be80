namespace Priretec.RD.Client.Core.Network
{
    // First successful tick of each start phase in the caller's monotonic clock, folded
    // into a single loggable line at the session result. Off the hot path by design:
    // these phases fire a handful of times per session, never per packet or per frame.
    public sealed class SessionStartSummary
    {
        public const string Bind = "bind";
        public const string Candidates = "candidates";
        public const string Stun = "stun";
        public const string CandidatesFull = "candidatesFull";
        public const string Punch = "punch";
        public const string Probe = "probe";
        public const string Relay = "relay";
        public const string MediaAck = "mediaAck";
        public const string FirstFrame = "firstFrame";
        public const string Direct = "direct";

        /// <summary>
        /// Output order, which differs from declaration order: MediaAck comes before Relay. Phases
        /// not listed are stored but never printed.
        /// </summary>
        private static readonly string[] Order =
        {
            Bind, Candidates, Stun, CandidatesFull, Punch, Probe, MediaAck, Relay, FirstFrame, Direct
        };

        private readonly long _originTick;
        private readonly object _gate = new object();
        private readonly System.Collections.Generic.Dictionary<string, long> _ticks =
            new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);

        public SessionStartSummary(long originTick) => _originTick = originTick;

        public void Mark(string phase, long tick)
        {
            // Non-positive ticks count as unset and are ignored.
            if (tick <= 0) return;
            lock (_gate)
            {
                // Only the first mark of a phase is kept, so later retries do not move it.
                if (!_ticks.ContainsKey(phase)) _ticks[phase] = tick;
            }
        }

        public bool Has(string phase)
        {
            lock (_gate) return _ticks.ContainsKey(phase);
        }

        public string Format()
        {
            lock (_gate)
            {
                return System.String.Join(" ", System.Linq.Enumerable.Select(Order,
                    phase => _ticks.TryGetValue(phase, out var at)
                        ? $"{phase}={System.Math.Max(0L, at - _originTick)}ms"
                        : $"{phase}=x"));
            }
        }
    }
}
