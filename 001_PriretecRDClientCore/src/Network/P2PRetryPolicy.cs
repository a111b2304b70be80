namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Resolve checks these in the order FullReconnect, AlreadyDirect, NegotiateDirect.
/// </summary>
public enum P2PRetryResolution
{
    /// <summary>Signaling is live; ask the host to re-negotiate the transport.</summary>
    NegotiateDirect,
    /// <summary>Already on a direct UDP path; nothing to retry.</summary>
    AlreadyDirect,
    /// <summary>No session/context to renegotiate on; surface a reconnect Action.</summary>
    FullReconnect,
}

/// <summary>
/// Pure resolution of the P2P-retry user intent, kept out of the connection engine
/// so it is unit-testable. The single source of truth for the "Retry P2P" slot.
/// </summary>
public static class P2PRetryPolicy
{
    /// <summary>JSON "type" of the viewer-attested retry request (docs/PROTOCOL.md).</summary>
    public const string MessageType = "p2pRetryRequest";

    public const string SignalingContextUnavailableLog =
        "P2P retry requested but signaling context is unavailable — surfacing reconnect action to UI";

    /// <summary>P2P proof, as distinct from "a session/control connection is up".</summary>
    public static bool DirectDataProven(TransportLayer layer, MediaSessionState mediaState) =>
        layer == TransportLayer.DirectUdp
        && mediaState == MediaSessionState.DirectMediaConfirmed;

    /// <summary>Viewer-side gate: whether a retry request should even be sent.</summary>
    public static bool ShouldAttempt(bool connected, TransportLayer layer) =>
        connected && layer != TransportLayer.DirectUdp;

    /// <summary>Viewer-side resolution of the "Retry P2P" user intent.</summary>
    public static P2PRetryResolution Resolve(
        bool connected,
        bool signalingContextAvailable,
        MediaSessionState mediaState,
        TransportLayer layer)
    {
        // Use media state, not connection usability: the transport backing the
        // control channel can be up while real media is starved, and the relay's
        // own control-alive keepalive makes a genuinely dead session report usable.
        if (mediaState == MediaSessionState.SessionDisconnected || !connected
            || !signalingContextAvailable)
            return P2PRetryResolution.FullReconnect;
        // Reaching here, connected is true, so a false ShouldAttempt means the layer is DirectUdp.
        // This is decided by layer alone; media state is not weighed beyond the disconnect check
        // above.
        if (!ShouldAttempt(connected, layer))
            return P2PRetryResolution.AlreadyDirect;
        // Connected, signaling available, and not yet on DirectUdp.
        return P2PRetryResolution.NegotiateDirect;
    }
}
