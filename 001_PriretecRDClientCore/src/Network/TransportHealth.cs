namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Snapshot of transport health, including the diagnostic counters
/// logged alongside the state.
/// </summary>
public sealed record TransportHealth(
    TransportState State,
    string Path,
    int InboundSilenceMs,
    int ResponseSilenceMs,
    int ConsecutiveMissedKeepalives,
    int ConsecutiveKeepaliveSendFailures,
    bool KeepaliveDeadlineExceeded,
    bool PeerUsesLegacyKeepaliveResponses,
    long MediaFramesReceived,
    int MediaSilenceMs,
    long VideoFramesSent,
    long VideoSendDropped,
    bool RelayAvailable,
    string Verdict,
    string VerdictReason,
    // PeerDeliveryRatio: most-recent peer estimate of delivered/received (nullable when peer not reporting).
    double? PeerDeliveryRatio = null,
    bool PeerReportsDeadPath = false,
    long PeerReconstructedFrames = 0,
    long PeerDecodedFrames = 0,
    long PeerRenderedFrames = 0,
    int MediaDatagramSilenceMs = int.MaxValue,
    long MediaDatagramsReceived = 0,
    int ControlSilenceMs = int.MaxValue,
    long ControlDatagramsReceived = 0,
    double? RttMs = null,
    double? JitterMs = null,
    double? LossRate = null,
    bool SendsMedia = false,
    bool ReceivesMedia = false,
    double? JitterSampleMs = null);
