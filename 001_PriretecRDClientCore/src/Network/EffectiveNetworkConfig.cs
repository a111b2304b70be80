/*
 * Builds a per-session network configuration from the user's NetworkConfiguration and renders it
 * as one log line. FromUser passes every settings section through the Copy extensions, so the
 * result holds new top-level records rather than the user's instances. When weak-network mode is
 * on, it also lowers the video limits. The With methods each return a copy with one section
 * swapped. Summary combines NetworkConfigFormatter.Sections with the signaling, STUN and optimizer
 * values to build one string of key=value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Each `with { }` makes a shallow copy of a record. Only StunSettings and TurnSettings also get a
/// new Servers list, so editing that list on the copy or the source does not reach the other.
/// </summary>
public static class NetworkSettingsCopies
{
    public static KeepAliveSettings Copy(this KeepAliveSettings s) => s with { };
    public static ProbeSettings Copy(this ProbeSettings s) => s with { };
    public static UdpSettings Copy(this UdpSettings s) => s with { };
    public static HolePunchSettings Copy(this HolePunchSettings s) => s with { };
    /// <summary>
    /// A null Servers list becomes an empty list, so a copy made here never carries null. A source
    /// list of two host strings gives a new list holding the same two strings.
    /// </summary>
    public static StunSettings Copy(this StunSettings s) => s with { Servers = s.Servers == null ? new List<string>() : s.Servers.ToList() };
    public static FallbackSettings Copy(this FallbackSettings s) => s with { };
    public static RecoverySettings Copy(this RecoverySettings s) => s with { };
    public static OptimizerSettings Copy(this OptimizerSettings s) => s with { };
    public static SignalingSettings Copy(this SignalingSettings s) => s with { };
    public static NegotiationSettings Copy(this NegotiationSettings s) => s with { };
    public static VideoSettings Copy(this VideoSettings s) => s with { };
    public static DiagnosticSettings Copy(this DiagnosticSettings s) => s with { };
    /// <summary>
    /// Each TurnServerSettings entry is copied with `with { }` as well, so both the list and its
    /// entries are new while the entries' own reference fields stay shared.
    /// </summary>
    public static TurnSettings Copy(this TurnSettings s) => s with { Servers = s.Servers == null ? new List<TurnServerSettings>() : s.Servers.Select(server => server with { }).ToList() };
}

/// <summary>
/// Summary passes the positional sections to NetworkConfigFormatter. When a config is built without
/// FromUser, the init-only sections start as default instances and KeyExchange starts as
/// EcdhRequired.
/// </summary>
public sealed record EffectiveNetworkConfig(
    string Reason,
    KeepAliveSettings KeepAlive,
    ProbeSettings Probe,
    UdpSettings Udp,
    HolePunchSettings HolePunch,
    TurnSettings Turn,
    FallbackSettings Fallback,
    RecoverySettings Recovery,
    VideoSettings Video,
    DiagnosticSettings Diagnostics)
{
    public SignalingSettings Signaling { get; init; } = new();
    public NegotiationSettings Negotiation { get; init; } = new();
    public StunSettings Stun { get; init; } = new();
    public OptimizerSettings Optimizer { get; init; } = new();
    public KeyExchangeMode KeyExchange { get; init; } = KeyExchangeMode.EcdhRequired;

    public static EffectiveNetworkConfig FromUser(NetworkConfiguration config)
    {
        var video = config.Video.Copy();
        // The clamp applies only when WeakNetwork is non-null and Enabled is true. Math.Min can
        // only lower a value. A video MaxWidth of 1920 with a weak MaxWidth of 1280 gives 1280,
        // while a video MaxWidth of 960 stays 960. The congested caps use the same weak width and
        // height. The keyframe interval takes the smaller value, which means more frequent
        // keyframe requests.
        if (config.WeakNetwork is { Enabled: true } weak)
        {
            video = video with
            {
                MaxWidth = Math.Min(video.MaxWidth, weak.MaxWidth),
                MaxHeight = Math.Min(video.MaxHeight, weak.MaxHeight),
                CongestedWidthCap = Math.Min(video.CongestedWidthCap, weak.MaxWidth),
                CongestedHeightCap = Math.Min(video.CongestedHeightCap, weak.MaxHeight),
                TargetFps = Math.Min(video.TargetFps, weak.TargetFps),
                KeyframeRequestIntervalMs = Math.Min(video.KeyframeRequestIntervalMs, weak.KeyframeIntervalMs)
            };
        }

        // Reason is fixed to "user" for configs built here. KeyExchange is assigned directly
        // because it is a mode value, not a settings record.
        return new EffectiveNetworkConfig(
            "user",
            config.KeepAlive.Copy(),
            config.Probe.Copy(),
            config.Udp.Copy(),
            config.HolePunch.Copy(),
            config.Turn.Copy(),
            config.Fallback.Copy(),
            config.Recovery.Copy(),
            video,
            config.Diagnostics.Copy())
        {
            Signaling = config.Signaling.Copy(),
            Negotiation = config.Negotiation.Copy(),
            Stun = config.Stun.Copy(),
            Optimizer = config.Optimizer.Copy(),
            KeyExchange = config.KeyExchange
        };
    }

    /// <summary>
    /// The supplied section is stored as given, so the caller and the new config share that
    /// instance. All other sections are shared with the original config through `with`.
    /// </summary>
    public EffectiveNetworkConfig WithKeepAlive(KeepAliveSettings s) => this with { KeepAlive = s };
    public EffectiveNetworkConfig WithProbe(ProbeSettings s) => this with { Probe = s };
    public EffectiveNetworkConfig WithTurn(TurnSettings s) => this with { Turn = s };
    public EffectiveNetworkConfig WithFallback(FallbackSettings s) => this with { Fallback = s };
    public EffectiveNetworkConfig WithVideo(VideoSettings s) => this with { Video = s };

    /// <summary>
    /// If ReconnectMaxAttempts is zero or negative it prints "uncapped", so 0 gives
    /// "attempts=uncapped" and 5 gives "attempts=5". A null STUN server list prints as 0 servers.
    /// Bitrates are divided by 1000 for kbps, so 2500000 prints as 2500. P1 and P0 print rates as
    /// percentages. The weak-link loss threshold shown is CongestionSevereLossRate.
    /// </summary>
    public string Summary() =>
        $"reason={Reason} {NetworkConfigFormatter.Sections(KeepAlive, Probe, Udp, HolePunch, Turn, Fallback, Recovery, Video)}" +
        $" signaling=connect={Signaling.ConnectTimeoutMs}ms ping={Signaling.PingIntervalMs}ms" +
        $" health={Signaling.HealthTimeoutMs}ms backoff={Signaling.ReconnectBaseMs}-{Signaling.ReconnectMaxMs}ms" +
        $" attempts={(Signaling.ReconnectMaxAttempts <= 0 ? "uncapped" : Signaling.ReconnectMaxAttempts.ToString())}" +
        $" stun={Stun.Servers?.Count ?? 0}servers dns={Stun.DnsTimeoutMs}ms ask={Stun.AskTimeoutMs}ms" +
        $" attempts={Stun.AttemptsPerServer} backoff={Stun.RetryBackoffMs}ms verify={Stun.VerificationAsks}" +
        $" budget={Stun.TotalBudgetMs}ms" +
        $" optimizer=ka rtt>{Optimizer.RttMidMs}>{Optimizer.RttHighMs}ms" +
        $">{Optimizer.IntervalBaseRttMs}/{Optimizer.IntervalMidRttMs}/{Optimizer.IntervalHighRttMs}ms" +
        $" step>={Optimizer.MinIntervalStepMs}ms kaTimeout x{Optimizer.ResponseTimeoutFactor}" +
        $" loss>{Optimizer.LossMidRate:P1}>{Optimizer.LossHighRate:P1}" +
        $">{Optimizer.FailuresLowLoss}/{Optimizer.FailuresMidLoss}/{Optimizer.FailuresHighLoss}" +
        $" grace>={Optimizer.SilenceGraceFloorMs}ms x{Optimizer.SilenceGraceFactor}" +
        $" climb={Optimizer.ClimbDirectHoldSeconds:F0}/{Optimizer.ClimbRelayHoldSeconds:F0}s" +
        $" delivery>={Optimizer.ClimbDeliveryRatio:P0} loss<={Optimizer.ClimbLossCeiling:P1}" +
        $" decode>={Optimizer.ClimbDecodeRatio:P0}" +
        $" windows>={Optimizer.ClimbProofWindows}" +
        $" congest={Optimizer.CongestionMediumLossRate:P1}/{Optimizer.CongestionHighLossRate:P1}" +
        $"/{Optimizer.CongestionSevereLossRate:P1}" +
        $">{Optimizer.CongestionHighBitrateBps / 1000}/{Optimizer.CongestionMediumBitrateBps / 1000}kbps" +
        $" cut<{Optimizer.ResolutionCutDeliveryRatio:P0} queue>={Optimizer.QueueDelayCutMs}ms" +
        $" recovery=x{Optimizer.RecoveryStepRatio:F1}" +
        $" fps>{Optimizer.FpsCapMidRttMs}>{Optimizer.FpsCapHighRttMs}ms" +
        $">{Optimizer.FpsCapMidFps}/{Optimizer.FpsCapHighFps}" +
        $" frag>{Optimizer.MtuMinChangeBytes}B refuseStep={Optimizer.MtuRefusalStepBytes}B" +
        $" probeMin={Optimizer.MinProbeSuccessSamples}" +
        $" weak=rtt>{Optimizer.WeakLinkRttMs}ms loss>{Optimizer.CongestionSevereLossRate:P1}" +
        $">{Optimizer.WeakLinkBitrateBps / 1000}kbps@{Optimizer.WeakLinkFps}fps" +
        $" frag<={Optimizer.WeakLinkFragmentPayloadB}B fec={Optimizer.WeakLinkFecScale:F1}" +
        $"@>{Optimizer.WeakLinkFecHeavyLossRate:P1} reasm<={Optimizer.WeakLinkReassemblyMaxMs}ms" +
        $" pump={Optimizer.MeasurementIntervalMs}ms";
}

public static class NetworkConfigFormatter
{
    /// <summary>
    /// Sections appear in a fixed order: keepalive, probe, UDP, hole punch, TURN, fallback,
    /// recovery, video. Reassembly bytes are divided by 1048576 to give MB, so 8388608 prints as
    /// 8MB. The TURN text comes from TurnSummary.
    /// </summary>
    public static string Sections(
        KeepAliveSettings ka, ProbeSettings pr, UdpSettings udp, HolePunchSettings hp,
        TurnSettings turn, FallbackSettings fb, RecoverySettings rc, VideoSettings vid)
    {
        return
            $"keepalive={ka.IntervalMs}ms timeout={ka.ResponseTimeoutMs}ms kaFail={ka.MaxConsecutiveMissedResponses}" +
            $" probe={pr.BurstPacketCount}x{pr.BurstPacketSize}B need={pr.BurstRequiredEchoes}" +
            $" samples={pr.RequiredSuccessSamples} bidi={pr.BidirectionalValidation}" +
            $" media={pr.MediaBasedValidation}" +
            $" rung={pr.CapacityProbeRungTimeoutMs}ms" +
            $" frag={udp.MaxFragmentPayload}B fec={udp.FecScaleFactor:F1}" +
            $" drift={udp.EndpointDriftGraceMs}ms" +
            $" reassembly={udp.ReassemblyMinTimeoutMs}-{udp.ReassemblyMaxTimeoutMs}ms " +
            $"caps={udp.ReassemblyMaxBuffers}buf/{udp.ReassemblyMaxBufferedBytes / 1048576}MB" +
            $" holepunch={hp.Enabled} sim={hp.SimultaneousPunch}" +
            $" burst={hp.PacketsPerRound}x{hp.PacketSpacingMs}ms" +
            $" localPort={hp.LocalPortBase} warm={hp.WarmStartEnabled} warmPort={hp.WarmStartPort}" +
            $" warmKeep={hp.WarmStartKeepAliveSeconds}s" +
            $" turn={TurnSummary(turn)}" +
            $" fallback={fb.AutomaticRelayFallback} silence={fb.InboundSilenceGraceMs}ms" +
            $" stall={fb.MediaStallMs}ms budget={fb.FailureToSwitchBudgetMs}ms" +
            $" consec={fb.RequiredConsecutiveFailures} firstAck={fb.FirstFrameAckTimeoutMs}ms hold={fb.RelayMediaHoldMs}ms" +
            $" recovery={rc.AutomaticP2PRecovery} every={rc.CheckIntervalMs}ms" +
            $" stable={rc.MinStablePeriodMs}ms backoff={rc.BackoffBaseMs}-{rc.BackoffMaxMs}ms" +
            $" video={vid.MinBitrateBps / 1000}-{vid.MaxBitrateBps / 1000}kbps fps={vid.MinFps}-{vid.TargetFps}" +
            $" res<=({vid.MaxWidth}x{vid.MaxHeight}) congested=({vid.CongestedWidthCap}x{vid.CongestedHeightCap})" +
            $" idr={vid.KeyframeRequestIntervalMs}ms" +
            $" throttleOnTransportFailure={vid.ThrottleOnTransportFailure}";
    }

    /// <summary>The greppable core is disabled/auto/manual, followed by
    /// the detail for that mode.</summary>
    private static string TurnSummary(TurnSettings turn)
    {
        // Disabled returns before the server list is read, so a null list does not matter in that
        // mode.
        if (turn.Mode == TurnMode.Disabled)
            return "disabled";
        // A null Servers list is treated as empty, so the count below is 0 instead of failing.
        var servers = turn.Servers ?? new List<TurnServerSettings>();
        // In automatic mode the servers come from elsewhere, so any manual entries are only
        // counted and marked unused, for example "auto server-supplied (2 manual entry/entries
        // unused)".
        if (turn.Mode == TurnMode.Automatic)
            return $"auto server-supplied ({servers.Count} manual entry/entries unused)";
        // Manual mode with no entries prints "manual n=0". With entries it prints the count and
        // the first entry's Uri, for example "manual n=3 first=" followed by that Uri.
        var first = servers.Count > 0 ? " first=" + servers[0].Uri : "";
        return $"manual n={servers.Count}{first}";
    }
}
