namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Everything the governors need to know about the link, measured in the selected
/// network with its own path's shape.
/// </summary>
public sealed record NetworkMeasurements
{
    /// <summary>Path round-trip time, in ms.</summary>
    public double RttMs { get; init; }

    /// <summary>Variation of the round-trip time, in ms.</summary>
    public double JitterMs { get; init; }

    /// <summary>Fraction of packets the network dropped on this link.</summary>
    public double LossRate { get; init; }

    /// <summary>
    /// Fraction of UDP packets that arrived.
    ///
    /// Unlike <see cref="LossRate"/>, this one can be absent: null means no UDP traffic
    /// has been seen. null must be treated as neutral — neither as healthy nor as failure,
    /// since an idle path is not evidence of a sick one.
    /// </summary>
    public double? UdpDeliveryRate { get; init; }

    /// <summary>
    /// Both directions observed flowing on this selected network.
    /// </summary>
    public bool BidirectionalUdp { get; init; }

    /// <summary>
    /// Media declared running on this stream.
    /// </summary>
    public bool MediaFlowing { get; init; }

    /// <summary>
    /// The peer's observed endpoint has not moved.
    /// </summary>
    public bool NatMappingStable { get; init; } = true;

    /// <summary>
    /// Distinct transport endpoints observed for this stream.
    /// </summary>
    public int EndpointChanges { get; init; }

    /// <summary>
    /// MTU converged on this link (<b>0</b> until the probe finishes).
    /// </summary>
    public int MtuEstimate { get; init; }

    /// <summary>How many times a padded probe failed to confirm, per that link.</summary>
    public long MtuSendFailures { get; init; }

    /// <summary>
    /// The stream's video frame rate, or 0 when not sending.
    /// </summary>
    public double VideoFps { get; init; }

    /// <summary>
    /// How long the oldest frame has been waiting, in ms.
    /// Null when nothing is sampling it.
    /// </summary>
    public double? QueueDelayMs { get; init; }

    /// <summary>
    /// Share of protected frames the receiver delivered.
    /// Null until a measurement window has protected frames to judge.
    /// </summary>
    public double? FrameDeliveryRate { get; init; }

    /// <summary>
    /// Share of received frames that were decoded.
    /// Null while the stream has no frames to judge.
    /// </summary>
    public double? FrameDecodeRate { get; init; }

    /// <summary>
    /// Payload throughput measured on the selected relay path.
    /// </summary>
    public long RelayThroughputBps { get; init; }

    /// <summary>
    /// The link's observed uplink rate.
    /// </summary>
    public double UplinkRateBps { get; init; }

    /// <summary>
    /// What the uplink can carry, as currently estimated.
    /// </summary>
    public long UplinkCapacityBps { get; init; }

    /// <summary>
    /// A live capture is attached to a media stream.
    /// </summary>
    public bool SendsMedia { get; init; } = true;

    /// <summary>
    /// The operator chose a <b>fixed</b> quality for this media stream, so the configured
    /// value is the cap and auto-adaptation is off.
    /// </summary>
    public bool ManualQualityChosen { get; init; }

    /// <summary>
    /// Seconds since the last endpoint movement.
    /// </summary>
    public double StableSeconds { get; init; }

    /// <summary>
    /// Current endpoint pair is direct IP UDP, not relay UDP/WebSocket.
    /// </summary>
    public bool IsDirectUdp { get; init; }

    /// <summary>
    /// Current control transport is the hosted WebSocket relay.
    /// </summary>
    public bool IsWebSocketRelay { get; init; }

    /// <summary>
    /// Transport health independent of historical endpoint movement.
    /// </summary>
    public bool TransportHealthy { get; init; } = true;

    /// <summary>
    /// The stream is stable enough for Auto to leave the conservative relay.
    /// </summary>
    public bool QualityStableForUpgrade { get; init; } = true;

    /// <summary>
    /// Consecutive unanswered keepalives on the current control connection.
    /// </summary>
    public int ConsecutiveKeepaliveMisses { get; init; }

}
