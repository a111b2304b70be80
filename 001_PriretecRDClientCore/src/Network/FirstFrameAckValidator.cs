/*
 * Checks a first-frame acknowledgement and maps its transport layer to a confirmed media session
 * state. It also maps each confirmed state to the pending state that waits for that
 * acknowledgement. TryResolveTarget runs its checks in a fixed order: path epoch, then counters,
 * then layer. It returns null with a reason code at the first failure.
 */
namespace Priretec.RD.Client.Core.Network;

/// Evidence for accepting a DATAGRAM/WebSocket authenticated first-frame acknowledgement.
public readonly record struct FirstFrameAckEvidence(
    long FrameId,
    string Layer,
    long ReconstructedFrames,
    long VideoFramesSent,
    long LastVideoFrameSentId,
    string ExpectedLayer,
    MediaSessionState State,
    // Optional path epochs: when both are set and differ, the acknowledgement
    // belongs to an older path and is rejected as stale.
    string? PathEpoch = null,
    string? ExpectedPathEpoch = null);

public static class FirstFrameAckValidator
{
    public static MediaSessionState? TryResolveTarget(FirstFrameAckEvidence evidence, out string reason)
    {
        if (evidence.PathEpoch is not null &&
            evidence.ExpectedPathEpoch is not null &&
            !string.Equals(evidence.PathEpoch, evidence.ExpectedPathEpoch, StringComparison.Ordinal))
        {
            reason = "FRAME_ACK_STALE_PATH";
            return null;
        }

        // A frame must be sent before it can be acknowledged. For example, FrameId 5 with
        // LastVideoFrameSentId 4 fails, and so do 3 reconstructed frames against 2 sent. Zero sent
        // frames also fails.
        if (evidence.FrameId < 0 ||
            evidence.VideoFramesSent <= 0 ||
            evidence.ReconstructedFrames <= 0 ||
            evidence.ReconstructedFrames > evidence.VideoFramesSent ||
            evidence.LastVideoFrameSentId < evidence.FrameId)
        {
            reason = "FRAME_ACK_OUT_OF_RANGE";
            return null;
        }

        if (!string.Equals(evidence.Layer, evidence.ExpectedLayer, StringComparison.Ordinal))
        {
            reason = "FRAME_ACK_PATH_MISMATCH";
            return null;
        }

        // The success reason is set before the switch so all three known layers share it. A layer
        // matching ExpectedLayer but unknown here passes the checks above and only fails in the
        // default case.
        reason = "FIRST_FRAME_ACK";
        switch (evidence.Layer)
        {
            case "direct-udp":
                return MediaSessionState.DirectMediaConfirmed;
            case "turn-relay":
                return MediaSessionState.TurnMediaConfirmed;
            case "server-relay":
                return MediaSessionState.WebSocketRelayActive;
            default:
                reason = "INVALID_FRAME_ACK";
                return null;
        }
    }

    /// <summary>
    /// This is the reverse of the mapping in TryResolveTarget. Any state that is not a confirmed
    /// state yields null.
    /// </summary>
    public static MediaSessionState? TryResolvePendingFor(MediaSessionState confirmed, out string reason)
    {
        switch (confirmed)
        {
            case MediaSessionState.DirectMediaConfirmed:
                reason = "DIRECT_PROBE_CONFIRMED";
                return MediaSessionState.DirectPendingFrameAck;
            case MediaSessionState.TurnMediaConfirmed:
                reason = "TURN_PROBE_CONFIRMED";
                return MediaSessionState.TurnPendingFrameAck;
            case MediaSessionState.WebSocketRelayActive:
                reason = "WEBSOCKET_RELAY_ACTIVATED";
                return MediaSessionState.WebSocketRelayPendingAck;
            default:
                reason = "INVALID_FRAME_ACK";
                return null;
        }
    }
}
