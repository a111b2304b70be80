namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// What a dead path costs. `switched` wins; otherwise the session stays on its
/// path when that path is the WebSocket relay or the relay carries the picture,
/// and ends when it does not.
/// </summary>
public static class PathFailureDecision
{
    /// <summary>
    /// A completed switch is reported first, even when the old path was the WebSocket relay. The
    /// session ends only when nothing relayed is left to carry the picture.
    /// </summary>
    public static PathFailureOutcome Decide(TransportLayer from, bool switched, bool relayCarriesThePicture)
    {
        if (switched) return PathFailureOutcome.MovedToRelay;
        return from == TransportLayer.WebSocketRelay || relayCarriesThePicture
            ? PathFailureOutcome.StayOnPath
            : PathFailureOutcome.EndSession;
    }
}
