using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

public sealed class AutoNetworkOptimizer
{
    private readonly List<AutoAdjustment> _history = [];
    private readonly object _gate = new();
    private readonly ILogger _logger;
    private EffectiveNetworkConfig _baseline;
    private EffectiveNetworkConfig _current;
    private long _startupBitrateBps = StartupBitrateBps;

    // Smoothed link estimates.
    private double _rttAverageMs;
    private double _lossAverage;
    /// <summary>
    /// Counted per metric, so windows with an invalid RTT or loss do not advance the seeding or the
    /// three-window loss gate.
    /// </summary>
    private int _rttSamples;
    private int _lossSamples;
    private LinkProfile _profile = LinkProfile.Unknown;

    /// <summary> Loss windows required before loss may change any setting — below this the loss
    /// average is a single window and a single fluke. </summary>
    public const int MinLossWindows = 3;

    /// <summary> True while the server-relay wire profile is applied. </summary>
    private bool _relayProfileActive;

    /// <summary> True while the rung is held at the floor because media is relayed. </summary>
    private bool _relayRungFrozen;

    /// <summary>
    /// All windows, valid or not; it drives the smoothing weight and the reason text.
    /// </summary>
    private int _samples;
    /// <summary>
    /// Last uplink ceiling logged, so an unchanged cut is not logged every window.
    /// </summary>
    private long _loggedUplinkCeilingBps;
    private long _loggedHeldUplinkCeilingBps;
    private long _seenMtuFailures;

    /// <summary> Ladder rung: 0 is the floor, <see cref="LadderRungs"/> − 1 is the viewer's ceiling. </summary>
    private int _rung;

    /// <summary> Consecutive windows that proved the path carries the rung it holds. </summary>
    private int _provenWindows;

    /// <summary>
    /// Set on the first unhealthy window, so the hold is logged once per unhealthy stretch.
    /// </summary>
    private bool _holdRecorded;

    // The resolution-cut latch.
    private bool _resolutionCutActive;
    /// <summary>
    /// Consecutive calm windows during a cut.
    /// </summary>
    private int _resolutionRecoveryWindows;
    /// <summary>
    /// Windows since the last window that cut.
    /// </summary>
    private int _resolutionCutWindows;
    private int _resolutionHoldLogWindows;
    private int _resolutionHoldLoggedWidth;
    private int _resolutionHoldLoggedHeight;
    private string _resolutionCutReason = ""; // empty for the clean-start latch (CutActive false); set at each cut.

    private bool _weakLinkActive;
    /// <summary>
    /// Environment.TickCount64 value from when the weak-link profile last lowered the fragment
    /// payload.
    /// </summary>
    private long _fragmentLoweredTick;

    /// <summary> Windows in the cut without severe loss after which resolution returns. </summary>
    private const int ResolutionRecoveryMaxWindows = 6;

    /// <summary> The resolution-hold line is re-emitted at most once per this many consecutive
    /// held windows, not once per second per sender. </summary>
    private const int ResolutionHoldLogEveryWindows = 5;

    /// <summary> The floor rung's resolution as a fraction of the congested-resolution cap. </summary>
    private const double FloorResolutionScale = 0.75;

    /// <summary> The floor rung's frame-rate target. </summary>
    private const int FloorFpsTarget = 15;

    /// <summary> First-window throughput guess. </summary>
    internal const long StartupBitrateBps = 1_000_000;

    /// <summary> The link profile currently in force. </summary>
    public LinkProfile Profile { get { lock (_gate) return _profile; } }

    /// <summary> The most recent adjustments (up to 50) — a snapshot. </summary>
    public IReadOnlyList<AutoAdjustment> History { get { lock (_gate) return _history.ToList(); } }

    /// <summary> Raised whenever any setting is changed, for the UI and the diagnostics file. </summary>
    public event Action<AutoAdjustment>? Adjusted;

    public EffectiveNetworkConfig Current { get { lock (_gate) return _current; } }

    /// <summary> The rung currently held (0 = floor, <see cref="RungCount"/> − 1 = ceiling). </summary>
    public int CurrentRung { get { lock (_gate) return _rung; } }

    /// <summary> How many rungs the ladder between the minimum bitrate and the ceiling offers. </summary>
    public int RungCount { get { lock (_gate) return LadderRungs(_baseline.Video); } }

    public AutoNetworkOptimizer(EffectiveNetworkConfig baseline, ILogger logger)
    {
        _logger = logger;
        _baseline = baseline;
        _startupBitrateBps = StartupBitrateBps;
        _current = StartAtFloorRung(baseline);
    }

    /// <summary>
    /// Begins at the floor rung of the startup→ceiling ladder when adaptive bitrate is on;
    /// otherwise the baseline is used as it stands.
    /// </summary>
    internal static EffectiveNetworkConfig StartAtFloorRung(EffectiveNetworkConfig baseline)
    {
        // Without adaptive bitrate there is no ladder, and the user's settings apply as given.
        if (!baseline.Video.AdaptiveBitrate) return baseline;
        // A copy, so setting Video and Reason leaves the caller's baseline untouched.
        return baseline with { Video = VideoAtRung(baseline.Video, 0, StartupBitrateBps), Reason = "floor-rung-start" };
    }

    /// <summary>
    /// Replaces the baseline after a user edit or a profile pick, keeping what the optimizer has
    /// learned this session where the user did not themselves change that setting.
    /// </summary>
    public EffectiveNetworkConfig Retarget(EffectiveNetworkConfig baseline)
    {
        lock (_gate)
        {
            // Kept so each section can be compared with the new baseline to tell what the user
            // changed.
            var previousBaseline = _baseline;
            var before = _current;
            var hadCeiling = before.Video.MaxBitrateBps;
            _baseline = baseline;
            // The rung returns against the new baseline — the controller's place on the ladder is the
            // operating point, not the ceiling, and a non-adaptive user configuration holds no ladder.
            var video = baseline.Video.AdaptiveBitrate
                ? VideoAtRung(baseline.Video, _rung, _startupBitrateBps)
                : baseline.Video;
            // Above the floor, a new baseline may lower the bitrate ceiling in force but never
            // raise it. The raise is then earned window by window through Evaluate's bounded
            // recovery.
            if (_rung > 0 && video.MaxBitrateBps > hadCeiling) video = video with { MaxBitrateBps = hadCeiling };
            // Each section is compared with the previous baseline. A section the user changed
            // takes the new value, and an unchanged one keeps what was learned this session,
            // including weak-link or relay UDP shapes.
            _current = baseline with
            {
                KeepAlive = baseline.KeepAlive != previousBaseline.KeepAlive ? baseline.KeepAlive : before.KeepAlive,
                Probe = baseline.Probe != previousBaseline.Probe ? baseline.Probe : before.Probe,
                Udp = baseline.Udp != previousBaseline.Udp ? baseline.Udp : before.Udp,
                HolePunch = baseline.HolePunch != previousBaseline.HolePunch ? baseline.HolePunch : before.HolePunch,
                Fallback = baseline.Fallback != previousBaseline.Fallback ? baseline.Fallback : before.Fallback,
                Recovery = baseline.Recovery != previousBaseline.Recovery ? baseline.Recovery : before.Recovery,
                Video = video,
                Reason = "user-edit",
            };
            return _current;
        }
    }

    // ------------------------------------------------------------------------------------------
    // The bitrate ladder. Rung bitrates double from the startup bitrate up to the user's ceiling;
    // frame rate and resolution scale from the floor profile to the ceiling in step with the rung.
    // ------------------------------------------------------------------------------------------

    private static int LadderRungs(VideoSettings ceiling)
    {
        // A ceiling at or below the minimum gives a single rung, which VideoAtRung treats as the
        // top.
        if (ceiling.MaxBitrateBps <= ceiling.MinBitrateBps) return 1;
        // Count doublings from the floor to the ceiling, starting rung included.
        var rungs = 1; var value = ceiling.MinBitrateBps;
        // For example, 1,000,000 bps up to 8,000,000 bps gives 1, 2, 4 and 8 Mbps, which is 4
        // rungs. The 16-rung cap also ends the loop when the minimum is zero and never grows.
        while (value < ceiling.MaxBitrateBps && rungs < 16) { value *= 2; rungs++; }
        return rungs;
    }

    private static (int Width, int Height, int Fps) FloorProfile(VideoSettings ceiling)
    {
        // For example, congested caps of 1280×720 give 960×540. Widths are never below 640 and
        // heights never below 480.
        var width = Math.Max(640, Even(ceiling.CongestedWidthCap * FloorResolutionScale));
        var height = Math.Max(480, Even(ceiling.CongestedHeightCap * FloorResolutionScale));
        // Uses 15 fps, raised to MinFps and lowered to TargetFps. Math.Clamp throws if TargetFps
        // is below MinFps.
        var fps = Math.Clamp(Math.Max(ceiling.MinFps, FloorFpsTarget), ceiling.MinFps, ceiling.TargetFps);
        return (width, height, fps);
    }

    private static VideoSettings VideoAtRung(VideoSettings ceiling, int rung, long startupBps)
    {
        var rungs = LadderRungs(ceiling);
        var index = Math.Clamp(rung, 0, rungs - 1);
        // The rung fraction drives frame rate and resolution: 1.0 is the top, 0 the floor profile.
        var favoredFraction = rungs == 1 ? 1.0 : (double)index / (rungs - 1);
        var startupBitrate = Math.Max(ceiling.MinBitrateBps, startupBps);
        // For example, a 1,000,000 bps startup at rung 2 gives 4,000,000 bps, never above the
        // ceiling. The index is at most 15, so the shift stays in range.
        var bitrate = Math.Min(ceiling.MaxBitrateBps, startupBitrate * (1L << index));

        var floor = FloorProfile(ceiling);
        var fps = Math.Clamp(floor.Fps + (int)Math.Round((ceiling.TargetFps - floor.Fps) * favoredFraction),
            floor.Fps, ceiling.TargetFps);
        var width = Even(floor.Width + (ceiling.MaxWidth - floor.Width) * favoredFraction);
        var height = Even(floor.Height + (ceiling.MaxHeight - floor.Height) * favoredFraction);

        return ceiling with
        {
            MaxBitrateBps = bitrate,
            TargetFps = fps,
            MaxWidth = Math.Clamp(width, Math.Min(640, ceiling.MaxWidth), ceiling.MaxWidth),
            MaxHeight = Math.Clamp(height, Math.Min(480, ceiling.MaxHeight), ceiling.MaxHeight),
        };
    }

    /// <summary>
    /// Rounds to the nearest even integer. Math.Round's default rounds halves to even, so 961
    /// becomes 960 and 963 becomes 964.
    /// </summary>
    private static int Even(double value) => (int)Math.Round(value / 2d) * 2;

    /// <summary>
    /// A finite, non-negative network measurement, or null for a value that must leave the
    /// smoothed average untouched.
    /// </summary>
    private static double? MeasuredOrNull(double value) =>
        double.IsFinite(value) && value >= 0 ? value : null;

    /// <summary>
    /// A finite loss RATE in [0, 1], or null otherwise.
    /// </summary>
    private static double? MeasuredLossOrNull(double value) =>
        double.IsFinite(value) && value >= 0 && value <= 1 ? value : null;

    /// <summary>
    /// Applies one measurement window's evidence. Every adjustment is logged with the
    /// triggering evidence.
    /// </summary>
    public EffectiveNetworkConfig Evaluate(NetworkMeasurements measurements)
    {
        lock (_gate)
        {
            _samples++;
            var optimizer = _current.Optimizer;

            // ------------------------------------------------------------------
            // 1. Smooth RTT and loss. The first samples weigh more so the first
            //    decision follows real evidence; afterwards one spike moves the
            //    average only a quarter of the way.
            // ------------------------------------------------------------------
            var alpha = _samples <= 3 ? 0.5d : 0.25d;
            var measuredRtt = MeasuredOrNull(measurements.RttMs);
            var measuredLoss = MeasuredLossOrNull(measurements.LossRate);
            var measuredJitter = MeasuredOrNull(measurements.JitterMs);
            if (measuredRtt is { } rttSample)
            {
                _rttSamples++;
                // The first valid sample seeds the average directly, so an earlier zero never
                // drags it down.
                _rttAverageMs = _rttSamples == 1 ? rttSample : _rttAverageMs * (1 - alpha) + rttSample * alpha;
            }
            if (measuredLoss is { } lossSample)
            {
                _lossSamples++;
                _lossAverage = _lossSamples == 1 ? lossSample : _lossAverage * (1 - alpha) + lossSample * alpha;
            }
            var haveRtt = _rttSamples > 0;
            // Until three loss windows exist, lossRate reads 0, so every loss band below falls to
            // its lowest case.
            var haveLoss = _lossSamples >= MinLossWindows;
            var rttMs = haveRtt ? _rttAverageMs : 0;
            var lossRate = haveLoss ? _lossAverage : 0;
            // The CURRENT window's loss unsmoothed, for the one-sample emergency response.
            var burstLoss = measuredLoss ?? 0;

            // ------------------------------------------------------------------
            // 1b. Classify the link.
            // ------------------------------------------------------------------
            var relayAware = !measurements.IsDirectUdp;
            var webSocketRelay = relayAware && measurements.IsWebSocketRelay;
            var profile = NetworkProfilePolicy.Classify(new ProfileEvidence(
                measurements.IsDirectUdp,
                haveRtt ? rttMs : null,
                haveLoss ? lossRate : null,
                measurements.UdpDeliveryRate,
                measurements.MtuEstimate));
            if (profile != _profile)
            {
                // Recorded before _profile is replaced, so the old profile is logged as "from".
                Record("link.profile", NetworkProfilePolicy.Describe(_profile), NetworkProfilePolicy.Describe(profile),
                    $"RTT {(haveRtt ? $"{rttMs:F0}ms" : "unmeasured")}, " +
                    $"loss {(haveLoss ? lossRate.ToString("P1") : "unmeasured")}, " +
                    $"delivery {measurements.UdpDeliveryRate?.ToString("P0") ?? "unmeasured"}, " +
                    $"mtu {(measurements.MtuEstimate > 0 ? $"{measurements.MtuEstimate}B" : "unmeasured")}");
                _profile = profile;
            }

            // ------------------------------ Startup bitrate ------------------------------
            // Only on the floor rung in the first ten seconds of a session.
            if (_rung == 0 && measurements.StableSeconds <= 10)
            {
                var proposed = StartupBitratePolicy.For(StartupBitrateBps,
                    _baseline.Video.MinBitrateBps, _baseline.Video.MaxBitrateBps,
                    new StartupEvidence(measurements.UdpDeliveryRate,
                        haveRtt ? rttMs : null, measurements.IsDirectUdp));
                if (StartupBitratePolicy.ShouldApply(_startupBitrateBps, proposed))
                {
                    Record("video.startupBitrate", $"{_startupBitrateBps / 1000}kbps",
                        $"{proposed / 1000}kbps", $"first {measurements.StableSeconds:F0}s: peer delivery " +
                            $"{measurements.UdpDeliveryRate?.ToString("P0") ?? "unmeasured"}, " +
                            $"RTT {(haveRtt ? $"{rttMs:F0}ms" : "unmeasured")}");
                    _startupBitrateBps = proposed;
                }
            }

            var keepAlive = _current.KeepAlive;
            var probe = _current.Probe;
            var fallback = _current.Fallback;
            var video = _current.Video;
            // ------------------------------------------------------------------
            // 2. Heartbeat — scaled to RTT, changed only when the target moves
            //    by at least the minimum step.
            // ------------------------------------------------------------------
            var weakLinkNow = haveLoss && haveRtt
                && lossRate > optimizer.CongestionSevereLossRate
                && rttMs > optimizer.WeakLinkRttMs;
            var targetIntervalMs = rttMs switch
            {
                var value when value > optimizer.RttHighMs => optimizer.IntervalHighRttMs,
                var value when value > optimizer.RttMidMs => optimizer.IntervalMidRttMs,
                _ => optimizer.IntervalBaseRttMs,
            };
            // Unmeasured RTT reads as 0 and would pick the base interval, so the heartbeat waits
            // for a real RTT.
            if (haveRtt && Math.Abs(keepAlive.IntervalMs - targetIntervalMs) >= optimizer.MinIntervalStepMs)
            {
                var proposed = keepAlive with { IntervalMs = targetIntervalMs };
                // The response timeout only grows here. A shorter interval never shortens it.
                proposed.ResponseTimeoutMs = Math.Max(proposed.IntervalMs * optimizer.ResponseTimeoutFactor,
                    _current.KeepAlive.ResponseTimeoutMs);
                Record("keepalive.interval", $"{keepAlive.IntervalMs}ms", $"{proposed.IntervalMs}ms",
                    $"RTT smoothed to {rttMs:F0}ms (samples={_rttSamples})");
                keepAlive = proposed;
            }

            // ------------------------------------------------------------------
            // 3. Fallback tolerance — scaled to loss. The listener's silence grace is
            //    re-derived at the same time because it is defined in failed checks.
            // ------------------------------------------------------------------
            var durableFailures = lossRate switch
            {
                var value when value > optimizer.LossHighRate => optimizer.FailuresHighLoss,
                var value when value > optimizer.LossMidRate => optimizer.FailuresMidLoss,
                _ => optimizer.FailuresLowLoss,
            };
            // Gated on the loss average existing — below three windows the average is one
            // window and one window's loss never reaches this rule.
            if (haveLoss && durableFailures != fallback.RequiredConsecutiveFailures)
            {
                var proposed = fallback with
                {
                    RequiredConsecutiveFailures = durableFailures,
                    InboundSilenceGraceMs = Math.Max(optimizer.SilenceGraceFloorMs, durableFailures * keepAlive.IntervalMs * optimizer.SilenceGraceFactor),
                };
                Record("fallback.consecutiveFailures",
                    fallback.RequiredConsecutiveFailures.ToString(), durableFailures.ToString(),
                    $"smoothed loss {lossRate:P1} (samples={_lossSamples})");
                fallback = proposed;
            }

            // ------------------------------------------------------------------
            // 4. MTU — apply the safe payload the prober observed, only when it moves
            //    materially, so recovery never flaps and never renegotiates per sample.
            // ------------------------------------------------------------------
            var newRefusals = measurements.MtuSendFailures - _seenMtuFailures;
            // Keeps the highest cumulative refusal count seen, so each refusal is acted on only
            // once.
            _seenMtuFailures = Math.Max(_seenMtuFailures, measurements.MtuSendFailures);

            if (measurements.MtuEstimate > 0)
            {
                var udp = _current.Udp;
                // The payload always stays within 256 to 1300 bytes, whatever the prober reports.
                var requestedPayload = Math.Clamp(
                    UdpWireProtocol.SafeFragmentPayload(measurements.MtuEstimate, !measurements.IsDirectUdp),
                    256, 1300);
                // After the weak-link profile has lowered the payload, observation may not raise
                // it again until the hold has elapsed. This stops the two rules from flapping the
                // payload each window.
                var holdElapsed = !(Environment.TickCount64 - _fragmentLoweredTick < optimizer.WeakLinkFragmentHoldMs);
                if (holdElapsed && Math.Abs(udp.MaxFragmentPayload - requestedPayload) >= optimizer.MtuMinChangeBytes)
                {
                    var proposed = udp with { MaxFragmentPayload = requestedPayload };
                    Record("udp.fragmentPayload", $"{udp.MaxFragmentPayload}B", $"{requestedPayload}B",
                        $"observed MTU {measurements.MtuEstimate}");
                    _current = _current with { Udp = proposed, Reason = "mtu-observation" };
                }
            }
            else if (newRefusals > 0 && _current.Udp.MaxFragmentPayload > 256)
            {
                // The socket refused full datagrams (UDP_MTU_FAILURE) while the prober has
                // not yet established the path's size. Shrink one step per refusal-bearing
                // window until sends stop being refused, then let observation restore it.
                var udp = _current.Udp;
                // Shrinks by one fixed step per window that has new refusals, never below 256
                // bytes.
                var shrunkPayload = Math.Max(256, udp.MaxFragmentPayload - optimizer.MtuRefusalStepBytes);
                var shrunk = udp with { MaxFragmentPayload = shrunkPayload };
                Record("udp.fragmentPayload", $"{udp.MaxFragmentPayload}B", $"{shrunkPayload}B",
                    $"the socket refused {newRefusals} datagram(s) of {udp.MaxFragmentPayload}B (reason=UDP_MTU_FAILURE)");
                _current = _current with { Udp = shrunk, Reason = "mtu-refusal" };
            }

            // ---------------------------------- Weak link ----------------------------------
            // At this loss and RTT the wire profile steps down to smaller fragments, heavier
            // FEC and longer reassembly, and is restored once the measurement leaves the bands.
            if (weakLinkNow)
            {
                var udp = _current.Udp;
                // Min and Max mean the weak profile only tightens. A setting already stronger than
                // the weak-link value is kept.
                var weakUdp = udp with
                {
                    MaxFragmentPayload = Math.Min(udp.MaxFragmentPayload, optimizer.WeakLinkFragmentPayloadB),
                    FecScaleFactor = Math.Max(udp.FecScaleFactor, optimizer.WeakLinkFecScale),
                    FecHeavyLossRate = Math.Min(udp.FecHeavyLossRate, optimizer.WeakLinkFecHeavyLossRate),
                    ReassemblyMaxTimeoutMs = Math.Max(udp.ReassemblyMaxTimeoutMs, optimizer.WeakLinkReassemblyMaxMs),
                };
                // Only an actual reduction of the payload starts the hold that blocks MTU
                // observation from raising it.
                if (weakUdp.MaxFragmentPayload < udp.MaxFragmentPayload)
                    _fragmentLoweredTick = Environment.TickCount64;
                if (weakUdp != udp)
                {
                    Record("udp.weakLink",
                        $"frag={udp.MaxFragmentPayload}B fec={udp.FecScaleFactor:F1}@{udp.FecHeavyLossRate:P1} " +
                        $"reasm<={udp.ReassemblyMaxTimeoutMs}ms",
                        $"frag={weakUdp.MaxFragmentPayload}B fec={weakUdp.FecScaleFactor:F1}@{weakUdp.FecHeavyLossRate:P1} " +
                        $"reasm<={weakUdp.ReassemblyMaxTimeoutMs}ms",
                        $"loss {lossRate:P1} with RTT {rttMs:F0}ms — weak-link profile engaged");
                    _current = _current with { Udp = weakUdp, Reason = "weak-link" };
                }
                _weakLinkActive = true;
            }
            else if (_weakLinkActive)
            {
                // The condition cleared: restore the baseline's FEC and reassembly numbers.
                // The fragment PAYLOAD is deliberately not restored here: the MTU
                // observation above owns that setting.
                if (_current.Udp != _baseline.Udp)
                {
                    var udp = _current.Udp;
                    var restoredUdp = udp with
                    {
                        FecScaleFactor = _baseline.Udp.FecScaleFactor,
                        FecHeavyLossRate = _baseline.Udp.FecHeavyLossRate,
                        ReassemblyMaxTimeoutMs = _baseline.Udp.ReassemblyMaxTimeoutMs,
                    };
                    if (restoredUdp != udp)
                    {
                        Record("udp.weakLink.restore",
                            $"fec={udp.FecScaleFactor:F1}@{udp.FecHeavyLossRate:P1} reasm<={udp.ReassemblyMaxTimeoutMs}ms",
                            $"fec={restoredUdp.FecScaleFactor:F1}@{restoredUdp.FecHeavyLossRate:P1} reasm<={restoredUdp.ReassemblyMaxTimeoutMs}ms",
                            $"loss {lossRate:P1} at {rttMs:F0}ms RTT — path left the weak-link bands");
                        _current = _current with { Udp = restoredUdp, Reason = "weak-link-restored" };
                    }
                }
                _weakLinkActive = false;
            }

            // ---------------------------- Server-relayed profile ---------------------------
            // Through the server WebSocket relay the wire shape is fixed: 1200–1400-byte
            // fragments (less when the measured path MTU demands it) and at most 1.1× FEC,
            // until media is confirmed on the direct path.
            if (webSocketRelay && !weakLinkNow)
            {
                var udp = _current.Udp;
                var relaySafePayload = measurements.MtuEstimate > 0
                    ? UdpWireProtocol.SafeFragmentPayload(measurements.MtuEstimate, true)
                    : int.MaxValue;
                // An unknown MTU counts as unlimited, so the payload is clamped into 1200 to 1400.
                // A measured smaller safe size lowers it instead.
                var fragmentPayload = relaySafePayload >= 1200
                    ? Math.Clamp(udp.MaxFragmentPayload, 1200, 1400)
                    : Math.Min(udp.MaxFragmentPayload, relaySafePayload);
                // A factor below 1.0 is also raised to 1.0.
                var fecScale = Math.Clamp(udp.FecScaleFactor, 1.0, 1.1);
                var relayUdp = udp with { MaxFragmentPayload = fragmentPayload, FecScaleFactor = fecScale };
                if (relayUdp != udp)
                {
                    Record("udp.relayProfile", $"frag={udp.MaxFragmentPayload}B fec={udp.FecScaleFactor:F1}",
                        $"frag={relayUdp.MaxFragmentPayload}B fec={relayUdp.FecScaleFactor:F1}",
                        "server WebSocket relay — fixed wire profile until direct P2P is confirmed");
                    _current = _current with { Udp = relayUdp, Reason = "relay-profile" };
                }
                _relayProfileActive = true;
            }
            else if (_relayProfileActive && !relayAware)
            {
                if (!weakLinkNow && _current.Udp.FecScaleFactor != _baseline.Udp.FecScaleFactor)
                {
                    // Restore only the FEC factor the relay profile lowered; the fragment payload
                    // is owned by the MTU observation.
                    var udp = _current.Udp;
                    var restoredUdp = udp with { FecScaleFactor = _baseline.Udp.FecScaleFactor };
                    Record("udp.relayProfile.restore", $"fec={udp.FecScaleFactor:F1}",
                        $"fec={restoredUdp.FecScaleFactor:F1}", "direct P2P confirmed — relay profile retired");
                    _current = _current with { Udp = restoredUdp, Reason = "relay-profile-restored" };
                }
                _relayProfileActive = false;
            }
            else if (_relayProfileActive && weakLinkNow)
            {
                // The weak-link profile now owns the wire shape; retire silently.
                _relayProfileActive = false;
            }

            // Direct-path rebinding invalidates every claim proven to the old endpoint.
            if (!measurements.NatMappingStable || measurements.EndpointChanges > 0)
            {
                // Raise the required probe samples, but only as far as fits the direct budget.
                var requestedSamples = Math.Max(optimizer.MinProbeSuccessSamples, probe.RequiredSuccessSamples);
                var fittingSamples = ProbeValidationPlan.SamplesThatFit(requestedSamples,
                    probe.BurstPacketCount, probe.BurstRequiredEchoes, rttMs,
                    measuredJitter ?? 0, _current.Negotiation.DirectBudgetMs, probe.CandidateTimeoutMs);
                var safeSamples = Math.Min(requestedSamples, fittingSamples);
                // The required samples are only ever raised. For example, a request of 5 with 3
                // that fit and 2 in force gives 3, and a fit below what is in force changes
                // nothing.
                var proposed = probe with { RequiredSuccessSamples = Math.Max(probe.RequiredSuccessSamples, safeSamples) };
                if (proposed.RequiredSuccessSamples != probe.RequiredSuccessSamples)
                {
                    var trigger = measurements.EndpointChanges > 0
                        ? $"{measurements.EndpointChanges} endpoint change(s)" : "NAT mapping unstable";
                    Record("probe.successSamples", probe.RequiredSuccessSamples.ToString(),
                        proposed.RequiredSuccessSamples.ToString(),
                        safeSamples < requestedSamples
                            ? $"{trigger}; only {fittingSamples} sample(s) fit the {_current.Negotiation.DirectBudgetMs}ms budget at {rttMs:F0}ms RTT"
                            : trigger);
                    probe = proposed;
                }
            }

            // --------------------------------------------------------------------------
            // 5. The bitrate LADDER — the controller places this session on rungs.
            //    A rung is climbed only after clean, complete delivery over enough
            //    windows; congestion drops the bitrate, and the ceiling recovers
            //    step by step afterwards.
            // --------------------------------------------------------------------------
            if (measurements.TransportHealthy && video.AdaptiveBitrate)
            {
                _holdRecorded = false;

                // Relayed media holds the floor rung: a climb proven through the relay says
                // nothing about the direct path. Climbing resumes once media is direct.
                if (relayAware && !_relayRungFrozen)
                {
                    _relayRungFrozen = true;
                    _provenWindows = 0;
                    if (_rung > 0)
                    {
                        Record("video.rung", $"{_rung}/{LadderRungs(_baseline.Video)}", $"0/{LadderRungs(_baseline.Video)}",
                            "media on relay — fixed profile until direct P2P is confirmed");
                        _rung = 0;
                    }
                }
                else if (!relayAware && _relayRungFrozen)
                {
                    _relayRungFrozen = false;
                    _provenWindows = 0;
                }

                // A missing frame-delivery rate blocks a climb. A missing decode rate does not.
                var delivered = measurements.FrameDeliveryRate is { } deliveryRate && deliveryRate >= optimizer.ClimbDeliveryRatio;
                var complete = measurements.FrameDecodeRate is not { } decodeRate || decodeRate >= optimizer.ClimbDecodeRatio;
                var climbCandidate = delivered && complete && measurements.MediaFlowing
                    && haveLoss && lossRate <= optimizer.ClimbLossCeiling
                    && measurements.StableSeconds >= (measurements.IsDirectUdp
                        ? optimizer.ClimbDirectHoldSeconds : optimizer.ClimbRelayHoldSeconds)
                    && haveRtt && haveLoss && measuredJitter.HasValue
                    && measurements.QualityStableForUpgrade
                    && !_relayRungFrozen
                    && (!measurements.IsDirectUdp || measurements.BidirectionalUdp);

                if (climbCandidate)
                {
                    _provenWindows++;

                    // Leaving the floor and the upper rungs need the full proof; the middle rungs one window.
                    var requiredWindows = _rung == 0 ? optimizer.ClimbProofWindows
                        : _rung >= 4 ? Math.Max(optimizer.ClimbProofWindows, 2) : 1;
                    var queueClear = measurements.QueueDelayMs is { } queueDelay && queueDelay < optimizer.QueueDelayCutMs;
                    // A missing queue-delay measurement counts as not clear. In that case the
                    // proven-window count keeps growing but no climb happens until the queue is
                    // measured below the cut.
                    if (_provenWindows >= requiredWindows && queueClear && _rung < LadderRungs(_baseline.Video) - 1)
                    {
                        _rung++;
                        _provenWindows = 0;
                        var reason = measurements.FrameDecodeRate is { } decode
                            ? $"delivering {measurements.FrameDeliveryRate!.Value:P0}, decoded {decode:P0}"
                            : $"delivering {measurements.FrameDeliveryRate!.Value:P0}";
                        Record("video.rung", $"{_rung}/{LadderRungs(_baseline.Video)}", $"{_rung + 1}/{LadderRungs(_baseline.Video)}",
                            measurements.IsDirectUdp
                                ? $"direct UDP {reason} for {measurements.StableSeconds:F0}s — P2P proven"
                                : $"relay {reason} for {measurements.StableSeconds:F0}s while P2P is still wanted");
                    }
                }
                else
                {
                    _provenWindows = 0;
                }

                var queueOverrun = measurements.QueueDelayMs is { } overrunDelay && overrunDelay >= optimizer.QueueDelayCutMs;
                // A heavy loss sample is its own evidence even with the send queue below the limit.
                var emergencyLoss = CongestionResponsePolicy.IsEmergencyLossSample(burstLoss,
                    optimizer.CongestionSevereLossRate, measurements.FrameDeliveryRate,
                    optimizer.ClimbDeliveryRatio);
                // Either a queue overrun or an emergency loss sample counts as congestion.
                var congested = queueOverrun || emergencyLoss;
                var peerDelivering = !queueOverrun
                    && measurements.UdpDeliveryRate is { } peerDelivery
                    && peerDelivery >= optimizer.ClimbDeliveryRatio;

                long bitrate;
                if (weakLinkNow)
                {
                    // On a weak link with the peer still delivering, the floor bitrate is used.
                    // Otherwise the lower of the weak-link bitrate and the floor is used.
                    bitrate = peerDelivering
                        ? _baseline.Video.MinBitrateBps
                        : Math.Min(optimizer.WeakLinkBitrateBps, _baseline.Video.MinBitrateBps);
                }
                else if (congested)
                {
                    bitrate = _baseline.Video.MinBitrateBps;
                }
                else
                {
                    bitrate = lossRate switch
                    {
                        var value when value > optimizer.CongestionSevereLossRate => _baseline.Video.MinBitrateBps,
                        var value when value > optimizer.CongestionHighLossRate =>
                            Math.Min(optimizer.CongestionHighBitrateBps, _baseline.Video.MaxBitrateBps),
                        var value when value > optimizer.CongestionMediumLossRate =>
                            Math.Min(optimizer.CongestionMediumBitrateBps, _baseline.Video.MaxBitrateBps),
                        _ => _baseline.Video.MaxBitrateBps,
                    };
                }

                // Relayed media may not exceed what the relay has been measured to carry.
                if (relayAware && measurements.RelayThroughputBps > 0)
                {
                    // For example, a measured 1,500,000 bps relay allows 1,200,000 bps. A measured
                    // 200,000 bps relay gives 160,000, which is raised to the 200,000 floor.
                    var relaySafe = Math.Max(200_000L, (long)(measurements.RelayThroughputBps * 0.8));
                    bitrate = Math.Min(bitrate, relaySafe);
                }

                // Sending above the measured uplink capacity is not a congestion response;
                // the uplink ceiling bounds the bitrate unless the viewer chose the quality.
                if (measurements.SendsMedia && measurements.UplinkCapacityBps > 0)
                {
                    var uplinkCapacityBps = measurements.UplinkCapacityBps;
                    // With a manually chosen quality, the uplink ceiling is only logged, once per
                    // distinct measured capacity, and the bitrate is left alone.
                    if (measurements.ManualQualityChosen)
                    {
                        if (uplinkCapacityBps != _loggedHeldUplinkCeilingBps)
                        {
                            _loggedHeldUplinkCeilingBps = uplinkCapacityBps;
                            Record("video.uplinkCeiling", $"{bitrate / 1000}kbps", "held",
                                $"uplink measured {uplinkCapacityBps / 1000}kbps while this side sent " +
                                $"{measurements.UplinkRateBps / 1000.0}kbps, but the viewer chose the " +
                                "quality — not applied");
                        }
                    }
                    else
                    {
                        var uplinkCeilingBps = UplinkCapacityPolicy.VideoCeilingBps(uplinkCapacityBps);
                        if (uplinkCeilingBps < bitrate)
                        {
                            // Logs once per distinct ceiling value, not on every window the
                            // ceiling stays in force.
                            if (uplinkCeilingBps != _loggedUplinkCeilingBps)
                            {
                                Record("video.uplinkCeiling", $"{bitrate / 1000}kbps", $"{uplinkCeilingBps / 1000}kbps",
                                    $"uplink measured {uplinkCapacityBps / 1000}kbps while this side sent " +
                                    $"{measurements.UplinkRateBps / 1000.0}kbps — the picture may take {UplinkCapacityPolicy.HeadroomRatio:P0} of the line");
                                _loggedUplinkCeilingBps = uplinkCeilingBps;
                            }
                            bitrate = uplinkCeilingBps;
                        }
                    }
                }

                // The rung bounds the bitrate, frame rate and resolution; on a high-RTT path a
                // rung may raise the bitrate by at most a quarter above the current ceiling.
                var rungVideo = VideoAtRung(_baseline.Video, _rung, _startupBitrateBps);
                if (_rung > 0 && rttMs > optimizer.FpsCapMidRttMs)
                {
                    // For example, with a 2,000,000 bps ceiling in force, the rung may allow at
                    // most 2,500,000 bps this window.
                    var rungCap = (long)Math.Ceiling(video.MaxBitrateBps * 1.25);
                    if (rungVideo.MaxBitrateBps > rungCap) rungVideo = rungVideo with { MaxBitrateBps = rungCap };
                }
                var targetBitrate = Math.Min(bitrate, rungVideo.MaxBitrateBps);
                // Drops apply at once; recovery climbs toward the target one bounded step per window.
                var ceilingBitrate = congested
                    ? targetBitrate
                    : CongestionResponsePolicy.RecoveredCeilingBps(video.MaxBitrateBps, targetBitrate, optimizer.RecoveryStepRatio);
                var recovering = !congested && ceilingBitrate < targetBitrate;

                var fpsCap = rttMs switch
                {
                    var value when value > optimizer.FpsCapHighRttMs => Math.Max(_baseline.Video.MinFps, optimizer.FpsCapHighFps),
                    var value when value > optimizer.FpsCapMidRttMs => Math.Max(_baseline.Video.MinFps, optimizer.FpsCapMidFps),
                    _ => _baseline.Video.TargetFps,
                };
                var fps = Math.Min(rungVideo.TargetFps, fpsCap);
                // Frame rate is the lowest of the rung's rate, the RTT cap, what the new bitrate
                // ceiling supports, and the weak-link limit.
                fps = Math.Min(fps, UplinkCapacityPolicy.FpsForCap(ceilingBitrate));
                if (weakLinkNow) fps = Math.Min(fps, peerDelivering ? _baseline.Video.MinFps : optimizer.WeakLinkFps);

                var finalWidth = rungVideo.MaxWidth;
                var finalHeight = rungVideo.MaxHeight;

                // ------------------------------------------------------------------
                // RESOLUTION cut latch. Severe smoothed loss or an emergency loss
                // sample with poor delivery cuts to the congested caps; the cut is
                // released after enough calm windows, or after a bounded number of
                // windows without severe loss.
                // ------------------------------------------------------------------
                var resolutionCutEvidence = lossRate > optimizer.CongestionSevereLossRate || emergencyLoss;
                var shouldCutResolution = video.AdaptiveResolution && resolutionCutEvidence
                    && (measurements.FrameDeliveryRate is not { } cutDelivery
                        || cutDelivery < optimizer.ResolutionCutDeliveryRatio);

                if (shouldCutResolution)
                {
                    if (!_resolutionCutActive)
                    {
                        _resolutionCutReason = lossRate > optimizer.CongestionSevereLossRate
                            ? $"smoothed loss {lossRate:P1} above {optimizer.CongestionSevereLossRate:P1}"
                            : $"burst loss {burstLoss:P1} at or above {optimizer.CongestionSevereLossRate:P1} in one window";
                        _logger.LogInformation(
                            "[NETAUTO] video.resolution cut: {Reason} — returning requires {Return}",
                            _resolutionCutReason, ResolutionReturnText(optimizer));
                    }
                    _resolutionCutActive = true;
                    // Every window with cut evidence resets the counters, so release is measured
                    // from the last cutting window, not from the first cut.
                    _resolutionRecoveryWindows = 0;
                    _resolutionCutWindows = 0;
                    _resolutionHoldLogWindows = 0;
                    _resolutionHoldLoggedWidth = 0;
                    _resolutionHoldLoggedHeight = 0;
                }
                else if (_resolutionCutActive)
                {
                    var resolutionCalm = lossRate < optimizer.CongestionMediumLossRate
                        && measurements.FrameDeliveryRate is { } releaseDelivery
                        && releaseDelivery >= optimizer.ClimbDeliveryRatio;
                    // Calm windows must be consecutive. A single non-calm window restarts the calm
                    // count.
                    _resolutionRecoveryWindows = resolutionCalm ? _resolutionRecoveryWindows + 1 : 0;
                    _resolutionCutWindows++;
                    var boundHit = lossRate <= optimizer.CongestionSevereLossRate
                        && (measurements.FrameDeliveryRate is not { } boundDelivery
                            || boundDelivery > optimizer.ResolutionCutDeliveryRatio);
                    // Releases after ClimbProofWindows consecutive calm windows, or after 6
                    // windows since the last cut, provided this window has no severe loss and
                    // delivery above the cut ratio (or unmeasured).
                    if (_resolutionRecoveryWindows >= optimizer.ClimbProofWindows
                        || (boundHit && _resolutionCutWindows >= ResolutionRecoveryMaxWindows))
                    {
                        _logger.LogInformation(
                            "[NETAUTO] video.resolution release: {Why} after {Windows} window(s) in the cut (calm {Calm}/{Needed}, loss {Loss:P1}, delivery {Delivery})",
                            _resolutionRecoveryWindows >= optimizer.ClimbProofWindows ? "calm proof paid" : $"bound reached ({ResolutionRecoveryMaxWindows} windows without severe loss)",
                            _resolutionCutWindows, _resolutionRecoveryWindows, optimizer.ClimbProofWindows, lossRate,
                            measurements.FrameDeliveryRate?.ToString("P1") ?? "n/a");
                        _resolutionCutActive = false;
                        _resolutionRecoveryWindows = 0;
                        _resolutionCutWindows = 0;
                        _resolutionHoldLogWindows = 0;
                        _resolutionHoldLoggedWidth = 0;
                        _resolutionHoldLoggedHeight = 0;
                    }
                }

                // A new cut drops to the congested caps; a held cut, or high loss, keeps the
                // current resolution from rising.
                if (shouldCutResolution)
                {
                    // A fresh cut drops to the congested caps. A held cut, or loss above the high
                    // band, only stops resolution from rising above what is in force.
                    finalWidth = Math.Min(finalWidth, _baseline.Video.CongestedWidthCap);
                    finalHeight = Math.Min(finalHeight, _baseline.Video.CongestedHeightCap);
                }
                else if (_resolutionCutActive)
                {
                    finalWidth = Math.Min(finalWidth, video.MaxWidth);
                    finalHeight = Math.Min(finalHeight, video.MaxHeight);
                }
                else if (lossRate > optimizer.CongestionHighLossRate)
                {
                    finalWidth = Math.Min(finalWidth, video.MaxWidth);
                    finalHeight = Math.Min(finalHeight, video.MaxHeight);
                }
                if (weakLinkNow)
                {
                    // A weak link caps the picture at 640×480 after every other rule.
                    finalWidth = Math.Min(finalWidth, 640);
                    finalHeight = Math.Min(finalHeight, 480);
                }

                if (ceilingBitrate != video.MaxBitrateBps || fps != video.TargetFps
                    || finalWidth != video.MaxWidth || finalHeight != video.MaxHeight)
                {
                    var proposed = video with
                    {
                        MaxBitrateBps = ceilingBitrate,
                        TargetFps = fps,
                        MaxWidth = finalWidth,
                        MaxHeight = finalHeight,
                    };
                    var reason = weakLinkNow
                        ? $"weak link: loss {lossRate:P1} at {rttMs:F0}ms RTT"
                        : congested
                            ? queueOverrun
                                ? $"send queue {measurements.QueueDelayMs:F0}ms ≥ {optimizer.QueueDelayCutMs}ms — the path is being overrun"
                                : $"window loss {burstLoss:P1} ≥ {optimizer.CongestionSevereLossRate:P1} in one sample"
                            : $"loss {lossRate:P1} at {rttMs:F0}ms RTT";
                    // Marks a ceiling that is still short of its target, so the log shows a
                    // partial step.
                    if (recovering) reason += $"; recovering x{optimizer.RecoveryStepRatio:F1} per window, not in one step";
                    Record("video.ceiling", $"{video.MaxBitrateBps / 1000}kbps/{video.TargetFps}fps/{video.MaxWidth}x{video.MaxHeight}",
                        $"{ceilingBitrate / 1000}kbps/{fps}fps/{finalWidth}x{finalHeight}",
                        $"{reason}, transportHealthy={measurements.TransportHealthy} " +
                            $"delivery={measurements.FrameDeliveryRate?.ToString("P1") ?? "n/a"} " +
                            $"loss={burstLoss:P1} rung {_rung + 1}/{LadderRungs(_baseline.Video)}");
                    video = proposed;
                }

                // While a cut holds the picture below what the rung allows, say so — on the
                // first held window, on any change, and then once per few windows.
                if (!shouldCutResolution && _resolutionCutActive
                    && (rungVideo.MaxWidth > video.MaxWidth || rungVideo.MaxHeight > video.MaxHeight))
                {
                    _resolutionHoldLogWindows++;
                    // Width and height 0 mean nothing has been logged for this cut. Both are reset
                    // at each cut and release.
                    var firstHold = _resolutionHoldLoggedWidth == 0 && _resolutionHoldLoggedHeight == 0;
                    var holdChanged = finalWidth != _resolutionHoldLoggedWidth || finalHeight != _resolutionHoldLoggedHeight;
                    // Logs on the first held window, on any change of held size, and otherwise
                    // once per ResolutionHoldLogEveryWindows windows.
                    if (firstHold || holdChanged || _resolutionHoldLogWindows >= ResolutionHoldLogEveryWindows)
                    {
                        _logger.LogInformation(
                            "[NETAUTO] video.resolution hold: {Width}x{Height} — cut by {Reason}; waiting {Calm}/{Needed} calm window(s) (loss<{CalmLoss:P1}, delivery>={CalmDelivery:P0}) or {Bound} windows without severe loss — this cut has waited {Waited}",
                            finalWidth, finalHeight, _resolutionCutReason, _resolutionRecoveryWindows,
                            optimizer.ClimbProofWindows, optimizer.CongestionMediumLossRate, optimizer.ClimbDeliveryRatio,
                            ResolutionRecoveryMaxWindows, _resolutionCutWindows);
                        _resolutionHoldLogWindows = 0;
                        _resolutionHoldLoggedWidth = finalWidth;
                        _resolutionHoldLoggedHeight = finalHeight;
                    }
                }
            }
            else if (measurements.TransportHealthy)
            {
                _holdRecorded = false;
                // Adaptive bitrate switched off: the user's bitrate, fps, and resolution rule.
                if (video != _baseline.Video)
                {
                    Record("video.ceiling", $"{video.MaxBitrateBps / 1000}kbps", $"{_baseline.Video.MaxBitrateBps / 1000}kbps",
                        "adaptive bitrate disabled — user values rule");
                    video = _baseline.Video;
                }
            }
            else if (!measurements.TransportHealthy)
            {
                // Never throttle a bitrate because two STUN checks failed — hold, and
                // say why exactly once per unhealthy stretch.
                if (!_holdRecorded)
                {
                    _holdRecorded = true;
                    Record("video.hold", $"{video.MaxBitrateBps / 1000}kbps", "unchanged",
                        "transport unhealthy — not congestion, so no throttling");
                }
            }

            // Only the local copies of heartbeat, probe, fallback and video are merged here. UDP
            // changes were written straight into _current above, so leaving Udp out of this list
            // is what keeps them. Reason is overwritten every window, so the step-specific reasons
            // set above never outlast this call.
            _current = _current with
            {
                KeepAlive = keepAlive,
                Probe = probe,
                Fallback = fallback,
                Video = video,
                Reason = $"auto sample#{_samples} rtt={rttMs:F0}ms loss={lossRate:P1}",
            };
            return _current;
        }
    }

    /// <summary>
    /// Describes what releases the resolution cut.
    /// </summary>
    private static string ResolutionReturnText(OptimizerSettings opt) =>
        $"{opt.ClimbProofWindows} calm window(s) (loss<{opt.CongestionMediumLossRate:P1}, "
        + $"delivery>={opt.ClimbDeliveryRatio:P0}) or {ResolutionRecoveryMaxWindows} windows without severe loss";

    private void Record(string parameter, string from, string to, string reason)
    {
        var adjustment = new AutoAdjustment(DateTime.UtcNow, parameter, from, to, reason);
        _history.Add(adjustment);
        // Keeps only the latest 50 adjustments, dropping the oldest first.
        if (_history.Count > 50)
            _history.RemoveRange(0, _history.Count - 50);
        _logger.LogInformation("[NETAUTO] {Parameter}: {From} -> {To} (because {Reason})", parameter, from, to, reason);
        // Copied once so an unsubscribe between the check and the call cannot null it. The
        // listener runs while _gate is held.
        var listener = Adjusted;
        // The change is already in effect; a listener failure must not revert it
        // or abort the window that proved the path.
        if (listener is not null)
        {
            try
            {
                listener(adjustment);
            }
            catch (Exception exception)
            {
                // Diagnostic side effect failed; the change is still in effect.
                _logger.LogWarning(exception, "[NETAUTO] Adjustment listener failed");
            }
        }
    }
}
