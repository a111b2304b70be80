using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services;

/// <summary>
/// Hands the Collaboration page's room to the fullscreen view: who shares, who I am, and the page's
/// own drawing delegate. The view draws through the page's scripts, so it is shown over the same
/// page (FullscreenViewerHost) while it is open, one per window.
/// </summary>
public sealed class CollaborationViewerService
{
    public IEnumerable<ParticipantInfo> SharingParticipants { get; set; } = [];

    public string? MyClientId { get; set; }

    /// <summary>(peer id, canvas id); false when there is no frame to draw.</summary>
    public Func<string, string, Task<bool>>? RenderPeerToCanvas { get; set; }

    /// <summary>The sharer the view opens on.</summary>
    public string? InitialPeerId { get; private set; }

    public bool IsOpen { get; private set; }

    public event Action<string>? OnActiveTabChanged;

    /// <summary>The view opened or closed.</summary>
    public event Action? OnVisibilityChanged;

    public void OpenViewer(string peerId)
    {
        InitialPeerId = peerId;
        IsOpen = true;
        OnVisibilityChanged?.Invoke();
    }

    public void SwitchTab(string peerId) => OnActiveTabChanged?.Invoke(peerId);

    public void CloseViewer()
    {
        IsOpen = false;
        OnVisibilityChanged?.Invoke();
    }
}
