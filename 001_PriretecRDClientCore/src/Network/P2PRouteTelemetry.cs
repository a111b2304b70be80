/*
 * Turns cumulative counters from repeated reports into running totals by adding the difference
 * from the previous report. If any counter goes backwards, the source is treated as reset and the
 * new values count as fresh deltas. Totals change through Interlocked inside the lock, so their
 * properties can read them without locking. The latest-window deltas are read under the lock.
 */
using System.Globalization;
namespace Priretec.RD.Client.Core.Network;
public sealed class P2PRouteTelemetry
{
    private readonly object _gate = new();
    private long _directAttempts, _directSuccesses, _relayedBytes, _observedBytes;
    private long _lastAttempts, _lastSuccesses, _lastRelayed;
    private long _latestRelayDelta;
    private long _latestDirectDelta;
    private long _lastDirectBytes;
    public long DirectAttempts => Interlocked.Read(ref _directAttempts);
    public long DirectSuccesses => Interlocked.Read(ref _directSuccesses);
    public long RelayedBytes => Interlocked.Read(ref _relayedBytes);
    public long ObservedBytes => Interlocked.Read(ref _observedBytes);
    /// <summary>
    /// Null until at least one attempt has been counted, which keeps the result from dividing by
    /// zero.
    /// </summary>
    public double? DirectSuccessRate => DirectAttempts is > 0 and var attempts ? (double)DirectSuccesses / attempts : null;
    public double? RelayByteShare => ObservedBytes is > 0 and var observed ? (double)RelayedBytes / observed : null;

    /// <summary>
    /// Relay share for the most recently observed feedback window only.
    /// </summary>
    public double? LatestRelayByteShare
    {
        get
        {
            lock (_gate)
            {
                var total = _latestRelayDelta + _latestDirectDelta;
                return total > 0 ? (double)_latestRelayDelta / total : null;
            }
        }
    }

    public void Observe(long directAttempts, long directSuccesses, long relayedBytes, long directBytes)
    {
        directAttempts = Math.Max(0, directAttempts);
        // Successes are clamped to between 0 and attempts, so the success rate never goes above
        // 100%.
        directSuccesses = Math.Clamp(directSuccesses, 0, directAttempts);
        relayedBytes = Math.Max(0, relayedBytes);
        directBytes = Math.Max(0, directBytes);
        lock (_gate)
        {
            // Example: the last report had 10 attempts and this one has 3. That counts as a reset,
            // so 3 is added rather than −7.
            var reset = directAttempts < _lastAttempts || directSuccesses < _lastSuccesses || relayedBytes < _lastRelayed || directBytes < _lastDirectBytes;
            var dAttempts = reset ? directAttempts : directAttempts - _lastAttempts;
            var dSuccesses = reset ? directSuccesses : directSuccesses - _lastSuccesses;
            var dRelayed = reset ? relayedBytes : relayedBytes - _lastRelayed;
            var dDirect = reset ? directBytes : directBytes - _lastDirectBytes;
            _lastAttempts = directAttempts;
            _lastSuccesses = directSuccesses;
            _lastRelayed = relayedBytes;
            _lastDirectBytes = directBytes;
            _latestRelayDelta = dRelayed;
            _latestDirectDelta = dDirect;
            Interlocked.Add(ref _directAttempts, dAttempts);
            Interlocked.Add(ref _directSuccesses, dSuccesses);
            Interlocked.Add(ref _relayedBytes, dRelayed);
            // Observed bytes are the sum of relayed and direct deltas, so RelayByteShare is the
            // relayed fraction of all traffic seen.
            Interlocked.Add(ref _observedBytes, dRelayed + dDirect);
        }
    }
    public string Describe()
    {
        var attempts = DirectAttempts;
        var successRate = Percent(DirectSuccessRate);
        var relayShare = Percent(RelayByteShare);
        var latestRelayShare = Percent(LatestRelayByteShare);
        return $"direct_success={DirectSuccesses}/{attempts} ({successRate}) " +
            $"relay_bytes={RelayedBytes} observed_bytes={ObservedBytes} relay_share={relayShare} " +
            $"latest_relay_share={latestRelayShare}";

        // Example: 0.1234 becomes "12.3%" with invariant formatting, and null becomes "-".
        static string Percent(double? share) => share is { } value
            ? (value * 100).ToString("F1", CultureInfo.InvariantCulture) + "%"
            : "-";
    }
}
