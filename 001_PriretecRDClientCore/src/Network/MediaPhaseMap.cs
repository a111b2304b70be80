namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Folds the detailed media state into what the UI shows: one phase per family of states, so
/// direct, TURN and server relay look alike until a real frame is confirmed.
/// </summary>
public static class MediaPhaseMap
{
    /// <summary>A real frame has been displayed on some path.</summary>
    public static bool IsMediaConfirmed(MediaSessionState state) => state is
        MediaSessionState.DirectMediaConfirmed or MediaSessionState.TurnMediaConfirmed or MediaSessionState.WebSocketRelayActive;

    public static MediaDisplayPhase From(MediaSessionState state) => state switch
    {
        MediaSessionState.Idle => MediaDisplayPhase.Idle,
        MediaSessionState.SignalingConnected => MediaDisplayPhase.ControlConnected,
        MediaSessionState.DirectNegotiating or MediaSessionState.TurnNegotiating => MediaDisplayPhase.Negotiating,
        MediaSessionState.DirectPendingFrameAck or MediaSessionState.TurnPendingFrameAck
            or MediaSessionState.WebSocketRelayPendingAck => MediaDisplayPhase.FirstFrameWait,
        _ when IsMediaConfirmed(state) => MediaDisplayPhase.Active,
        MediaSessionState.MediaUnavailable => MediaDisplayPhase.Failed,
        _ => MediaDisplayPhase.Disconnected,
    };
}
