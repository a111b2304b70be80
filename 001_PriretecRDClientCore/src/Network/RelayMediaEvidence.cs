namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Reports the path a session is actually flowing over rather than the layer
/// it negotiated.
///
/// A host can set its backend layer to Unknown when it has no direct media
/// endpoint while its relay socket is verified as current (the relay media
/// fallback): that is a working transport, and it is reported as the relay.
/// Direct recency wins: while direct media is recent, the backend layer is
/// reported unchanged.
/// </summary>
public static class RelayMediaEvidence
{
    public static TransportLayer Reported(
        TransportLayer backendLayer,
        bool relayMediaEnabled,
        long lastBackendMediaTick,
        long lastRelayMediaTick,
        long nowMs,
        int liveWindowMs)
    {
        if (!relayMediaEnabled)
            return backendLayer;
        // A backend already on the relay is reported as the relay whatever the recency.
        if (backendLayer == TransportLayer.WebSocketRelay)
            return TransportLayer.WebSocketRelay;
        // With no recent relay media, the negotiated layer stands even if direct media is stale
        // too.
        if (!IsRecent(lastRelayMediaTick, nowMs, liveWindowMs))
            return backendLayer;
        return IsRecent(lastBackendMediaTick, nowMs, liveWindowMs)
            ? backendLayer
            : TransportLayer.WebSocketRelay;
    }

    /// <summary>
    /// A tick of 0 means none was seen. An age exactly equal to the window is not recent, and a
    /// tick later than nowMs counts as recent.
    /// </summary>
    public static bool IsRecent(long tick, long nowMs, int liveWindowMs)
        => tick != 0 && nowMs - tick < liveWindowMs;
}
