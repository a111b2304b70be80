namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Which paths are currently usable: direct UDP, a TURN relay, and whether the WebSocket relay is live.
/// </summary>
public sealed record PathAvailability(bool DirectUdpUsable, bool TurnRelayUsable, bool WebSocketRelayLive)
{
  /// <summary>Only the WebSocket relay is live.</summary>
  public static readonly PathAvailability RelayOnly = new(false, false, WebSocketRelayLive: true);
}
