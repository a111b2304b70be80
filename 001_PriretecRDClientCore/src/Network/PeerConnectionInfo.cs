/*
 * Mutable per-peer status: a fixed id, state text starting as "new", channel and video flags, and
 * frame size.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed class PeerConnectionInfo
{
    public required string PeerId { get; init; }
    public string ConnectionState { get; set; } = "new";
    public bool IsDataChannelOpen { get; set; }
    public bool IsReceivingVideo { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
}
