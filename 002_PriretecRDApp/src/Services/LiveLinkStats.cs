/*
 * Immutable snapshot of one link's diagnostics: session, transport state, media display, path
 * quality, throughput, NAT and interface details, fragment sizing, quality rung, and TURN relay
 * status. Producers fill it through object initializers, and any property left unset keeps the
 * default shown here.
 */
using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services;

/// <summary>
/// As a sealed record, two snapshots with equal property values compare equal, and a `with`
/// expression copies all values, changing only the ones named.
/// </summary>
public sealed record LiveLinkStats
{
    public bool HasSession { get; init; }
    public string Side { get; init; } = "";
    public string Transport { get; init; } = "none";
    public TransportState State { get; init; } = TransportState.Stopped;
    public MediaSessionState MediaState { get; init; } = MediaSessionState.Idle;
    public MediaDisplayPhase MediaPhase { get; init; } = MediaDisplayPhase.Idle;
    /// <summary>
    /// With no initializer, this string stays null unless set, unlike Side or NetworkChange, which
    /// start empty; readers should allow for null here and in the other uninitialized strings.
    /// </summary>
    public string MediaReason { get; init; }
    /// <summary>
    /// Nullable numbers let a snapshot hold no value instead of zero, so a consumer can tell an
    /// absent reading from a measured zero.
    /// </summary>
    public double? FirstFrameAckMs { get; init; }
    public PathHealth Health { get; init; } = PathHealth.Unknown;
    public double? RttMs { get; init; }
    public double? JitterMs { get; init; }
    public double? LossRate { get; init; }
    public long DownloadBps { get; init; }
    public long UploadBps { get; init; }
    public long RelayedBytes { get; init; }
    public double? RelayedByteShare { get; init; }
    public long ObservedBytes { get; init; }
    public long DirectAttempts { get; init; }
    public double? DirectSuccessRate { get; init; }
    public double? VideoFps { get; init; }
    public double? FrameDeliveryRatio { get; init; }
    public int? LastUdpPacketMs { get; init; }
    public int? LastVideoFrameMs { get; init; }
    public int? LastKeepaliveMs { get; init; }
    public string LastFallbackReason { get; init; }
    public int TransportFailures { get; init; }
    public long EndpointChanges { get; init; }
    public double? NetworkChangeAgoMs { get; init; }
    public string NetworkChange { get; init; } = "";
    public bool NetworkAvailable { get; init; }
    public string BoundSocketAddress { get; init; }
    public string ReflexiveAddress { get; init; }
    public NatType NatType { get; init; } = NatType.Unknown;
    public string NatReason { get; init; }
    public bool NatEndpointIndependent { get; init; }
    public long NatMappingChanges { get; init; }
    public long InterfaceChanges { get; init; }
    public string InterfaceList { get; init; } = "";
    public string InterfaceTrace { get; init; } = "";
    public int MtuEstimate { get; init; }
    public int MaxFragmentPayload { get; init; }
    public int EffectiveFragmentPayload { get; init; }
    public int QualityRung { get; init; }
    /// <summary>
    /// Defaults pair rung 0 with a count of 1, so a fresh snapshot reports a single rung.
    /// </summary>
    public int QualityRungCount { get; init; } = 1;
    public long EffectiveBitrateBps { get; init; }
    /// <summary>
    /// The clock is read once per new instance; a copy made with `with` keeps the source's
    /// timestamp rather than reading the clock again.
    /// </summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;
    public TurnMode TurnMode { get; init; } = TurnMode.Disabled;
    public string? TurnServerUri { get; init; }
    public string? TurnTransport { get; init; }
    public bool TurnAllocated { get; init; }
    public string? TurnRelayAddress { get; init; }
    public bool TurnPermissionActive { get; init; }
    public string? TurnFraming { get; init; }
    public double? TurnRelayRttMs { get; init; }
    public uint? TurnLifetimeSeconds { get; init; }
    public int? TurnRenewalDueMs { get; init; }
    public long? TurnRefreshCount { get; init; }
    public string? TurnLastError { get; init; }
}
