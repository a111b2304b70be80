namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Initial file-delivery bitrate from peer evidence.
///
/// The inputs are the peer's measured delivery ratio and the last RTT to the same peer.
/// Every input is validated; an empty store, any invalid evidence, and a non-direct
/// (relayed) path all keep the blind start unchanged.
/// </summary>
public static class StartupBitratePolicy
{
    /// <summary>
    /// How fresh the peer evidence may be for a start.
    /// </summary>
    public const double WindowSeconds = 10d;

    /// <summary>
    /// The smallest change worth applying.
    /// </summary>
    public const int MinChangeBps = 100_000;

    /// <summary>Floor for an evidence-based start.</summary>
    public const long MinStartupBps = 800_000;

    /// <summary>
    /// Ceiling for an evidence-based start.
    /// </summary>
    public const long MaxStartupBps = 6_000_000;

    /// <summary>
    /// Scales the start by what the peer delivered. Missing or invalid delivery is no
    /// evidence, so the factor stays at 1.
    /// </summary>
    public static double DeliveryFactor(double? delivery) => delivery switch
    {
        { } d when double.IsFinite(d) && d is >= 0d and <= 1d => Math.Clamp(0.5 + d, 0.5, 2d),
        _ => 1d,
    };

    /// <summary>
    /// The last RTT to THIS peer, banded. Returning 1.0 when <c>rtt</c> is absent or invalid
    /// leaves the start unchanged.
    /// </summary>
    public static double RttFactor(double? rttMs) => rttMs switch
    {
        { } r when double.IsFinite(r) && r > 0 => r switch
        {
            <= 80 => 1.5,
            <= 200 => 1.25,
            <= 500 => 1.0,
            <= 900 => 0.75,
            _ => 0.5,
        },
        _ => 1d,
    };

    /// <summary>
    /// All three must hold. These are the same checks the factors make, so an evidence-based start
    /// never mixes a measured factor with a fallback 1.
    /// </summary>
    public static bool HasEvidence(StartupEvidence evidence) =>
        evidence.IsDirect
        && evidence.PeerDelivery is { } d && double.IsFinite(d) && d is >= 0d and <= 1d
        && evidence.RttMs is { } rtt && double.IsFinite(rtt) && rtt > 0;

    /// <summary>
    /// The initial delivery bitrate. Without evidence the blind start is returned as is.
    /// Otherwise the result is floored at <see cref="MinStartupBps"/> (or <paramref name="minBps"/>
    /// if higher) and capped at <paramref name="maxBps"/> and <see cref="MaxStartupBps"/>;
    /// the ceiling never drops below the floor.
    /// </summary>
    public static long For(long blindBps, long minBps, long maxBps, StartupEvidence evidence)
    {
        // The blind start is returned unclamped, so it may lie outside minBps..maxBps and below
        // MinStartupBps.
        if (!HasEvidence(evidence)) return blindBps;

        // Each factor spans 0.5..1.5, so the product is 0.25..2.25 × blind. Blind 2,000,000,
        // delivery 0.9, RTT 60 ms: 2,000,000 × 1.4 × 1.5 = 4,200,000.
        double wanted = blindBps * DeliveryFactor(evidence.PeerDelivery) * RttFactor(evidence.RttMs);

        long floor = Math.Max(minBps, MinStartupBps);
        // Raising the ceiling to the floor keeps Math.Clamp from throwing when min exceeds max.
        // minBps 1,000,000 with maxBps 500,000 yields a fixed 1,000,000.
        long ceiling = Math.Max(floor, Math.Min(Math.Max(floor, maxBps), MaxStartupBps));
        return Math.Clamp((long)Math.Round(wanted), floor, ceiling);
    }

    /// <summary>
    /// Whether the rate should actually change. Symmetric on purpose: the rate may move
    /// up as well as down.
    /// </summary>
    public static bool ShouldApply(long current, long next) => Math.Abs(next - current) >= MinChangeBps;
}
