/*
 * Sorts a direct link into a LinkProfile from measured RTT, loss, delivery ratio and MTU, and
 * gives each profile a short label and guidance text. Classify returns Relayed for any non-direct
 * path before looking at the numbers. It then drops unusable readings through Measured, returns
 * Unknown if none remain, and tests the weak rules before the LAN rules, with Broadband as the
 * fallback. Profiles not listed in Describe or Guidance, Unknown among them, fall to the default
 * arm.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Measured evidence that may justify a profile: RTT, loss, delivery ratio and MTU.
/// </summary>
public readonly record struct ProfileEvidence(
    bool IsDirect,
    double? RttMs,
    double? LossRate,
    double? DeliveryRatio,
    int MtuBytes);

/// <summary>
/// The network class the product may tune for. The policy is deliberately small and testable:
/// callers must present measured evidence, and silence remains
/// <see cref="LinkProfile.Unknown"/> rather than becoming a fabricated
/// broadband or LAN classification.
/// </summary>
public static class NetworkProfilePolicy
{
    public const double LanRttMs = 40;
    public const double WeakRttMs = 500;
    public const double WeakDeliveryRatio = 0.90;
    public const double WeakLossRate = 0.10;
    public const int NarrowMtuBytes = 1200;

    public static LinkProfile Classify(ProfileEvidence evidence)
    {
        if (!evidence.IsDirect)
            return LinkProfile.Relayed;

        // Non-finite, negative or out-of-range readings, such as a loss of 1.5, become null and
        // count as unmeasured, not as zero.
        var rttMs = Measured(evidence.RttMs, min: 0, max: double.MaxValue);
        var lossRate = Measured(evidence.LossRate, min: 0, max: 1);
        var deliveryRatio = Measured(evidence.DeliveryRatio, min: 0, max: 1);
        // An MTU of zero or below counts as not reported.
        int? mtuBytes = evidence.MtuBytes <= 0 ? null : evidence.MtuBytes;
        bool measured = rttMs.HasValue || lossRate.HasValue || deliveryRatio.HasValue || mtuBytes.HasValue;
        if (!measured)
            return LinkProfile.Unknown;

        // A null never matches a pattern, so missing values never make a link weak. High RTT alone
        // is not enough: an RTT of 600 ms with delivery 0.95 passes this check.
        bool weak = (lossRate is >= WeakLossRate)
                    || (rttMs is > WeakRttMs && deliveryRatio is < WeakDeliveryRatio)
                    || (mtuBytes is < NarrowMtuBytes);
        if (weak)
            return LinkProfile.Weak;

        // A measured RTT of at most 40 ms is required, while other values may be absent. An RTT of
        // 20 ms with loss 0.01 passes the weak check but gives Broadband, because 0.01 exceeds
        // 0.005.
        bool lan = rttMs is <= LanRttMs
                      && deliveryRatio is null or >= 0.99
                      && lossRate is null or <= 0.005
                      && mtuBytes is null or >= 1400;
        return lan ? LinkProfile.Lan : LinkProfile.Broadband;
    }

    public static string Describe(LinkProfile profile) => profile switch
    {
        LinkProfile.Lan => "LAN",
        LinkProfile.Broadband => "broadband",
        LinkProfile.Weak => "weak link",
        LinkProfile.Relayed => "relayed",
        _ => "unmeasured",
    };

    public static string Guidance(LinkProfile profile) => profile switch
    {
        LinkProfile.Lan => "a direct path can carry the full ceiling; only the encoder's own pacing decides",
        LinkProfile.Broadband => "the ladders are sized for this path; a rung is earned by a window that proves it",
        LinkProfile.Weak => "expect a smaller picture and more parity; a relay path may be the better picture",
        LinkProfile.Relayed => "the numbers are the relay's, not the direct path's — direct stays a live option",
        _ => "nothing has been measured yet; no conclusion is drawn from silence",
    };

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static double? Measured(double? value, double min, double max) =>
        value is { } number && double.IsFinite(number) && number >= min && number <= max
            ? number
            : null;
}
