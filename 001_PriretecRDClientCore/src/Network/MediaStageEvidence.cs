namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Snapshot of one media stage's frame counters and timings.
/// </summary>
public sealed record MediaStageEvidence(
    MediaStage Stage,
    long Started,
    long Completed,
    long Dropped,
    long LastStartedFrameId,
    long LastCompletedFrameId,
    double? MillisecondsSinceLastStart,
    double? MillisecondsSinceLastCompletion,
    double LastElapsedMs,
    double AverageElapsedMs,
    long? LastDropFrameId,
    string? LastDropReason)
{
    /// <summary>True when more frames have started than were completed or dropped, and the last start
    /// is at least <paramref name="thresholdMs"/> milliseconds old.</summary>
    public bool IsStalled(double thresholdMs)
        => Started > Completed + Dropped && MillisecondsSinceLastStart is { } ageMs && ageMs >= thresholdMs;

    /// <summary>True when no completion has been seen, or the last one is at least
    /// <paramref name="thresholdMs"/> milliseconds old.</summary>
    public bool IsQuiet(double thresholdMs)
        => MillisecondsSinceLastCompletion is not { } ageMs || ageMs >= thresholdMs;

    /// <summary>
    /// Only the three counters count here; frame ids and timings are ignored. A stage that never
    /// completed a frame is quiet by IsQuiet even if nothing ever started, and this tells that
    /// untouched case apart.
    /// </summary>
    public bool HasEvidence => Started > 0L || Completed > 0L || Dropped > 0L;
}
