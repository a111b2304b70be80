using System.Collections.Concurrent;
using Priretec.RD.App.Services.Models;

namespace Priretec.RD.App.Services;

/// <summary>
/// The tabs of each window: which one is shown, and moving a tab to another window. A window
/// closed by its user ends the sessions its tabs held.
/// </summary>
public sealed partial class ViewerTabManager(ViewerSessionManager sessions)
{
    private readonly ConcurrentDictionary<string, TabState> _tabStates = new();
    private readonly ConcurrentDictionary<string, string> _activeTabs = new();

    /// <summary>The tab list of a window changed (window id).</summary>
    public event Action<string>? OnTabsChanged;
    /// <summary>(window id, session id shown, or null when the window has no tab left).</summary>
    public event Action<string, string?>? OnActiveTabChanged;

    public IEnumerable<TabState> GetTabs(string windowId)
    {
        if (!_windows.TryGetValue(windowId, out var ids)) return [];
        lock (ids) return ids.Select(Tab).ToArray();
    }

    /// <summary>The shown tab; a window not told otherwise shows its first.</summary>
    public TabState? GetActiveTab(string windowId)
    {
        var tabs = GetTabs(windowId).ToList();
        _activeTabs.TryGetValue(windowId, out var active);
        return tabs.FirstOrDefault(t => t.SessionId == active) ?? tabs.FirstOrDefault();
    }

    /// <summary>A session opened from the window's new-tab dialog: added and shown.</summary>
    public void AddTab(string windowId, string sessionId)
    {
        var ids = _windows.GetOrAdd(windowId, _ => []);
        lock (ids) if (!ids.Contains(sessionId)) ids.Add(sessionId);
        OnTabsChanged?.Invoke(windowId);
        SetActiveTab(windowId, sessionId);
    }

    public void SetActiveTab(string windowId, string sessionId)
    {
        _activeTabs[windowId] = sessionId;
        OnActiveTabChanged?.Invoke(windowId, sessionId);
    }

    /// <summary>Drops the tab of a session that ended; the next tab is shown in its place.</summary>
    public Task RemoveTabAsync(string windowId, string sessionId)
    {
        _tabStates.TryRemove(sessionId, out _);
        Detach(windowId, sessionId);
        return Task.CompletedTask;
    }

    /// <summary>The window closed: its sessions end with it.</summary>
    public async Task RemoveWindowAsync(string windowId)
    {
        if (!_windows.TryRemove(windowId, out var ids)) return;
        _activeTabs.TryRemove(windowId, out _);
        string[] held;
        lock (ids) held = ids.ToArray();
        foreach (var sessionId in held)
        {
            _tabStates.TryRemove(sessionId, out _);
            await sessions.RemoveSessionAsync(sessionId);
        }
    }

    /// <summary>A reconnect replaced the tab's session: the tab keeps its place and holds the new one.</summary>
    public void ReplaceSession(string windowId, string oldSessionId, string newSessionId)
    {
        if (!_windows.TryGetValue(windowId, out var ids)) return;
        lock (ids)
        {
            var index = ids.IndexOf(oldSessionId);
            if (index < 0) return;
            ids[index] = newSessionId;
        }
        _tabStates.TryRemove(oldSessionId, out _);
        if (_activeTabs.TryGetValue(windowId, out var active) && active == oldSessionId) _activeTabs[windowId] = newSessionId;
        OnTabsChanged?.Invoke(windowId);
    }

    /// <summary>A tab dragged out of its window: it waits, alone in a new window, for a viewer page to claim it.</summary>
    public void DetachTab(string windowId, string sessionId, int screenX, int screenY)
    {
        if (Detach(windowId, sessionId)) OpenViewerForSession(sessionId, Tab(sessionId).PeerId);
    }

    /// <summary>A tab dropped on another viewer window's tab bar.</summary>
    public void MoveTab(string fromWindowId, string toWindowId, string sessionId)
    {
        if (fromWindowId == toWindowId || !_windows.ContainsKey(toWindowId) || !Detach(fromWindowId, sessionId)) return;
        AddTab(toWindowId, sessionId);
    }

    private TabState Tab(string sessionId) =>
        _tabStates.GetOrAdd(sessionId, id => new TabState(id, sessions.GetSession(id)?.PeerId ?? ""));

    /// <summary>Takes the tab out of the window and shows a neighbour if it was the shown one.</summary>
    private bool Detach(string windowId, string sessionId)
    {
        if (!_windows.TryGetValue(windowId, out var ids)) return false;
        string? next;
        lock (ids)
        {
            var index = ids.IndexOf(sessionId);
            if (index < 0) return false;
            ids.RemoveAt(index);
            next = ids.Count == 0 ? null : ids[Math.Min(index, ids.Count - 1)];
        }
        OnTabsChanged?.Invoke(windowId);
        if (!_activeTabs.TryGetValue(windowId, out var active) || active == sessionId)
        {
            if (next is null) _activeTabs.TryRemove(windowId, out _);
            else _activeTabs[windowId] = next;
            OnActiveTabChanged?.Invoke(windowId, next);
        }
        return true;
    }
}
