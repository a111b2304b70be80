namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Requests a keyframe whenever the transport layer changes, never at start
/// (switching to None).
/// </summary>
public static class PathSwitchIdrPolicy
{
    /// <summary>
    /// Reconnecting on the same layer requests no keyframe, and neither does a switch to None.
    /// </summary>
    public static bool ShouldRequest(TransportLayer from, TransportLayer to)
        => to != TransportLayer.None && from != to;

    public static string Reason(TransportLayer from, TransportLayer to)
        => $"path-switch:{LayerKey(from)}->{LayerKey(to)}";

    /// <summary>
    /// Unlisted layers, including None, are shown as "none". E.g. "path-switch:direct-&gt;relay".
    /// </summary>
    private static string LayerKey(TransportLayer layer) => layer switch
    {
        TransportLayer.DirectUdp => "direct",
        TransportLayer.TurnRelay => "turn",
        TransportLayer.WebSocketRelay => "relay",
        TransportLayer.TcpPunch => "tcp-punch",
        _ => "none",
    };
}
