using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Bounds Auto's candidate re-learn: at most <see cref="MaxAsksPerSession"/> data messages
/// per connect, with <see cref="MinSpacingMs"/> between asks, and a later ask only if the
/// observed peer candidate fingerprint has changed.
///
/// Pure state machine so the caps are unit-testable without a live transport.
/// </summary>
public sealed class AutoCandidateRefreshPolicy
{
    /// <summary>Minimum spacing between two candidate asks.</summary>
    public const int MinSpacingMs = 30_000;

    /// <summary>Total candidate-refresh data messages allowed for one connect.</summary>
    public const int MaxAsksPerSession = 2;

    private readonly object _gate = new();
    private int _asks;
    private long _lastAskTick;
    private string? _lastAskedFingerprint;

    /// <summary>Asks already spent this session.</summary>
    public int Asks
    {
        get { lock (_gate) { return _asks; } }
    }

    /// <summary>
    /// True when another candidate ask is allowed now. A later ask is denied while still
    /// inside <see cref="MinSpacingMs"/> or when the observed candidate set is unchanged.
    /// </summary>
    public bool ShouldAsk(string? peerFingerprint, long nowTick)
    {
        lock (_gate)
        {
            if (_asks >= MaxAsksPerSession) return false;
            // The first ask of a session is always allowed, whatever the fingerprint or timing.
            if (_asks == 0) return true;
            // A later ask needs a known fingerprint that differs from the one last asked about.
            if (peerFingerprint is null || peerFingerprint == _lastAskedFingerprint) return false;
            // Spacing is measured from the last recorded ask: after an ask at 10_000, the next is
            // allowed from 40_000.
            return _lastAskTick == 0 || nowTick - _lastAskTick >= MinSpacingMs;
        }
    }

    /// <summary>Spend one ask against the session budget and remember what was asked.</summary>
    public void Record(string? peerFingerprint, long nowTick)
    {
        lock (_gate)
        {
            // This enforces no cap itself; call it only after ShouldAsk returned true.
            _asks++;
            _lastAskTick = nowTick;
            _lastAskedFingerprint = peerFingerprint;
        }
    }

    /// <summary>
    /// Fingerprint of the valid peer candidates, so an unchanged relearn is recognised and
    /// not re-asked. Order and duplicates do not count; only the reported IP:port set does.
    /// Returns an empty string for no candidates.
    /// </summary>
    public static string Fingerprint(IEnumerable<TransportCandidate>? candidates)
    {
        if (candidates is null) return string.Empty;
        return string.Join(",", candidates
            .Where(c => c is not null && c.Port is > 0 and <= 65535
                        && !string.IsNullOrWhiteSpace(c.IP))
            .Select(c => $"{c.IP}:{c.Port}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e, StringComparer.OrdinalIgnoreCase));
    }
}
