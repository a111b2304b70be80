/*
 * Decides whether one repair resend of a (message, fragment) pair may be written now. It rejects a
 * repeat of the same pair within one second, then charges the wire bytes to a token bucket. The
 * bucket refills at one eightieth of the configured rate, capped at 32,000 bytes/s, or at 8,000
 * bytes/s when no positive rate is given. One lock guards both the remembered pairs and the
 * bucket, so concurrent callers share one budget.
 */
using System.Linq;

namespace Priretec.RD.Client.Core.Network;

/// <summary>Bounds repair writes independently of inbound NACK rate. One copy/fragment and 1s duplicate cooldown.</summary>
public sealed class UdpNackRepairLimiter
{
    private const long DuplicateWindowMs = 1000;
    private const long RememberWindowMs = 2000;
    private const int MaxRememberedFragments = 1024;
    // Before a configured rate is known, repairs are paced at this bounded default.
    private const double UnpacedCeilingBytesPerSecond = 8_000;
    // A handcrafted huge optional rate must not turn loss repair into a media stampede.
    private const double MaxRepairBytesPerSecond = 32_000;
    private readonly object _gate = new();
    private readonly Dictionary<(ushort MessageId, int Fragment), long> _recent = [];
    private double _tokens;
    private long _lastMs;

    public bool TryAdmit(ushort messageId, int fragmentIndex, int wireBytes, long configuredRateBps, long nowMs)
    {
        if (fragmentIndex < 0 || wireBytes <= 0) return false;
        lock (_gate)
        {
            // Pairs older than two seconds are pruned first, so only recent pairs count toward the
            // duplicate check and the size cap.
            foreach (var stale in _recent.Where(pair => nowMs - pair.Value > RememberWindowMs).Select(pair => pair.Key).ToArray()) _recent.Remove(stale);
            var key = (messageId, fragmentIndex);
            if (_recent.TryGetValue(key, out var previous) && nowMs - previous < DuplicateWindowMs) return false;

            // For example, a configured 1,000,000 bytes/s gives 12,500 bytes/s and a burst of
            // max(1400, 3125) = 3125 bytes.
            var rate = configuredRateBps > 0 ? Math.Min(MaxRepairBytesPerSecond, configuredRateBps / 80.0) : UnpacedCeilingBytesPerSecond;
            var burstCapacity = Math.Max(1400, rate * 0.25);
            // A _lastMs of zero means no call yet, so the first call starts with a full bucket.
            if (_lastMs == 0) { _tokens = burstCapacity; _lastMs = nowMs; }
            else
            {
                var elapsed = Math.Max(0, nowMs - _lastMs);
                _tokens = Math.Min(burstCapacity, _tokens + rate * elapsed / 1000.0);
                _lastMs = Math.Max(_lastMs, nowMs);
            }
            if (_tokens < wireBytes) return false;
            _tokens -= wireBytes;
            // Only an admitted resend is remembered, so a rejected one may try again before the
            // cooldown ends.
            _recent[key] = nowMs;
            // Oldest entries are evicted until at most 1024 remain.
            if (_recent.Count > MaxRememberedFragments)
                foreach (var stale in _recent.OrderBy(pair => pair.Value).Take(_recent.Count - MaxRememberedFragments).Select(pair => pair.Key).ToArray()) _recent.Remove(stale);
            return true;
        }
    }
}
