namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Classifies an arriving media packet against the stream epoch the incoming-
/// media stats actor last accepted.
/// </summary>
public enum MediaEpochVerdict
{
    /// <summary>Belongs to the current stream; account it.</summary>
    Current,

    /// <summary>
    /// Carries no epoch. Account it; it may still confirm a path.
    /// </summary>
    Unmeasured,

    /// <summary>
    /// From a stream newer than the one last accepted. Park until it restarts.
    /// </summary>
    PendingRestart,

    /// <summary>
    /// From a stream older than the one last accepted. Drop it; do not
    /// abandon the current stream over it.
    /// </summary>
    Superseded,
}

/// <summary>
/// Epochs are compared as plain numbers; a negative value means no epoch.
/// </summary>
public static class MediaStreamEpochPolicy
{
    /// <summary>Own the stream this packet belongs to, or sit out.</summary>
    public static MediaEpochVerdict Classify(long knownEpoch, long incomingEpoch)
    {
        // A missing incoming epoch is checked first, so it stays Unmeasured even when no stream is
        // known yet.
        if (incomingEpoch < 0) return MediaEpochVerdict.Unmeasured;
        // With no known epoch, any packet that carries one is taken as Current.
        if (knownEpoch < 0) return MediaEpochVerdict.Current;
        if (incomingEpoch == knownEpoch) return MediaEpochVerdict.Current;
        // With known epoch 4: 4 is Current, 5 is PendingRestart, 3 is Superseded. PendingRestart
        // may confirm a path but is not counted.
        return incomingEpoch > knownEpoch
            ? MediaEpochVerdict.PendingRestart
            : MediaEpochVerdict.Superseded;
    }

    /// <summary>Does this packet count towards what the stream measured?</summary>
    public static bool CountsAsMeasurement(MediaEpochVerdict verdict) =>
        verdict is MediaEpochVerdict.Current or MediaEpochVerdict.Unmeasured;

    /// <summary>May it confirm the stream's path?</summary>
    public static bool MayConfirmPath(MediaEpochVerdict verdict) =>
        verdict is MediaEpochVerdict.Current or MediaEpochVerdict.Unmeasured or MediaEpochVerdict.PendingRestart;
}
