namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Immutable snapshot: adjust it with a with-expression, which yields a new record and leaves the
/// original unchanged.
/// </summary>
public sealed record NetworkObservation
{
    public bool HasSession { get; init; }
    public bool IsDirectUdp { get; init; }
    public string Transport { get; init; } = "none";
    public double RttMs { get; init; }
    public double JitterMs { get; init; }
    public double LossRate { get; init; }
    public PathHealth Health { get; init; } = PathHealth.Unknown;
    public bool UdpValidated { get; init; }
    public bool ControlAlive { get; init; }
    /// <summary>
    /// Nullable so that "not measured" stays distinct from a measured delivery ratio of 0.
    /// </summary>
    public double? FrameDeliveryRatio { get; init; }
    public bool PeerReportsDeadPath { get; init; }
    public int ConsecutiveKeepaliveMisses { get; init; }
    public int KeepaliveIntervalMs { get; init; } = 2000;
    /// <summary>
    /// With the defaults, the timeout spans four keepalive intervals (8000 / 2000).
    /// </summary>
    public int KeepaliveTimeoutMs { get; init; } = 8000;
    public bool NatMappingUnstable { get; init; }
    public int EndpointChanges { get; init; }
    /// <summary>
    /// Defaults to double.MaxValue so a snapshot with no recorded change reads as long settled, not
    /// as just changed.
    /// </summary>
    public double MillisecondsSinceNetworkChange { get; init; } = double.MaxValue;
    public int MtuEstimate { get; init; }
    /// <summary>직전 세션에서 누적된 패킷 송신 실패(UDP 전송 오류). 1 이상이면
    /// 경로 MTU가 이전에 추정한 upper-half 페이로드보다 좁았던 신호로 본다.</summary>
    public long MtuSendFailures { get; init; }
    /// <summary>이전 세션에서 실제로 관찰된 가장 좁은 조각 페이로드. 0이면
    /// 진단에 잡히지 않아 <see cref="MaxFragmentPayload"/> 설정값을 그대로 따른다.</summary>
    public int EffectiveFragmentPayload { get; init; }
    public int MaxFragmentPayload { get; init; } = 1100;
    public double VideoFps { get; init; }
    public double LinkBitrateBps { get; init; }
    public long RelayThroughputBps { get; init; }
    public double StableSeconds { get; init; }
    public int TransportFailures { get; init; }
    public string LastFallbackReason { get; init; } = "";
    /// <summary>마지막 영상 조각이 도착한 뒤 경과한 시간(ms).</summary>
    public double MediaSilenceMs { get; init; }
}

/// <summary>
/// Parameter and SuggestedValue stay null when the advice names no setting.
/// </summary>
public sealed record NetworkRecommendation(
    RecommendationSeverity Severity,
    string Code,
    string Finding,
    string Advice,
    string? Parameter = null,
    string? SuggestedValue = null);
