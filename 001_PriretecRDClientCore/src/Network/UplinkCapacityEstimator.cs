namespace Priretec.RD.Client.Core.Network;

/// <summary>Observable facts about the uplink for one measurement window.</summary>
/// <param name="SentBps">Bits per second carried toward the wire this window.</param>
/// <param name="QueueDelayMs">Sender queue delay, or null when the transport reports none.</param>
/// <param name="RttMs">Transport-smoothed round trip; zero or less when unknown.</param>
/// <param name="Delivery">Measured delivery ratio, or null when unavailable.</param>
/// <param name="SendsMedia">Whether the session currently sends anything to carry evidence about.</param>
public readonly record struct UplinkEvidence(
    double SentBps,
    double? QueueDelayMs,
    double RttMs,
    double? Delivery,
    bool SendsMedia);

/// <summary>Shared, pure policy for the measured-uplink pacing cap, applied to the uplink
/// the way <see cref="DecodeCapacityEstimator"/> is applied to decode.</summary>
/// <remarks>
/// <para>The cap engages only while the evidence says the transmit path itself is the
/// trouble: a standing queue or a delivery shortfall. Calm windows never shrink it.</para>
/// <para>Measure downward, recover with proof: a congested window resets the calm run
/// immediately; after <see cref="CalmWindowsToGrow"/> calm windows the cap climbs one
/// geometric step.</para>
/// <para>Transport-neutral: no kernel, socket, or WebRTC references here.</para>
/// </remarks>
public static class UplinkCapacityPolicy
{
    /// <summary>The narrow band: a measured carry above this is not treated as an uplink
    /// limit, so no cap is kept.</summary>
    public const long NarrowUplinkMaxBps = 3_000_000;

    /// <summary>Fraction of measured carry advertised as the video budget.</summary>
    public const double HeadroomRatio = 0.6;

    /// <summary>The file-transfer lane's share of a narrow uplink
    /// (<see cref="FileBudgetCap"/>).</summary>
    public const double FileBudgetShareOfUplink = 0.25;

    /// <summary>A window is congested when its RTT is this multiple of the quietest RTT
    /// seen.</summary>
    public const double StandingQueueRatio = 1.5;

    /// <summary>Floor under the RTT growth test, so a quiet minimum cannot turn ordinary
    /// jitter into a standing queue.</summary>
    public const double StandingQueueMinGrowthMs = 120;

    /// <summary>Windows sustaining congestion evidence before the cap steps —
    /// hysteresis against ordinary jitter.</summary>
    public const int EvidenceWindows = 2;

    /// <summary>Delivery ratio at which a window counts as clean.</summary>
    public const double HealthyDeliveryRatio = 0.9;

    /// <summary>Calm windows required before the cap may climb one step.</summary>
    public const int CalmWindowsToGrow = 4;

    /// <summary>Geometric recovery step.</summary>
    public const double RecoveryStepRatio = 1.5;

    /// <summary>Absolute floor under the derived ceiling so a near-zero estimate cannot strand the
    /// video below what it needs merely to keep flowing.</summary>
    public const long MinCeilingBps = 200_000;

    /// <summary>The threshold used when no configured minimum bitrate has arrived.</summary>
    public const double DefaultMinSentToJudgeBps = 500_000;

    /// <summary>Share of the session's own observed send rate a window must carry to
    /// be judged, once that rate has spoken.</summary>
    public const double MinSentShareOfSessionRate = 0.5;

    /// <summary>Absolute floor under the share path.</summary>
    public const long AbsoluteMinSentToJudgeBps = 20_000;

    /// <summary>Windows observed before the session's own rate may shape the threshold.</summary>
    public const int WindowsBeforeOwnRateSpeaks = 3;

    /// <summary>Calm windows required before the cap may climb one step while it sits
    /// below <see cref="FloorCapacityBps"/>.</summary>
    public const int CalmWindowsToGrowBelowFloor = 1;

    /// <summary>Absolute floor under the file lane's share (<see cref="FileBudgetCap"/>).</summary>
    public const long MinFileBudgetCapBps = 128_000;

    /// <summary>
    /// The carried-rate threshold below which a window's evidence is not judged, derived
    /// from the configured minimum bitrate alone.
    /// </summary>
    public static double MinSentToJudgeBps(long configuredMinBitrateBps) =>
        MinSentToJudgeBps(configuredMinBitrateBps, 0, 0);

    /// <summary>
    /// Session-aware variant: after <see cref="WindowsBeforeOwnRateSpeaks"/> observed
    /// windows, a session whose own send rate is at most twice the configured floor is
    /// judged against half of that rate instead, clamped between
    /// <see cref="AbsoluteMinSentToJudgeBps"/> and the configured floor.
    /// </summary>
    public static double MinSentToJudgeBps(
        long configuredMinBitrateBps, double sessionRateBps, int observedWindows)
    {
        // No configured minBitrate yet: conservative absolute fallback.
        double ceiling = configuredMinBitrateBps > 0
            ? configuredMinBitrateBps
            : DefaultMinSentToJudgeBps;
        // Before three counted windows, or with no observed rate, the threshold is the configured
        // minimum bitrate, or 500,000 when none is configured.
        if (observedWindows < WindowsBeforeOwnRateSpeaks || sessionRateBps <= 0)
            return ceiling; // no observation yet: the configured floor is all there is.
        // The share path applies only when the session's own rate is at most twice the threshold.
        // With a 500,000 threshold, a session at 1,200,000 is judged against 500,000, one at 200,000
        // against 100,000, and one at 30,000 against the 20,000 floor.
        if (sessionRateBps > ceiling / MinSentShareOfSessionRate)
            return ceiling; // session clears its own threshold comfortably.
        var share = sessionRateBps * MinSentShareOfSessionRate; // the share path.
        // Here the share never exceeds the ceiling, so the clamp only lifts tiny shares to
        // the absolute floor.
        return Math.Max(AbsoluteMinSentToJudgeBps, Math.Min(ceiling, share));
    }

    /// <summary>The capacity below which recovery needs only
    /// <see cref="CalmWindowsToGrowBelowFloor"/> calm windows.</summary>
    public static long FloorCapacityBps => (long)Math.Ceiling(MinCeilingBps / HeadroomRatio);

    /// <summary>The video ceiling a measured capacity derives — measured minus headroom,
    /// floored at <see cref="MinCeilingBps"/>. Pure; the caller clamps against its own
    /// operator cap.</summary>
    public static long VideoCeilingBps(long capacityBps) => Math.Max(
        MinCeilingBps,
        (long)Math.Round(capacityBps * HeadroomRatio, MidpointRounding.AwayFromZero));

    /// <summary>The file lane's whole-link share — see
    /// <see cref="FileBudgetShareOfUplink"/>. Pure.</summary>
    public static long FileBudgetCap(long capacityBps) => Math.Max(
        MinFileBudgetCapBps,
        (long)Math.Round(capacityBps * FileBudgetShareOfUplink, MidpointRounding.AwayFromZero));

    /// <summary>
    /// The frame rate paced for a given cap.
    /// </summary>
    public static int FpsForCap(long cap) => cap switch
    {
        >= 6_000_000 => 30,
        >= 2_500_000 => 24,
        >= 1_000_000 => 20,
        _ => 15,
    };

    /// <summary>
    /// Standing-queue evidence from one window's measurements: explicit transport queue
    /// delay at or above the cut, or an RTT grown well past the quietest RTT seen so far.
    /// </summary>
    public static bool HasStandingQueue(UplinkEvidence evidence, double baseRttMs, int queueDelayCutMs)
    {
        // Explicit queue delay at or above the cut is decisive on its own, even when RTT is
        // unknown.
        if (evidence.QueueDelayMs is { } queueDelay && queueDelay >= queueDelayCutMs)
            return true;
        // Without both a current and a baseline RTT there is no growth to measure, so RTT gives no
        // queue evidence.
        if (evidence.RttMs <= 0 || baseRttMs <= 0)
            return false;
        // The RTT limit is the larger of 1.5× and +120 ms over the quietest RTT. A 40 ms base
        // gives 160 ms and a 300 ms base gives 450 ms; the two rules meet at a 240 ms base.
        var ceiling = Math.Max(
            baseRttMs * StandingQueueRatio,
            baseRttMs + StandingQueueMinGrowthMs);
        // Strictly above, so an RTT exactly at the limit is calm.
        return evidence.RttMs > ceiling;
    }
}

/// <summary>
/// One session's measured-uplink judgment: the delivery-conditioned predicate,
/// hysteresis, and geometric recovery. All transport reads enter through parameters.
/// </summary>
public sealed class UplinkCapacityEstimator
{
    /// <summary>Minimum interval between observations; 0 disables the limit.</summary>
    public const int DefaultMinObserveIntervalMs = 1_000;

    /// <summary>
    /// Time after the first observed window before the session's own rate may shape the
    /// threshold. 0 settles the reference immediately.
    /// </summary>
    public int OwnRateSettleMs { get; set; } = 5_000;

    private readonly int _minObserveIntervalMs;
    private readonly object _gate = new();
    private long _lastObserveTick;
    private double _baseRttMs;
    private int _congestedWindows;
    private int _calmWindows;
    private long _minSentToJudgeBps;
    private double _sessionRateBps; // 0 until the first judged window
    private long _rateReferenceSinceTick; // 0 = unset

    private const double SessionRateDecay = 0.85;

    public UplinkCapacityEstimator(int minObserveIntervalMs = DefaultMinObserveIntervalMs)
        => _minObserveIntervalMs = minObserveIntervalMs;

    /// <summary>This session's decaying high-water sent rate; 0 before any window.</summary>
    public double SessionRateBps => _sessionRateBps;

    /// <summary>True once <see cref="OwnRateSettleMs"/> has passed since the first
    /// observed window.</summary>
    public bool SessionRateSettled =>
        _rateReferenceSinceTick != 0
        && Environment.TickCount64 - _rateReferenceSinceTick >= OwnRateSettleMs;

    /// <summary>The configured minimum bitrate the window threshold derives from
    /// (<see cref="UplinkCapacityPolicy.MinSentToJudgeBps(long)"/>).</summary>
    public long MinSentToJudgeBps
    {
        // The configured value uses volatile access rather than _gate, so it can change between
        // Observe calls.
        get => Volatile.Read(ref _minSentToJudgeBps);
        set => Volatile.Write(ref _minSentToJudgeBps, value);
    }

    /// <summary>The current cap, or null when unbound — same contract as
    /// <see cref="DecodeCapacityEstimator.CapacityBps"/>.</summary>
    public long? CapacityBps { get; private set; }

    /// <summary>
    /// The video ceiling the cap implies, or null when unbound: <see cref="CapacityBps"/>
    /// derated by headroom.
    /// </summary>
    public long? CeilingBps => CapacityBps is { } capacity
        ? UplinkCapacityPolicy.VideoCeilingBps(capacity)
        : null;

    /// <summary>Why the cap last changed, for diagnostics.</summary>
    public string? Reason { get; private set; }

    /// <summary>
    /// Diagnostics: congested windows whose offered rate was below the sent-to-judge threshold.
    /// </summary>
    public long BelowThresholdWindows { get; private set; }

    /// <summary>Diagnostics: windows that carried media and were counted.</summary>
    public long Observations { get; private set; }

    /// <summary>
    /// Record one window and return the current video ceiling (null when unbound).
    /// Rate-limited, idle or empty windows change nothing.
    /// </summary>
    public long? Observe(UplinkEvidence evidence, int queueDelayCutMs)
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            // A zero last tick marks the first call, which is never rate-limited.
            if (_minObserveIntervalMs > 0
                && _lastObserveTick != 0
                && now - _lastObserveTick < _minObserveIntervalMs)
            {
                // Echoed, not null: a caller feeding every tick keeps its current ceiling.
                return CeilingBps;
            }
            // The interval is consumed before the idle check, so an idle window still pushes back
            // the next judged one.
            _lastObserveTick = now;
            // Idle windows leave the counters, RTT baseline and session rate untouched and are not
            // counted in Observations.
            if (!evidence.SendsMedia || evidence.SentBps <= 0)
            {
                // Not an unbind: the cap keeps whatever evidence last earned it.
                return CeilingBps;
            }
            // This count gates WindowsBeforeOwnRateSpeaks in Cap, so only media-carrying windows
            // advance it.
            Observations++;

            // Decaying high-water of this session's observed sent rate.
            var sent = evidence.SentBps;
            // The settle clock starts at the first counted window, not at construction.
            if (_rateReferenceSinceTick == 0)
                _rateReferenceSinceTick = Environment.TickCount64;
            // Each counted window decays the high-water by 0.85 before comparing, so a 1,000,000
            // peak followed by 200,000 windows reads 850,000, then 722,500.
            _sessionRateBps = Math.Max(sent, _sessionRateBps * SessionRateDecay);

            // The baseline only ever falls to the lowest positive RTT seen, and it is updated
            // before the test, so a window at a new minimum cannot be judged queued by RTT.
            if (evidence.RttMs > 0)
                _baseRttMs = _baseRttMs <= 0 ? evidence.RttMs : Math.Min(_baseRttMs, evidence.RttMs);

            var standingQueue =
                UplinkCapacityPolicy.HasStandingQueue(evidence, _baseRttMs, queueDelayCutMs);
            // A window whose measured delivery is well below what the sender offered
            // counts as non-delivery.
            var nonDelivery = evidence.Delivery is { } delivery
                && delivery < UplinkCapacityPolicy.HealthyDeliveryRatio;
            // A missing delivery ratio alone never counts as non-delivery; such a window is calm
            // here but cannot earn growth.
            if (!standingQueue && !nonDelivery)
                return Grow(evidence);

            return Cap(evidence);
        }
    }

    private long? Cap(UplinkEvidence evidence)
    {
        var carried = evidence.SentBps;
        // The configured-only threshold, used just to tell whether the session's own rate lowered
        // the effective one.
        var floor = UplinkCapacityPolicy.MinSentToJudgeBps(MinSentToJudgeBps);
        // The session's own rate only enters the threshold once it has settled.
        var settled = _rateReferenceSinceTick != 0
            && Environment.TickCount64 - _rateReferenceSinceTick >= OwnRateSettleMs;
        // Observations is clamped into int range for the policy call.
        var effective = UplinkCapacityPolicy.MinSentToJudgeBps(
            MinSentToJudgeBps, settled ? _sessionRateBps : 0,
            (int)Math.Min(int.MaxValue, Observations));
        // A below-threshold window resets the congestion run but leaves the calm run as it was.
        if (carried < effective)
        {
            // Below the threshold the evidence speaks about nothing real: reset the
            // congestion run and wait for a window with a chance to matter.
            _congestedWindows = 0;
            BelowThresholdWindows++;
            // The longer reason appears only when the share path put the threshold below the
            // configured floor.
            Reason = effective < floor
                ? $"offered {carried / 1000.0:F0}kbps — below this session's " +
                  $"{effective / 1000.0:F0}kbps threshold (half its own " +
                  $"{_sessionRateBps / 1000.0:F0}kbps send rate; configured floor " +
                  $"{floor / 1000.0:F0}kbps), so it says nothing about the uplink"
                : $"offered {carried / 1000.0:F0}kbps — below this session's " +
                  $"{effective / 1000.0:F0}kbps floor, so it says nothing about the uplink";
            return CeilingBps;
        }
        // Any judged congested window breaks the calm run, so recovery starts over.
        _calmWindows = 0;
        _congestedWindows++;
        // The first congested window of a run changes nothing; from the second consecutive one on,
        // every congested window may lower the cap.
        if (_congestedWindows < UplinkCapacityPolicy.EvidenceWindows)
            return CeilingBps;

        // Delivered is carried scaled by the delivery ratio clamped to 0.1–1, with a missing ratio
        // counted as 1. 2,000,000 sent at 0.7 gives 1,400,000, a video ceiling of 840,000; at 0.05
        // it still counts as 200,000.
        var delivered = (long)Math.Round(
            carried * Math.Clamp(evidence.Delivery ?? 1, 0.1, 1),
            MidpointRounding.AwayFromZero);
        if (delivered <= 0)
            return CeilingBps;
        // A path carrying more than 3,000,000 under congestion is not treated as an uplink limit,
        // so any cap is dropped.
        if (delivered > UplinkCapacityPolicy.NarrowUplinkMaxBps)
        {
            // The reason is rewritten only when a cap is actually released.
            if (CapacityBps is not null)
            {
                CapacityBps = null;
                Reason = $"measured {delivered / 1000}kbps carried — above the narrow " +
                    "band, no cap";
            }
            return CeilingBps;
        }
        // The carried rate is the measurement: under congestion evidence the path passed
        // only what it could carry.
        var previous = CapacityBps;
        // Under congestion the cap only ratchets down. With a cap of 1,200,000, a window
        // delivering 1,500,000 leaves it at 1,200,000, and only Grow raises it.
        CapacityBps = CapacityBps is long current ? Math.Min(current, delivered) : delivered;
        Reason = $"carried {delivered / 1000}kbps at {carried / 1000.0}kbps sent" +
            $"{(previous is long before ? $" (was {before / 1000}kbps)" : "")}";
        return CeilingBps;
    }

    private long? Grow(UplinkEvidence evidence)
    {
        // A calm window ends any congestion run.
        _congestedWindows = 0;
        // With no cap there is nothing to recover, and the calm run is not banked for later.
        if (CapacityBps is not long current)
        {
            _calmWindows = 0;
            return CeilingBps;
        }
        // Growth needs clean delivery evidence: an absent Delivery is not clean.
        if (evidence.Delivery is not { } delivery || delivery < UplinkCapacityPolicy.HealthyDeliveryRatio)
        {
            // One window with missing or unhealthy delivery restarts the calm count.
            _calmWindows = 0;
            return CeilingBps;
        }
        // A window sending less than the current cap proves nothing about more headroom.
        if (evidence.SentBps < current)
        {
            // The sent rate is compared with the capacity itself, not the 0.6 ceiling derived from
            // it.
            _calmWindows = 0;
            return CeilingBps;
        }
        _calmWindows++;
        // Below 333,334 bps a single calm window suffices, so a cap near the floor climbs quickly.
        var required = current < UplinkCapacityPolicy.FloorCapacityBps
            ? UplinkCapacityPolicy.CalmWindowsToGrowBelowFloor
            : UplinkCapacityPolicy.CalmWindowsToGrow;
        if (_calmWindows < required)
            return CeilingBps;
        // Each step needs a fresh run of calm windows.
        _calmWindows = 0;
        // Steps are 1.5×. 800,000 becomes 1,200,000, and 2,000,000 becomes exactly 3,000,000 and
        // stays capped, while 2,100,000 would become 3,150,000 and unbind.
        var grown = (long)Math.Round(current * UplinkCapacityPolicy.RecoveryStepRatio,
            MidpointRounding.AwayFromZero);
        if (grown > UplinkCapacityPolicy.NarrowUplinkMaxBps)
        {
            CapacityBps = null;
            Reason = $"recovered past the narrow band ({grown / 1000}kbps) — no cap";
        }
        else
        {
            CapacityBps = grown;
            Reason = $"recovered a step to {grown / 1000}kbps after calm windows";
        }
        return CeilingBps;
    }
}
