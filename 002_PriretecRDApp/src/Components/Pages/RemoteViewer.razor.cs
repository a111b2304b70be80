using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using System.Text.Json;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Clipboard;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Priretec.RD.App.Components.Pages;

public partial class RemoteViewer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Text shown in the link-mode badge for the active session's transport.
    /// </summary>
    private string LinkModeText => _activeSession?.ActiveTransportLayer switch
    {
        TransportLayer.Direct => "P2P",
        TransportLayer.TcpDirect => "P2P",
        TransportLayer.Relay => "رله TURN",
        TransportLayer.ServerRelay => "رله سرور",
        null => "",
        _ => "در انتظار مسیر",
    };

    /// <summary>
    /// A null transport (no active session) falls to the pending class, unlike LinkModeText, which
    /// shows no text for null.
    /// </summary>
    private string LinkModeClass => _activeSession?.ActiveTransportLayer switch
    {
        // TransportLayer.TcpDirect is also "direct" from a UX perspective.
        TransportLayer.Direct or TransportLayer.TcpDirect => "mode-p2p",
        TransportLayer.Relay or TransportLayer.ServerRelay => "mode-relay",
        _ => "mode-pending",
    };

    private string LinkModeTitle => _activeSession?.ActiveTransportLayer switch
    {
        TransportLayer.Direct =>
            "اتصال مستقیم بین دو دستگاه (P2P) — تصویر از هیچ سروری عبور نمی‌کند.",
        TransportLayer.TcpDirect =>
            "اتصال مستقیم TCP بین دو دستگاه (P2P) — از رله عبور نمی‌کند.",
        TransportLayer.Relay =>
            "تصویر از رلهٔ TURN عبور می‌کند (NAT سخت). تأخیر بیشتر از اتصال مستقیم است.",
        // When no TURN relay is configured for the session, the server relay
        // is the only media path left; spell out why so the viewer doesn't
        // think a misconfiguration triggered it.
        TransportLayer.ServerRelay when _activeSession?.IsTurnConfigured == false =>
            "تصویر از رلهٔ سرور عبور می‌کند و برای این نشست هیچ رلهٔ TURN تنظیم نشده است —"
            + " بنابراین تنها مسیر جایگزین همین رله است. برای عبور از NAT سخت، TURN را در"
            + " تنظیمات شبکه وارد کنید.",
        TransportLayer.ServerRelay =>
            "تصویر از رلهٔ سرور عبور می‌کند — کندترین و گران‌ترین مسیر.",
        _ => "مسیر رسانه هنوز انتخاب نشده است.",
    };

    /// <summary>
    /// The single place where the viewer's quality scale actually changes:
    /// marks the preset active (this is what colours the topbar button),
    /// pushes the new scale to the host, and explains the result to the user.
    /// </summary>
    private async Task ApplyQualityAsync(QualityPreset preset)
    {
        // Local state changes before the send. A failed or skipped send still leaves this preset
        // marked active and the menu closed.
        _qualityScale = preset.Scale;
        _qualityId = preset.Id;
        // A bitrate preset cancels any explicit image-size override.
        _imageSizeId = null;
        _activeMenu = null;

        var session = _activeSession;
        if (session is not null)
        {
            try
            {
                // Capture the real displayed size before sending.
                var (canvasW, canvasH) = await ReadCanvasSizeAsync();
                // Only the "auto" id switches the host to auto quality, sending just the bitrate
                // cap and canvas size. Every other preset also sends its scale and label.
                if (preset.Id == "auto")
                    await session.SetAutoQualityAsync(preset.MaxBitrate, canvasW, canvasH);
                else
                    await session.SetQualityAsync(
                        preset.Scale,
                        preset.Label,
                        preset.MaxBitrate,
                        canvasW,
                        canvasH);
            }
            catch (Exception ex)
            {
                // Same race as SetEncodeSizeAsync: the send can lose its
                // connection between the alive-check and the write.
                Logger.LogWarning(ex, "Applying quality preset {Label} failed (session state changed?)", preset.Label);
                ShowToast("اعمال کیفیت ناموفق بود — اتصال در حال تغییر است");
            }
        }

        // Only touch state after the send if this circuit is still alive.
        if (_disposed) return;
        // Set even when there was no session or the send failed, so the label follows the user's
        // choice rather than the host's answer.
        _qualityStatusText = preset.Id == "auto" ? "Auto" : preset.Label;
        // This re-derives _imageSizeId from the session. The reset above therefore sticks only
        // when the session reports no encode override.
        if (session is not null) SyncQualityControlsFromSession(session);

        Logger.LogInformation(
            "Viewer quality preset: {Label} (scale {Scale:P0}, cap {Mbps} Mbps, auto={Auto})",
            preset.Label,
            preset.Scale,
            preset.MaxBitrate / 1_000_000,
            preset.Id == "auto");
        ShowToast("کیفیت: " + preset.Label);
        StateHasChanged();
    }

    /// <summary>
    /// Repopulates the quality panel boxes from the session's recorded
    /// request and the host's last reported values.
    /// </summary>
    private void SyncQualityControlsFromSession(ViewerSession session)
    {
        // Converts bits/s to whole Mbps and clamps to the box's 1..20 range. Math.Round rounds
        // halves to even, so 2_600_000 gives 3 and 2_500_000 gives 2. A cap of 0 still shows 1,
        // and 45_000_000 shows 20.
        _customBitrateMbps = (int)Math.Clamp(
            Math.Round(session.MaxBitrate / 1_000_000.0), 1, 20);
        // Prefers the viewer's own request, then the host's target. If neither is above zero, the
        // box keeps whatever it already held.
        _customFps = session.RequestedFps > 0
            ? session.RequestedFps
            : (session.HostTargetFps > 0 ? session.HostTargetFps : _customFps);
        _hostEffectiveBitrate = session.HostEffectiveBitrate;
        _hostFps = session.HostTargetFps;
        // An explicit encode size maps to the preset with exactly that width and height, or to
        // null if none matches. Without one, "native" is chosen only when the scale is within
        // 0.001 of 1.0, so 0.9995 counts as native and 0.75 selects nothing.
        _imageSizeId = session.RequestedEncodeWidth > 0
            ? ImageSizePresets.FirstOrDefault(s =>
                s.Width == session.RequestedEncodeWidth
                && s.Height == session.RequestedEncodeHeight)?.Id
            : Math.Abs(session.ResolutionScale - 1.0) < 0.001 ? "native" : null;
    }

    /// <summary>
    /// Pushes the Custom-quality boxes as one combined bitrate+fps request.
    /// </summary>
    private async Task ApplyCustomQualityAsync()
    {
        var session = _activeSession;
        if (session is null)
        {
            ShowToast("برای تغییر کیفیت باید به یک نشست متصل باشید");
            return;
        }

        try
        {
            await session.SetUserVideoQualityAsync(
                _customBitrateMbps * 1_000_000L,
                _customFps);
            // Unlike ApplyQualityAsync, the status text and preset id change only after the send
            // succeeds. A failed send leaves the previous preset shown.
            _qualityStatusText = $"{_customBitrateMbps} Mbps · {_customFps} fps";
            _qualityId = "custom";
            Logger.LogInformation(
                "Viewer custom quality: cap {Mbps} Mbps, {Fps} fps",
                _customBitrateMbps,
                _customFps);
            ShowToast($"کیفیت: {_customBitrateMbps} Mbps · {_customFps} fps");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Applying custom quality failed (session state changed?)");
            ShowToast("اعمال کیفیت ناموفق بود — اتصال در حال تغییر است");
        }

        if (_disposed) return;
        StateHasChanged();
    }

    /// <summary>
    /// Sends an image-size override to the host. Same race-degrade pattern
    /// as ApplyQualityAsync — SetEncodeSizeAsync's transport send can lose
    /// its connection between the alive-check and the write.
    /// </summary>
    private async Task ApplyImageSizeAsync(ImageSizePreset preset)
    {
        // Recorded before the session check, so the chosen size stays highlighted even when
        // nothing can be sent.
        _imageSizeId = preset.Id;

        var session = _activeSession;
        if (session is null)
        {
            ShowToast("برای تغییر اندازه تصویر باید به یک نشست متصل باشید");
            return;
        }

        try
        {
            await session.SetEncodeSizeAsync(preset.Width, preset.Height);
            Logger.LogInformation(
                "Viewer image size: {Label} ({W}x{H})",
                preset.Label,
                preset.Width,
                preset.Height);
            ShowToast("اندازه تصویر: " + preset.Label);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Applying image size {Label} failed (session state changed?)", preset.Label);
            ShowToast("اعمال اندازه تصویر ناموفق بود — اتصال در حال تغییر است");
        }

        // Skip the repaint if the circuit was torn down during the send.
        if (_disposed) return;
        StateHasChanged();
    }

    private void HandleAutoQualityChanged(string text)
    {
        // Raised off the UI thread — data and repaint both go through SafeInvoke.
        SafeInvoke(
            () =>
            {
                _qualityStatusText = text;
                StateHasChanged();
            });
    }

    protected override void OnInitialized()
    {
        // Claim a detached window awaiting adoption or create a fresh one
        _windowId = TabManager.ClaimOrCreateWindow();

        TabManager.OnTabsChanged += HandleTabsChanged;
        TabManager.OnActiveTabChanged += HandleActiveTabChanged;
        SessionManager.OnFullReconnectNeeded += HandleFullReconnectNeeded;
        SessionManager.OnSessionEnded += HandleSessionEnded;

        // Load initial tabs
        RefreshTabs();
        // If this window adopted a detached session, fire the active tab
        // event now so the canvas, input router, and stats overlay rewire
        // to the adopted session.
        var firstActive = TabManager.GetActiveTab(_windowId);
        // Skipped when a handler already bound a session, so an adopted tab is not rewired twice.
        if (firstActive is not null && _activeSessionId is null)
        {
            HandleActiveTabChanged(_windowId, firstActive.SessionId);
        }

        // The file-link poll runs fire-and-forget at a 500 ms period until its token is cancelled.
        _filePollCts = new System.Threading.CancellationTokenSource();
        _filePollTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        _ = StartViewerFilePollAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Small delay to ensure DOM is fully ready
            await Task.Delay(100);

            try
            {
                // Set before the JS call. The reattach branch below therefore also needs
                // _inputInitialized, which is true only if RDInput reported success.
                _canvasInitialized = true;
                _inputInitialized = await JSRuntime.InvokeAsync<bool>(
                    "Priretec.RDInput.initialize",
                    "viewerCanvas");

                // Cache the InputMessageRouter and subscribe to its
                // system-action events.
                _inputRouter = Priretec.RD.App.MauiProgram.ServiceProvider?.GetService<Priretec.RD.App.Services.InputMessageRouter>();
                if (_inputRouter is not null)
                {
                    _inputRouter.OnCtrlAltDelRequested += HandleCtrlAltDelFromRouter;
                    _inputRouter.OnClipboardPasteRequested += HandleClipboardPasteFromRouter;
                    _inputRouter.OnLockChanged += HandleLockChangedFromRouter;
                    // A session may have been activated in OnInitialized before the router
                    // existed. It is handed over now.
                    if (_activeSession is not null) _inputRouter.SetActiveSession(_activeSession);
                }

                // Initialize tab drag detection
                _tabDragRef = DotNetObjectReference.Create(this);
                _tabDragInitialized = await JSRuntime.InvokeAsync<bool>(
                    "Priretec.RDTabDrag.initialize",
                    _tabDragRef);
                // Apply the window ID to the JS tab bar (which already rendered before
                // _windowId was assigned in OnInitialized)
                if (_windowId is not null)
                {
                    await JSRuntime.InvokeVoidAsync(
                        "Priretec.RDTabDrag.setTabBarWindowId",
                        _windowId);
                }

                // Initialize logger bridge for JS → .NET ILogger
                _loggerDotNetRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("Priretec.RDLogger.initialize", _loggerDotNetRef);

                // Subscribe to system key interception events
                SystemKeyInterceptor.SystemKeyIntercepted += OnSystemKeyIntercepted;
                SystemKeyInterceptor.KeyEventCaptured += OnKeyEventCaptured;
                SystemKeyInterceptor.LayoutChanged += OnKeyboardLayoutChanged;

                // Wire the hover info bar. Best-effort — without it the bar
                // simply stays fully visible.
                try
                {
                    await JSRuntime.InvokeVoidAsync(
                        "Priretec.RDNetBar.attach", "netInfoDock", "viewerCanvas");
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "Connection-info bar reveal not attached");
                }
            }
            catch (Exception ex)
            {
                // A failure here skips every later step, including the tab bar window id and the
                // key interceptor subscriptions.
                Console.WriteLine($"Failed to initialize viewer canvas: {ex.Message}");
            }
        }
        else if (_canvasInitialized && _inputInitialized)
        {
            // Re-attach input listeners if the canvas element was recreated.
            try
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.reattachIfNeeded");
            }
            catch
            {
                // Non-fatal — the user can still use the remote via other paths
            }
        }
    }

    [JSInvokable]
    public void OnTabDragStart(string sessionId)
    {
        Console.WriteLine($"Tab drag started: {sessionId}");
        // Just observe - don't move anything
    }

    [JSInvokable]
    public async Task OnTabDetached(string sessionId, int screenX, int screenY)
    {
        // Drag events that arrive before a window id exists are ignored.
        if (_windowId is null) return;
        Console.WriteLine($"Tab detached: {sessionId} at ({screenX}, {screenY})");
        TabManager.DetachTab(_windowId, sessionId, screenX, screenY);
        await Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnTabDroppedOnWindow(string sessionId, string targetWindowId)
    {
        if (_windowId is null) return;
        Console.WriteLine($"Tab dropped: {sessionId} from {_windowId} to {targetWindowId}");
        TabManager.MoveTab(_windowId, targetWindowId, sessionId);
        await Task.CompletedTask;
    }

    private void RefreshTabs()
    {
        // Without a window id the previous tab list is kept.
        if (_windowId is null) return;
        _tabs = TabManager.GetTabs(_windowId).ToList();
    }

    private void HandleTabsChanged(string windowId)
    {
        // Tab events from other windows are ignored.
        if (windowId != _windowId) return;
        SafeInvoke(() =>
        {
            RefreshTabs();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Null when the active session has no tab in this window.
    /// </summary>
    private TabState? ActiveTab => _tabs.FirstOrDefault(t => t.SessionId == _activeSessionId);

    private void HandleActiveTabChanged(string windowId, string? sessionId)
    {
        if (windowId != _windowId) return;

        // Sync toggle state to current tab before switching
        var currentTab = _tabs.FirstOrDefault(t => t.SessionId == _activeSessionId);
        if (currentTab is not null)
        {
            currentTab.StatsVisible = _statsVisible;
            currentTab.InputLocked = _inputLocked;
        }

        // Unsubscribe from previous session
        if (_activeSession is not null)
        {
            var prevSessionId = _activeSession.SessionId;
            _activeSession.OnVideoStarted -= HandleVideoStarted;
            _activeSession.OnDisconnected -= HandleSessionDisconnected;
            _activeSession.OnStatsUpdated -= HandleStatsUpdate;
            _activeSession.OnControlMessage -= HandleControlMessage;
            _activeSession.OnClipboardReceived -= HandleClipboardReceived;
            _activeSession.OnSecureDesktopStateChanged -= HandleSecureDesktopStateChanged;
            _activeSession.OnMonitorLayoutReceived -= HandleMonitorLayoutReceived;
            _activeSession.OnCaptureInfoReceived -= HandleCaptureInfoReceived;
            _activeSession.OnPeerSharingChanged -= HandlePeerSharingChanged;
            _activeSession.OnAutoQualityChanged -= HandleAutoQualityChanged;
            _activeSession.OnTransportDegraded -= HandleTransportDegraded;
            _activeSession.OnTransportRestored -= HandleTransportRestored;
            _activeSession.OnMediaStateChanged -= HandleMediaStateChanged;
            _activeSession.OnPeerLeft -= HandlePeerLeft;
            _activeSession.OnInputFault -= HandleInputFault;
            _activeSession.OnClipboardFilePushFailed -= HandleClipboardFilePushFailed;
            _activeSession.OnClipboardFilesReceived -= HandleClipboardFilesReceived;

            // Stop relaying the old session's overlay metrics before rebinding.
            _ = _activeSession.DisableStatsRelayAsync();

            // Release the outgoing session's video state on the JS side.
            _ = TryInvokeJsAsync("Priretec.RDVideo.dispose", prevSessionId);
        }

        _activeSessionId = sessionId;
        // Cleared before the sharing-paused check below, so a new tab never starts with that
        // banner from a previous session.
        _hasReceivedFrame = false;

        // Reset the per-tab overlays and recovery state for the new tab.
        _showReconnectOverlay = false;
        _showSharingPaused = false;
        _secureDesktopActive = false;
        _transportDegraded = false;
        _peerClosedSession = false;
        // The claim on returning home belonged to the previous session: this one's end must be heard.
        _returningHome = 0;

        // A pending reconnect countdown belongs to the previous tab and must not tick against the
        // new one.
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;

        // Point RDInput at the newly-active session's state before the
        // lock/unlock call below runs.
        if (!string.IsNullOrEmpty(sessionId))
        {
            _ = TryInvokeJsAsync("Priretec.RDInput.setActiveSession", sessionId);
        }

        // Subscribe to newly active session
        if (sessionId is not null)
        {
            // GetSession can return null. The router is then pointed at null rather than at the
            // previous session.
            _activeSession = SessionManager.GetSession(sessionId);
            _inputRouter?.SetActiveSession(_activeSession);

            // Always check — session may already be alive from a previous visit
            if (_activeSession is not null)
            {
                _activeSession.OnVideoStarted += HandleVideoStarted;
                _activeSession.OnDisconnected += HandleSessionDisconnected;
                _activeSession.OnStatsUpdated += HandleStatsUpdate;
                _activeSession.OnControlMessage += HandleControlMessage;
                _activeSession.OnClipboardReceived += HandleClipboardReceived;
                _activeSession.OnSecureDesktopStateChanged += HandleSecureDesktopStateChanged;
                _activeSession.OnMonitorLayoutReceived += HandleMonitorLayoutReceived;
                _activeSession.OnCaptureInfoReceived += HandleCaptureInfoReceived;
                _activeSession.OnPeerSharingChanged += HandlePeerSharingChanged;
                _activeSession.OnAutoQualityChanged += HandleAutoQualityChanged;
                _activeSession.OnTransportDegraded += HandleTransportDegraded;
                _activeSession.OnTransportRestored += HandleTransportRestored;
                _activeSession.OnMediaStateChanged += HandleMediaStateChanged;
                _activeSession.OnPeerLeft += HandlePeerLeft;
                _activeSession.OnInputFault += HandleInputFault;
                _activeSession.OnClipboardFilePushFailed += HandleClipboardFilePushFailed;
                _activeSession.OnClipboardFilesReceived += HandleClipboardFilesReceived;

                // A session already on a relay, or one that can still retry
                // its direct connection, starts out degraded.
                _transportDegraded = _activeSession.IsRelayTransportActive
                    || _activeSession.CanRetryDirectConnection;

                _showSharingPaused = !_activeSession.IsPeerSharing && _hasReceivedFrame;

                // Sync per-session UI state from the session
                _hostMonitors = _activeSession.HostMonitors;
                _activeMonitorId = _activeSession.ActiveMonitorId;

                // Sync quality panel state from the session.
                SyncQualityControlsFromSession(_activeSession);

                // For pre-existing alive sessions: decoder and renderer already exist,
                // re-bind to the canvas. No-op if still in preview/offer pipeline.
                _ = BindAndEnableDirectRenderAsync(sessionId);

                if (_activeSession.State == ViewerSessionState.Disconnected)
                {
                    // The session ended before the subscriptions above, so no
                    // disconnect event will fire for it anymore; route it
                    // through the same teardown the event path uses.
                    ReturnToMainWindow("Session disconnected");
                }
                else if (_activeSession.State == ViewerSessionState.ClientDisconnected)
                {
                    // Its link was lost while another tab was shown: the reconnect it was not offered then.
                    ShowReconnectOverlay("link lost while the tab was hidden");
                }
            }
        }
        else
        {
            _activeSession = null;
            _inputRouter?.SetActiveSession(null);
        }

        // Load persisted per-tab UI state
        // Update UI toggles to match the newly active tab
        var newTab = _tabs.FirstOrDefault(t => t.SessionId == sessionId);
        // A session with no tab entry starts with stats hidden and input unlocked.
        _statsVisible = newTab?.StatsVisible ?? false;
        _inputLocked = newTab?.InputLocked ?? false;
        // IsHostElevated is non-null only once the host has confirmed its
        // integrity level this session.
        _hostElevated = _activeSession?.IsHostElevated;
        // Stats text survives the switch only while the overlay stays visible. The live rate and
        // frame size are always cleared.
        if (!_statsVisible) _statsText = null;
        _liveRateText = null;
        _liveFrameSizeText = null;
        _diagSeverity = "";
        _diagFull = null;

        // Enable stats relay for new session
        if (_activeSession is not null)
        {
            _ = _activeSession.EnableStatsRelayAsync();
        }

        // Apply the new tab's input lock state.
        if (_inputLocked)
        {
            _ = TryInvokeJsAsync("Priretec.RDInput.lock");
            SystemKeyInterceptor.Install();
            SetupKeyboardCapture();
        }
        else
        {
            _ = TryInvokeJsAsync("Priretec.RDInput.setNativeKeyboardActive", false);
            _ = TryInvokeJsAsync("Priretec.RDInput.unlock");
            SystemKeyInterceptor.FullCapture = false;
        }

        // This handler runs both from OnInitialized and from TabManager events raised on other
        // threads.
        SafeInvoke(StateHasChanged);
    }

    private void HandleSessionDisconnected(string? reason)
    {
        Logger.LogWarning("[DISCONNECT] HandleSessionDisconnected fired: reason={Reason}, activeSession={Session}",
            reason, _activeSessionId);
        ReturnToMainWindow(reason);
    }

    private void HandlePeerLeft(string reason)
    {
        Logger.LogWarning("[DISCONNECT] Peer left ({Reason})", reason);
        ReturnToMainWindow(Priretec.RD.App.Services.PersianText.T("peer disconnected: " + reason));
    }

    /// <summary>
    /// Ends the active session and returns to the main window: clears the
    /// reconnect state, shows the reason, and on a background task detaches
    /// the input router, stops RDInput, removes the session and its tab.
    ///
    /// Several disconnect triggers can fire for the same session; the
    /// Interlocked.Exchange claim makes every call after the first an
    /// early return until another session becomes the active one.
    /// </summary>
    private void ReturnToMainWindow(string? reason)
    {
        if (_disposed) return;
        // Several disconnect triggers can fire for one session. Only the call that flips the flag
        // from 0 to 1 proceeds, and every later call for that session returns here.
        if (Interlocked.Exchange(ref _returningHome, 1) != 0) return;

        // Set before the overlay is cleared, so recovery prompts treat the session as ended rather
        // than recoverable.
        _peerClosedSession = true;

        _showReconnectOverlay = false;
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        _reconnectCountdown = 0;

        // Captured before the teardown task runs (it removes the tab).
        var sessionId = _activeSessionId;
        var windowId = _windowId;

        Logger.LogWarning(
            "[DISCONNECT] Session over ({Reason}) — ending it and returning to the main window (session={Session})",
            reason ?? "unknown", sessionId);

        SafeInvoke(() =>
        {
            // A null or empty reason repaints without a toast.
            if (!string.IsNullOrEmpty(reason))
                ShowToast(reason);
            StateHasChanged();
        });

        // The order matters. The router is detached and JS input stopped first, so no input is
        // forwarded to a session that is being removed. The tab is removed after its session.
        _ = Task.Run(async () =>
        {
            try
            {
                _inputRouter?.SetActiveSession(null);
                await TryInvokeJsAsync("Priretec.RDInput.stop");
                if (sessionId is not null)
                    await SessionManager.RemoveSessionAsync(sessionId);
                if (windowId is not null)
                    await TabManager.RemoveTabAsync(windowId, sessionId ?? "");
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[DISCONNECT] Teardown after session end failed");
            }
        });
    }

    private void HandleControlMessage(string type, string message)
    {
        SafeInvoke(() =>
        {
            // Unknown message types are ignored.
            switch (type)
            {
                case "hostStatus":
                    var wasElevated = _hostElevated;

                    _hostElevated = _activeSession?.IsHostElevated;

                    _hostSystemLevel = _activeSession?.IsHostSystemLevel;

                    // The toast fires only on the change to elevated, not on every status report
                    // while already elevated.
                    if (_hostElevated == true && wasElevated != true)
                        ShowToast("دسترسی مدیر فعال شد");

                    StateHasChanged();
                    break;

                case "ctrlAltDelFailed":
                    ShowToast(Msg(message, "ارسال Ctrl+Alt+Del ناموفق بود"));
                    break;

                case "rebootFailed":
                    ShowToast(Msg(message, "راه‌اندازی مجدد ناموفق بود"));
                    break;

                case "elevationDenied":
                    ShowToast(Msg(message, "میزبان دسترسی مدیر را نداد"));
                    break;

                case "elevationAlready":
                    _hostElevated = true;
                    ShowToast("دسترسی مدیر از قبل فعال است");
                    StateHasChanged();
                    break;

                case "systemElevationAlready":
                    _hostSystemLevel = true;
                    ShowToast("دسترسی SYSTEM از قبل فعال است");
                    StateHasChanged();
                    break;

                case "systemElevationDenied":
                    ShowToast(Msg(message, "میزبان دسترسی SYSTEM را نداد"));
                    break;

                case "systemElevationFailed":
                    ShowToast(Msg(message, "فعال‌سازی دسترسی SYSTEM ناموفق بود"));
                    break;

                case "runAsSystemSuccess":
                    ShowToast("به‌صورت SYSTEM اجرا شد");
                    break;

                case "runAsSystemFailed":
                    ShowToast(Msg(message, "اجرای SYSTEM ناموفق بود"));
                    break;

                case "cursorVisibilityChanged":
                    // Matches bool.ToString() output exactly. Any other text, including "true",
                    // means hidden.
                    _hostCursorVisible = message == "True";
                    StateHasChanged();
                    break;

            }
        });
    }

    private void HandleVideoStarted()
    {
        // Only the first frame of a session triggers a repaint. Later frames return without
        // touching the UI.
        if (!_hasReceivedFrame)
        {
            _hasReceivedFrame = true;
            SafeInvoke(StateHasChanged);
        }
    }

    private static string Msg(string message, string fallback)
    {
        var translated = Priretec.RD.App.Services.PersianText.T(message);
        // A null or empty translation falls back to the caller's text.
        return string.IsNullOrEmpty(translated) ? fallback : translated;
    }

    /// <summary>
    /// The recovery-decision input. Source: the active tab's own state when
    /// one exists, else the live session directly.
    /// </summary>
    private MediaSessionState ActiveMediaState
        => ActiveTab?.MediaState ?? _activeSession?.MediaState ?? MediaSessionState.Connecting;

    /// <summary>
    /// True when only a full reconnect can recover the session.
    /// </summary>
    private bool FullReconnectRequired =>
        _activeSession is null
        || _showReconnectOverlay
        || _activeSession.State is ViewerSessionState.Disconnected
            or ViewerSessionState.ClientDisconnected
        || (_transportDegraded && !_activeSession.SignalingContextAvailable);

    /// <summary>
    /// The cheap, signaling-preserving recovery is available only for a
    /// connected session that still has its signaling context.
    /// </summary>
    private bool CanRetryInPlace => _activeSession is not null
        && !_showReconnectOverlay
        && _activeSession.State is not (ViewerSessionState.Disconnected
            or ViewerSessionState.ClientDisconnected)
        && _activeSession.SignalingContextAvailable;

    /// <summary>
    /// True when there is no live session, the reconnect overlay is up, the
    /// session has ended, or its media pipeline is not running.
    /// </summary>
    private bool IsMediaDeadForRetry =>
        _showReconnectOverlay
        || _activeSession is null
        || _activeSession.State is ViewerSessionState.Disconnected or ViewerSessionState.ClientDisconnected
        || ActiveMediaState is MediaSessionState.Connecting or MediaSessionState.Failed or MediaSessionState.Closed;

    /// <summary>
    /// A degraded session without a signaling context cannot be repaired in
    /// place and requires a full connect.
    /// </summary>
    private bool SessionNeedsFullHandshake =>
        _activeSession is not null
        && _transportDegraded
        && !_activeSession.SignalingContextAvailable;

    private void HandleMediaStateChanged(MediaTransition transition)
    {
        // Media changes only ever set the degraded flag here. They never clear it.
        if (_activeSession?.IsRelayTransportActive == true)
            _transportDegraded = true;
        SafeInvoke(StateHasChanged);
    }

    private void HandleTransportDegraded(string reason)
    {
        // Set on the raising thread, so the next render sees it even if the toast callback is
        // still queued.
        _transportDegraded = true;
        // The reason arrives as a structured key; render it for display.
        var text = Priretec.RD.App.Services.TransportReasonText.Describe(reason);
        SafeInvoke(() =>
        {
            ShowToast(text);
            StateHasChanged();
        });
    }

    private void HandleInputFault(string message)
    {
        SafeInvoke(() =>
        {
            ShowToast("ورودی اجرا نشد: " + message);
            StateHasChanged();
        });
    }

    private void HandleClipboardFilesReceived(ClipboardFileInfo[] files) => SafeInvoke(() =>
    {
        // An empty batch shows nothing. With three files the toast names the first and adds a
        // count of 2.
        if (files.Length == 0) return;
        var name = files.Length == 1
            ? ShortFileName(files[0].FileName)
            : ShortFileName(files[0].FileName) + " و " + (files.Length - 1) + " فایل دیگر";
        ShowToast("فایل رسید: " + name + " — همین حالا Ctrl+V کنید");
    });

}
