using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services.Models;

/// <summary>One session tab of a viewer window, with the toggles it keeps while another tab is shown.</summary>
public sealed class TabState(string sessionId, string peerId)
{
    public string SessionId { get; } = sessionId;
    /// <summary>The host's ID, the tab's title.</summary>
    public string PeerId { get; } = peerId;
    public bool StatsVisible { get; set; }
    public bool InputLocked { get; set; }
    /// <summary>The media phase last seen for this tab; null falls back to the live session's.</summary>
    public MediaSessionState? MediaState { get; set; }
}
