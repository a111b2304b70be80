namespace Priretec.RD.Client.Core.Network;

public sealed record DiagIssue(DiagSeverity Severity, string Message);

/// <summary>
/// Init-only properties fix a snapshot once built; changes make a copy with a with-expression, and
/// equality compares every property value.
/// </summary>
public sealed record DiagSnapshot
{
    /// <summary>
    /// Nullable readings separate no sample yet from a measured zero; the same holds for the
    /// metrics below.
    /// </summary>
    public double? LossRate { get; init; }
    public double? RttMs { get; init; }
    /// <summary>
    /// Starts as Unknown unless the builder sets a quality.
    /// </summary>
    public ConnectionQuality Quality { get; init; } = ConnectionQuality.Unknown;
    public bool IsDirectUdp { get; init; }
    public double? Fps { get; init; }
    public double? DecodeMs { get; init; }
    public double? EncodeMs { get; init; }
    public double? BitrateMbps { get; init; }
    public bool FrameSkipping { get; init; }
    public double? VideoStalledSeconds { get; init; }

    /// <summary>True once the direct UDP datagram plane was abandoned and the
    /// session fell back to the relayed leg.</summary>
    public bool UdpFellBack { get; init; }

    /// <summary>Live path health. Unknown means no sample has been published
    /// yet.</summary>
    public PathHealth Health { get; init; } = PathHealth.Unknown;

    /// <summary>Receiver-report delivery ratio; null before the first
    /// report.</summary>
    public double? DeliveryRatio { get; init; }

    /// <summary>True once receiver reports have gone stale.</summary>
    public bool ReceiverReportsDeadPath { get; init; }

    /// <summary>Age of the newest acknowledged-media datagram, in seconds. Null
    /// until the first ack is parsed.</summary>
    public double? AckAgeSeconds { get; init; }

    /// <summary>Frame counters reported by the receiver. Zero until reports
    /// arrive.</summary>
    public long ReceiverReconstructedFrames { get; init; }
    /// <summary>
    /// These follow the same zero-until-reported rule, so a zero cannot tell missing reports from a
    /// reported zero.
    /// </summary>
    public long ReceiverDecodedFrames { get; init; }
    public long ReceiverRenderedFrames { get; init; }

    /// <summary>Reported throughput in bits per second; null until a report
    /// carries a value.</summary>
    public long? MeasuredThroughputBps { get; init; }

    /// <summary>Host-side stall classifier code and advertised pipeline
    /// stages.</summary>
    public string? HostStallCode { get; init; }
    public string? HostPipelineStages { get; init; }

    /// <summary>Viewer-side stall classifier code and advertised pipeline
    /// stages; null when not reported.</summary>
    public string? ViewerStallCode { get; init; }
    public string? ViewerPipelineStages { get; init; }

    /// <summary>Control-plane write-backlog report. Null until a complete
    /// sample has been merged.</summary>
    public ControlChannelReport? ControlPlane { get; init; }
}
