namespace Priretec.RD.Client.Core.Network;

public readonly record struct TuningTarget(
    TuningTargetKind Kind,
    StreamTransport? Path,
    int ConnectedPaths,
    string Reason)
{
    /// <summary>
    /// Only a resolved single path may be published as one. An ambiguous set
    /// blends two flows (bloat + loss from both, at once).
    /// </summary>
    public bool MayPublish => Kind == TuningTargetKind.SinglePath;
}

/// <summary>
/// The tuning target is the single connected path, or nothing. When more than
/// one is connected there is no trustworthy single target, so none is published.
/// </summary>
public static class NetworkTuningTarget
{
    /// <summary>
    /// Null and disconnected candidates are skipped. The whole sequence is always walked, so the
    /// Reason carries the full connected count.
    /// </summary>
    public static TuningTarget Select(IEnumerable<StreamTransport> candidates)
    {
        StreamTransport? first = null;
        var connected = 0;
        foreach (var candidate in candidates)
        {
            if (candidate is null || !candidate.IsConnected)
                continue;
            connected++;
            // This is only published when exactly one candidate is connected. In that case it is
            // that candidate.
            first = candidate;
        }

        // With two or more connected paths the count is kept but Path is null, so MayPublish is
        // false.
        return connected switch
        {
            0 => new TuningTarget(TuningTargetKind.NoPath, null, 0, "no-connected-path"),
            1 => new TuningTarget(TuningTargetKind.SinglePath, first, 1, "one-connected-path"),
            _ => new TuningTarget(TuningTargetKind.Ambiguous, null, connected, $"{connected}-connected-paths"),
        };
    }
}
