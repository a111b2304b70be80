using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.App.Components.FileTransfer;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Components.Pages;

/// <summary>The viewer window's state and the handlers its markup, its scripts and its session call.</summary>
public partial class RemoteViewer
{
    private volatile bool _disposed;
    private string? _windowId;
    private string? _activeSessionId;
    private ViewerSession? _activeSession;
    /// <summary>Which toolbar menu is open ("quality", "monitor", "files", "system"), if any.</summary>
    private string? _activeMenu;
    private bool _canvasInitialized;
    private bool _inputInitialized;
    private InputMessageRouter? _inputRouter;
    private DotNetObjectReference<RemoteViewer>? _tabDragRef;
    private bool _tabDragInitialized;
    private DotNetObjectReference<RemoteViewer>? _loggerDotNetRef;
    private bool _statsVisible;
    private string? _statsText;
    private string? _liveRateText;
    private string? _liveFrameSizeText;
    private string? _diagFull;
    private bool _inputLocked;
    private bool _hasReceivedFrame;
    private bool _showReconnectOverlay;
    private bool _showSharingPaused;
    private bool _secureDesktopActive;
    private bool _transportDegraded;
    private bool _peerClosedSession;
    private int _returningHome;
    private int _hookSetupInProgress;
    private bool? _hostElevated;
    private bool? _hostSystemLevel;
    private IReadOnlyList<MonitorInfo>? _hostMonitors;
    private uint _activeMonitorId;
    private long _hostEffectiveBitrate;
    private int _hostFps;
    private Timer? _reconnectTimer;
    private int _reconnectAttempts;
    private int _reconnectCountdown;
    private string? _toastMessage;
    /// <summary>Counts the toasts shown, so a toast's timer knows whether a later one replaced it.</summary>
    private int _toastSerial;
    private CancellationTokenSource? _filePollCts;
    private PeriodicTimer? _filePollTimer;
    private bool _showFileTransferDialog;
    private FileTransferDialog.DialogMode _fileDialogMode = FileTransferDialog.DialogMode.ActiveTransfers;
    private FileTransferState? _pendingFileTransfer;
    private Guid? _lastIncomingShown;
    private string? _lastLinkStatus;
    private bool _filePathRetryRunning;
    private bool _tcpFileSendRunning;
    private bool _showConnectionDialog;
    /// <summary>The canvas exists only after the first render; binding waits for it.</summary>
    private readonly TaskCompletionSource _rendered = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender) _rendered.TrySetResult();
    }

    /// <summary>Runs on the renderer's dispatcher unless the page is gone; session events arrive on other threads.</summary>
    private void SafeInvoke(Action action)
    {
        if (_disposed) return;
        try
        {
            _ = InvokeAsync(() =>
            {
                if (!_disposed) action();
            });
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>A script call whose failure (page closing, script missing) costs nothing but a debug line.</summary>
    private async Task TryInvokeJsAsync(string identifier, params object?[] args)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync(identifier, args);
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or TaskCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            Logger.LogDebug(ex, "Script call {Identifier} failed", identifier);
        }
    }

    /// <summary>The size of the viewer's screen area around the canvas; (0, 0) when it cannot be read.</summary>
    private async Task<(int Width, int Height)> ReadCanvasSizeAsync()
    {
        try
        {
            var size = await JSRuntime.InvokeAsync<JsonElement>("Priretec.RDVideo.getCanvasSize", "viewerCanvas");
            return (size.GetProperty("width").GetInt32(), size.GetProperty("height").GetInt32());
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or TaskCanceledException or InvalidOperationException or KeyNotFoundException)
        {
            return (0, 0);
        }
    }

    /// <summary>Keys keep reaching the input script after a click on the toolbar or a toast.</summary>
    private Task RefocusCanvasAsync() => TryInvokeJsAsync("Priretec.RDInput.focus");

    /// <summary>
    /// Draws the session's frames on this window's canvas and asks the host for a whole picture.
    /// A session still waiting for the host's offer has no picture yet and binds when its tab is
    /// shown again. Never throws: it runs unawaited.
    /// </summary>
    private async Task BindAndEnableDirectRenderAsync(string sessionId)
    {
        try
        {
            await _rendered.Task;
            var session = SessionManager.GetSession(sessionId);
            if (_disposed || session is null
                || session.State is ViewerSessionState.Disconnected or ViewerSessionState.ClientDisconnected
                    or ViewerSessionState.Connecting or ViewerSessionState.WaitingForOffer)
                return;
            await CanvasRenderer.BindAsync("viewerCanvas", sessionId);
            session.AttachRenderer(CanvasRenderer);
            // A session adopted with its picture already running raises no first-frame event again.
            if (session.FramesReceived > 0) HandleVideoStarted();
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Binding session {Session} to the canvas failed", sessionId);
        }
    }

    /// <summary>Ends the session of a tab and drops the tab; the window's input moves on with the next tab.</summary>
    private async Task CloseTab(string sessionId)
    {
        if (sessionId == _activeSessionId) _inputRouter?.SetActiveSession(null);
        await TryInvokeJsAsync("Priretec.RDVideo.dispose", sessionId);
        await SessionManager.RemoveSessionAsync(sessionId);
        if (_windowId is not null) await TabManager.RemoveTabAsync(_windowId, sessionId);
    }

    private void ActivateTab(string sessionId)
    {
        if (_windowId is not null && sessionId != _activeSessionId) TabManager.SetActiveTab(_windowId, sessionId);
    }

    private void ToggleMenu(string menu) => _activeMenu = _activeMenu == menu ? null : menu;

    private void ToggleStats()
    {
        _statsVisible = !_statsVisible;
        if (!_statsVisible) _statsText = null;
        if (ActiveTab is { } tab) tab.StatsVisible = _statsVisible;
    }

    /// <summary>The toolbar's lock: the script grabs (or frees) pointer and keyboard, the host is told.</summary>
    private async Task ToggleInputLock()
    {
        var locked = !_inputLocked;
        await TryInvokeJsAsync(locked ? "Priretec.RDInput.lock" : "Priretec.RDInput.unlock");
        if (ActiveTab is { } tab) tab.InputLocked = locked;
        HandleLockChangedFromRouter(locked);
    }

    private void SendCtrlAltDel()
    {
        _activeMenu = null;
        if (_activeSession is not { } session)
        {
            ShowToast("برای ارسال Ctrl+Alt+Del باید به یک نشست متصل باشید");
            return;
        }
        _ = session.SendCtrlAltDelAsync();
        ShowToast("Ctrl+Alt+Del ارسال شد");
    }

    /// <summary>Hands this machine's clipboard text to the host of the given session.</summary>
    private async Task PushClipboardToHostAsync(string? sessionId)
    {
        var session = sessionId is null ? null : SessionManager.GetSession(sessionId);
        if (session is null) return;
        string text;
        try
        {
            text = await JSRuntime.InvokeAsync<string>("navigator.clipboard.readText");
        }
        catch (JSException ex)
        {
            Logger.LogDebug(ex, "Clipboard read refused by the page");
            ShowToast("دسترسی به کلیپ‌بورد داده نشد");
            return;
        }
        if (string.IsNullOrEmpty(text)) return;
        await session.PushClipboardTextAsync(text);
    }

    /// <summary>The paste button: the clipboard goes to the host, then Ctrl+V pastes it there.</summary>
    private async Task OnClipboardPaste()
    {
        await PushClipboardToHostAsync(_activeSessionId);
        var ctrl = new KeyModifiers(Ctrl: true);
        SendInputToActiveSession(new InputEvent.KeyDown("v", ctrl));
        SendControlKeyUp("v", ctrl);
    }

    /// <summary>Long names are cut to fit a toast.</summary>
    private static string ShortFileName(string name)
    {
        var file = Path.GetFileName(name);
        return file.Length <= 30 ? file : file[..30] + "…";
    }

    [JSInvokable]
    public void OnJSLog(string level, string message) => FileLogger.LogJS(level, message);

    private void OpenNewTab()
    {
        _activeMenu = null;
        _showConnectionDialog = true;
    }

    private void CloseConnectionDialog() => _showConnectionDialog = false;

    /// <summary>The dialog already added the tab; it only closes here.</summary>
    private void OnNewTabConnected(string sessionId) => _showConnectionDialog = false;

    private void HandleStatsUpdate(string json)
    {
        var text = _statsVisible ? FormatStats(json) : null;
        string? rate = null, size = null, severity = "", diag = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("bitrateMbps", out var mbps) && mbps.TryGetDouble(out var bitrate))
                rate = root.TryGetProperty("fps", out var fps) || root.TryGetProperty("videoFps", out fps)
                    ? $"{bitrate:F1} Mbps · {fps.GetDouble():F0} fps"
                    : $"{bitrate:F1} Mbps";
            if (root.TryGetProperty("resolution", out var resolution)) size = resolution.GetString();
            if (root.TryGetProperty("diagnostics", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                var lines = new List<string>();
                foreach (var d in list.EnumerateArray())
                {
                    var sev = d.TryGetProperty("severity", out var s) ? s.GetString() ?? "ok" : "ok";
                    if (Rank(sev) > Rank(severity)) severity = sev;
                    lines.Add($"[{sev.ToUpperInvariant()}] " + (d.TryGetProperty("message", out var m) ? m.GetString() : ""));
                }
                diag = lines.Count > 0 ? string.Join("\n", lines) : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
        }
        SafeInvoke(() =>
        {
            _statsText = text;
            _liveRateText = rate;
            _liveFrameSizeText = size ?? _liveFrameSizeText;
            _diagSeverity = severity;
            _diagFull = diag;
            StateHasChanged();
        });

        static int Rank(string? s) => s switch { "error" or "critical" => 3, "warning" => 2, "info" => 1, _ => 0 };
    }

    /// <summary>Text the host copied lands on this machine's clipboard.</summary>
    private void HandleClipboardReceived(string text) =>
        SafeInvoke(() => _ = TryInvokeJsAsync("navigator.clipboard.writeText", text));

    private void HandleSecureDesktopStateChanged(bool active) => SafeInvoke(() =>
    {
        _secureDesktopActive = active;
        StateHasChanged();
    });

    private void HandleMonitorLayoutReceived(IReadOnlyList<MonitorInfo> monitors) => SafeInvoke(() =>
    {
        _hostMonitors = monitors;
        _activeMonitorId = _activeSession?.ActiveMonitorId ?? 0;
        StateHasChanged();
    });

    private void HandleCaptureInfoReceived(string info) => SafeInvoke(() =>
    {
        try
        {
            using var doc = JsonDocument.Parse(info);
            if (doc.RootElement.TryGetProperty("width", out var w) && doc.RootElement.TryGetProperty("height", out var h))
                _liveFrameSizeText = $"{w.GetInt32()}×{h.GetInt32()}";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
        }
        StateHasChanged();
    });

    private void HandlePeerSharingChanged(bool sharing) => SafeInvoke(() =>
    {
        _showSharingPaused = !sharing && _hasReceivedFrame;
        StateHasChanged();
    });

    private void HandleTransportRestored()
    {
        _transportDegraded = _activeSession is { } s && (s.IsRelayTransportActive || s.CanRetryDirectConnection);
        SafeInvoke(() =>
        {
            ShowToast("مسیر مستقیم برقرار شد");
            StateHasChanged();
        });
    }

    private void HandleClipboardFilePushFailed(string message) => SafeInvoke(() => ShowToast(message));

    private void HandleFullReconnectNeeded(string sessionId, string reason)
    {
        if (sessionId == _activeSessionId && !_peerClosedSession) SafeInvoke(() => ShowReconnectOverlay(reason));
    }

    /// <summary>The shown tab's end returns through ReturnToMainWindow; a tab not shown goes with its session.</summary>
    private void HandleSessionEnded(string sessionId)
    {
        if (sessionId != _activeSessionId && _windowId is not null) _ = TabManager.RemoveTabAsync(_windowId, sessionId);
    }
}
