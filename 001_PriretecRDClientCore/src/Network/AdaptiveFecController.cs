namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// One FEC decision: the scale to apply and what it says about the link.
/// </summary>
public readonly record struct FecDecision(double Scale, int CleanWindows, string Band, string Reason)
{
    public override string ToString() => $"fec={Scale:F2} ({Band}: {Reason})";
}

/// <summary>
/// Turns the selected network's own measurements into a FEC scale.
///
/// This controller works on what a round has just seen (receiver loss + peer delivery,
/// both already rates), pushes toward the measured band, and relaxes only after several
/// clean rounds in a row.
///
/// Congestion is not corruption. When the round reports congestion, parity is held
/// instead of raised — adding overhead to a saturated path is how a loss signal becomes
/// a delivery collapse.
/// </summary>
public sealed class AdaptiveFecController
{
    /// <summary>No link ever goes below this, and a non-zero ceiling still means protection.</summary>
    public const double Floor = 1.0;

    /// <summary>Clean rounds that must pass before parity is relaxed (then one at a time).</summary>
    public const int WindowsBeforeRelaxing = 3;

    /// <summary>
    /// Hard ceiling regardless of what the operator asks for.
    /// </summary>
    public const double MaxScale = 2.5;

    /// <summary>
    /// Consecutive clean rounds counted so far toward relaxing parity.
    /// </summary>
    public int CleanWindows => Volatile.Read(ref _cleanWindows);

    private int _cleanWindows;

    /// <summary>
    /// Decide the scale for one round.
    ///
    /// <paramref name="evidence"/> is the round's own measurement: the receiver's loss
    /// rate and the peer's delivery ratio. <paramref name="ceiling"/> is the selected operator
    /// maximum (0 → off, clamped to at most 2.5) and <paramref name="currentScale"/> what is applied now.
    /// </summary>
    public FecDecision Observe(FecEvidence evidence, UdpSettings settings, double ceiling, double currentScale)
    {
        // A ceiling at or below zero, negative included, turns parity off; anything above 2.5 is
        // cut to 2.5. The off result reports zero clean windows but leaves the stored count as it
        // is.
        var maxScale = Math.Clamp(ceiling, 0.0, MaxScale);
        if (maxScale <= 0)
        {
            return new FecDecision(0.0, 0, "off", "parity is switched off for this session");
        }

        // No measurement this round — hold rather than spend more on a loss we never measured.
        if (evidence.LossRate is null && evidence.PeerDeliveryRatio is null)
        {
            return new FecDecision(currentScale, CleanWindows, "hold", "no measurement yet");
        }

        // The bands are judged against both ends of the round, and the verdict is worded
        // differently for each so the operator can tell which bound decided it.
        // Both are already proportions, so they escalate independently.
        var heavyLoss = Math.Clamp(settings.FecHeavyLossRate, 0.001, 0.90);
        // Medium loss may never exceed heavy loss, so any round that is heavy by loss is also
        // medium.
        var mediumLoss = Math.Clamp(settings.FecMediumLossRate, 0.001, heavyLoss);
        var heavyDelivery = Math.Clamp(settings.FecHeavyDeliveryRatio, 0.05, 0.95);
        // Medium delivery may never fall below heavy delivery, so a heavy delivery shortfall is
        // always also a medium one.
        var mediumDelivery = Math.Clamp(settings.FecMediumDeliveryRatio, heavyDelivery, 0.999);

        // Loss is tested before delivery, so when both trip, the reason names the loss figure.
        var measuredHeavy = evidence.LossRate is double lr && lr >= heavyLoss
            ? $"loss {lr:P0} ≥ {heavyLoss:P0}"
            : evidence.PeerDeliveryRatio is double pd && pd < heavyDelivery
                ? $"peer delivery {pd:P0} < {heavyDelivery:P0}"
                : null;
        var measuredMedium = evidence.LossRate is double lm && lm >= mediumLoss
            ? $"loss {lm:P0} ≥ {mediumLoss:P0}"
            : evidence.PeerDeliveryRatio is double pm && pm < mediumDelivery
                ? $"peer delivery {pm:P0} < {mediumDelivery:P0}"
                : null;

        // What the evidence asks for this round.
        double wanted;
        string band;
        string reason;
        // With ceiling 2.5 the bands give heavy 2.5, medium 1.9 (1.0 + 1.5 × 0.6) and light 1.0.
        if (measuredHeavy is not null)
        {
            wanted = maxScale;
            band = "heavy";
            reason = measuredHeavy;
        }
        else if (measuredMedium is not null)
        {
            // Between quiet and heavy, go 60 % of the way from the floor to the ceiling.
            wanted = 1.0 + ((maxScale - 1.0) * 0.6);
            band = "medium";
            reason = measuredMedium;
        }
        else
        {
            // With a ceiling below 1.0 the ceiling becomes the floor; for ceiling 0.5, medium's
            // 0.7 is clamped back to 0.5.
            wanted = Math.Min(1.0, maxScale);
            band = "light";
            reason = evidence.LossRate is double lq
                ? $"loss {lq:P0} under {mediumLoss:P0}"
                : evidence.PeerDeliveryRatio is double pd2
                    ? $"peer delivery {pd2:P0} healthy"
                    : "no loss measured";
        }

        // "off" is the operator's choice (ceiling 0, handled above) and nowhere else.
        // Clamp to [floor, maxScale] so the wanted scale never exceeds the ceiling.
        wanted = Math.Clamp(wanted, Math.Min(1.0, maxScale), maxScale);

        // Congestion is not corruption. When the round reports congestion, raising parity
        // would only add load to the saturated path; hold instead.
        if (evidence.Congested && wanted > currentScale + 1e-9)
        {
            // Congestion blocks only raises; holds and relaxes still go through, and the clean
            // count is left untouched.
            return new FecDecision(
                currentScale, CleanWindows, "hold",
                $"{reason} — congestion, not corruption: holding parity at {currentScale:F2}");
        }

        // The 1e-9 margin stops floating-point noise from counting as a change. A raise restarts
        // the relax countdown.
        if (wanted > currentScale + 1e-9)
        {
            Volatile.Write(ref _cleanWindows, 0);
            return new FecDecision(wanted, 0, band, reason);
        }

        if (wanted < currentScale - 1e-9)
        {
            // Relax slowly: only after N consecutive clean rounds.
            var cleanWindows = Interlocked.Increment(ref _cleanWindows);
            // The third consecutive lower-wanting round relaxes, and it drops straight to the
            // wanted scale, not in steps.
            if (cleanWindows < WindowsBeforeRelaxing)
            {
                return new FecDecision(currentScale, cleanWindows, band,
                    $"{reason} — holding {currentScale:F2} for {cleanWindows}/{WindowsBeforeRelaxing} clean windows");
            }

            Volatile.Write(ref _cleanWindows, 0);
            return new FecDecision(wanted, 0, band, reason);
        }

        // A round that wants the current scale breaks the streak, so clean rounds must be
        // consecutive.
        Volatile.Write(ref _cleanWindows, 0);
        return new FecDecision(currentScale, 0, band, reason);
    }

}
