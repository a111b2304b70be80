using System.Collections.Concurrent;

namespace Priretec.RD.App.Services;

/// <summary>
/// The viewer windows and the session tabs in each. A window asked for (a session opened from
/// Home) waits, with its first tab, until a viewer window claims it.
/// </summary>
public sealed partial class ViewerTabManager
{
    private readonly ConcurrentDictionary<string, List<string>> _windows = new();
    private readonly ConcurrentQueue<string> _pendingWindows = new();

    /// <summary>A new viewer window for a session that just opened, with the session as its one tab.</summary>
    public void OpenViewerForSession(string sessionId, string peerId)
    {
        var windowId = Guid.NewGuid().ToString("N");
        _windows[windowId] = [sessionId];
        _pendingWindows.Enqueue(windowId);
    }

    /// <summary>A viewer page adopts the oldest window waiting for one, else starts an empty window.</summary>
    public string ClaimOrCreateWindow()
    {
        if (_pendingWindows.TryDequeue(out var windowId)) return windowId;
        windowId = Guid.NewGuid().ToString("N");
        _windows[windowId] = [];
        return windowId;
    }
}
