namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// How much a control message is worth, which is independent of how it travels.
/// </summary>
public enum ControlTier {
    /// <summary>
    /// State that only means something now. A newer copy may displace a queued one.
    /// </summary>
    Volatile = 0,

    /// <summary>
    /// A change of record. May be superseded by a newer copy and needs no acknowledgement.
    /// </summary>
    Reported = 1,

    /// <summary>
    /// A message whose delivery must be acknowledged.
    /// </summary>
    Confirmed = 2,

    /// <summary>
    /// An acknowledgement. Never superseded, so a full queue cannot evict it; not acknowledged itself.
    /// </summary>
    Ordered = 3,

    /// <summary>The App's name for <see cref="Volatile"/>.</summary>
    Disposable = Volatile,
}

/// <summary>
/// Volatile never prefers the standby path and only Confirmed needs acknowledgement. That leaves
/// Reported as the one tier that is both supersedable and standby-first from its first attempt.
/// Confirmed uses the primary path until a retry.
/// </summary>
public static class ControlTiers
{
    /// <summary>
    /// Whether a queued pending copy of this message may be discarded in favour of a newer one.
    /// </summary>
    public static bool IsSupersedable(this ControlTier tier)
        => tier is ControlTier.Volatile or ControlTier.Reported;

    /// <summary>
    /// Whether a message should try the standby link first on a dual-track connection.
    /// </summary>
    public static bool PrefersStandbyPath(this ControlTier tier, int attempt = 1) => tier switch
    {
        ControlTier.Reported => true,

        // Only once the first attempt has failed.
        ControlTier.Confirmed => attempt > 1,

        _ => false,
    };

    /// <summary>
    /// Whether delivery of this message must be acknowledged.
    /// </summary>
    public static bool RequiresAcknowledgement(this ControlTier tier) => tier is ControlTier.Confirmed;
}
