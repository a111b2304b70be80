/*
 * Part of the RemoteViewer page that turns stats JSON into Persian status text and sends native
 * keyboard events to the active session. It also runs the reconnect loop and keeps the
 * file-transfer and clipboard dialog state. All of these work on the shared _activeSession field.
 * A reconnect runs in this order: the overlay starts a one-second countdown timer, the timer runs
 * TryReconnect when the countdown reaches zero, and a successful rebuild moves every event handler
 * onto the new session and rebinds JS, input routing and rendering. A failed attempt schedules
 * another countdown. The file-transfer methods read session state into dialog fields and call
 * StateHasChanged after each change.
 */
using System.Runtime.InteropServices;
using Blake3;
using Priretec.RD.App.Components;
using Priretec.RD.App.Components.FileTransfer;
using System.Diagnostics;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Capture;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Capture;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Priretec.RD.App.Components.Pages;

public partial class RemoteViewer
{
    /// <summary>
    /// Format the stats JSON. Relay (fallback) mode shows the reassembled frame rate,
    /// decode time, totals and any diagnostic lines; direct mode shows frame rate,
    /// latency, loss, input rate and data counters.
    /// </summary>
    private static string FormatStats(string json)
    {
        // A missing required property or a wrong value kind makes GetProperty or a Get call throw.
        // The catch at the end then returns the raw JSON unchanged, so a malformed stats payload
        // still shows something.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Relay mode is chosen only by the presence of a "transport" property. Its value is
            // read in the relay branch, and the direct branch never reads it.
            var isRelay = root.TryGetProperty("transport", out _);

            // bitrateMbps and resolution are required in both modes; a null resolution string
            // shows as "?".
            var bitrate = root.GetProperty("bitrateMbps").GetDouble();
            var resolution = root.GetProperty("resolution").GetString() ?? "?";

            // Relay (fallback) mode: reassembled fps plus optional diagnostic lines.
            if (isRelay)
            {
                var fps = root.GetProperty("fps").GetInt64();
                var decode = root.GetProperty("decodeMs").GetDouble();
                var totalFrames = root.GetProperty("totalFrames").GetInt64();
                var totalBytes = root.GetProperty("totalBytes").GetInt64();
                var transport = root.GetProperty("transport").GetString() ?? "?";
                var text =
                    $"تصویر: {fps} فریم بر ثانیه | {bitrate:F1} مگابیت | {resolution}\n" +
                    $"رمزگشایی: {decode:F1} میلی‌ثانیه\n" +
                    $"مجموع: {totalFrames} فریم | {FmtBytes(totalBytes)}\n" +
                    $"حالت: [{transport}]";
                // Diagnostics are optional, and a non-array value is ignored. Each entry becomes
                // "[SEVERITY] message". A missing or null severity shows as "OK" and a missing
                // message as empty text, so {"severity":"warn","message":"x"} gives "[WARN] x".
                if (root.TryGetProperty("diagnostics", out var diagElement)
                    && diagElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var lines = new System.Collections.Generic.List<string>();
                    foreach (var d in diagElement.EnumerateArray())
                    {
                        var severity = d.TryGetProperty("severity", out var sev)
                            ? (sev.GetString() ?? "ok") : "ok";
                        var message = d.TryGetProperty("message", out var msg)
                            ? (msg.GetString() ?? "") : "";
                        lines.Add($"[{severity.ToUpperInvariant()}] {message}");
                    }
                    // The diagnostics header is appended only when the array had at least one
                    // entry, so an empty array adds nothing.
                    if (lines.Count > 0)
                        text += "\n— عیب‌یابی —\n" + string.Join("\n", lines);
                }
                return text;
            }

            var videoFps = root.GetProperty("videoFps").GetDouble();
            var rtt = root.GetProperty("rttMs").GetDouble();
            var loss = root.GetProperty("lossPercent").GetDouble();
            // jbAvgMs is the only optional field in direct mode; when it is absent the buffer
            // latency shows as 0 ms.
            var jbAvg = root.TryGetProperty("jbAvgMs", out var jbEl) ? jbEl.GetDouble() : 0;
            var inputCount = root.GetProperty("inputPerSec").GetInt32();
            var throttledCount = root.GetProperty("throttledPerSec").GetInt32();
            var bufferKB = root.GetProperty("bufferKB").GetDouble();
            var currentBytes = root.GetProperty("currentBytes").GetInt64();
            var dcBytes = root.GetProperty("dataChannelBytes").GetInt64();
            var qualityMode = root.GetProperty("qualityMode").GetString() ?? "HQ";

            // The throttled count appears in parentheses only when it is above zero.
            var throttleText = throttledCount > 0 ? $" ({throttledCount} محدودشده)" : "";

            return $"تصویر: {videoFps:F0} فریم بر ثانیه | {bitrate:F1} مگابیت | {resolution}\n" +
                   $"تأخیر: بافر {jbAvg:F0} میلی‌ثانیه | رفت‌وبرگشت {rtt:F0} میلی‌ثانیه | افت {loss:F1}%\n" +
                   $"ورودی: {inputCount} رویداد بر ثانیه{throttleText} | بافر: {bufferKB:F0} کیلوبایت\n" +
                   $"داده: {FmtBytes(currentBytes)} تصویر | {FmtBytes(dcBytes)} کنترل\n" +
                   $"حالت: [{qualityMode}]";
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Picks binary units by threshold: 512 gives "512 B", 1536 gives "1.5 KB", 5,242,880 gives
    /// "5.0 MB", and anything from 1 GiB up uses two decimals in GB. Negative values fall into the
    /// first branch.
    /// </summary>
    private static string FmtBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    // === System Menu Methods ===

    private void CloseWindow()
    {
        // The tab removal is not awaited, so navigation to Home happens at once whatever its
        // outcome.
        if (_windowId != null)
        {
            TabManager.RemoveWindowAsync(_windowId);
        }
        // The page is the window: it leaves for Home, as the closed window would leave the main one.
        Navigation.NavigateTo("/");
    }

    // === Native Keyboard Hook → Data Channel ===

    private void SendInputToActiveSession(InputEvent inputEvent)
    {
        // Input is dropped silently once the page is disposed or while no session is bound.
        if (_disposed || _activeSession == null) return;

        // The input router takes precedence when present. Without it the event goes straight to
        // the session as a send whose task is discarded.
        if (_inputRouter != null)
        {
            // Pass the explicit session to the router
            _inputRouter.SendNativeInput(inputEvent, _activeSession);
        }
        else
        {
            _ = _activeSession.SendInputAsync(inputEvent);
        }
    }

    /// <summary>
    /// Modifiers come only from what the interceptor reports. Ctrl and Shift are always false here,
    /// Alt follows isAltHeld, and Meta is set only when the key itself is "Meta".
    /// </summary>
    private void OnSystemKeyIntercepted(string key, bool isDown, bool isAltHeld)
    {
        // OS-level intercept of system keys (Meta, Alt+Tab, Escape)

        var mods = new KeyModifiers(
            Ctrl: false,
            Shift: false,
            Alt: isAltHeld,
            Meta: key == "Meta");

        if (isDown)
            SendInputToActiveSession(new InputEvent.KeyDown(key, mods));
        else
            SendInputToActiveSession(new InputEvent.KeyUp(key, mods));
    }

    private void OnKeyEventCaptured(ushort scanCode, ushort vkCode, bool isDown, bool isExtended,
        KeyModifiers modifiers, uint unicodeChar)
    {
        // Low-level hook: full scan + VK + unicode char (Persian/IME support)
        InputEvent inputEvent = isDown
            ? new InputEvent.KeyDownScan(scanCode, vkCode, modifiers, isExtended, unicodeChar)
            : new InputEvent.KeyUpScan(scanCode, vkCode, modifiers, isExtended, unicodeChar);
        
        // Down and up events carry the same scan code, virtual key, extended flag and character
        // fields, so the host sees matching pairs.
        SendInputToActiveSession(inputEvent);
    }

    /// <summary>
    /// Raised when the local layout changes. The send starts without being awaited so the callback
    /// returns at once.
    /// </summary>
    private void OnKeyboardLayoutChanged(string klid)
    {
        Logger.LogInformation("[Viewer] Keyboard layout changed: {Klid}", klid);

        // Fire-off async transmit
        _ = SendKeyboardLayoutAsync(klid);
    }

    /// <summary>
    /// Sends {"type":"keyboardLayout","klid":...} over the session's data channel. It does nothing
    /// without a session, and a failed send is only logged, never retried.
    /// </summary>
    private async Task SendKeyboardLayoutAsync(string klid)
    {
        if (_activeSession == null) return;

        try
        {
            // Serialize as JSON control message
            var json = System.Text.Json.JsonSerializer.Serialize(
                new Dictionary<string, string> { ["type"] = "keyboardLayout", ["klid"] = klid });

            await _activeSession.SendDataAsync(json);

            Logger.LogInformation("[Viewer] Sent keyboard layout {Klid} to host", klid);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Viewer] Failed to send keyboard layout");
        }
    }

    private async Task SetupKeyboardCapture()
    {
        // A failed native hook must leave the JS keyboard fallback live.
        if (System.Threading.Interlocked.Exchange(ref _hookSetupInProgress, 1) != 0) return;
        // The flag is set atomically, so a second call while one is running returns at once. The
        // finally block clears it so later calls, such as after a lock change, can run setup
        // again.
        try
        {
            // Bind the interceptor to this viewer's window.
            var hwnd = GetViewerWindowHandle();
            // With no window handle the hook is never installed, and JS is told the native
            // keyboard is inactive, so browser key events keep flowing.
            if (hwnd == IntPtr.Zero)
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setNativeKeyboardActive", false);
                Logger.LogWarning("[Viewer] No window handle — native hook NOT installed, JavaScript keyboard fallback active");
                return;
            }

            SystemKeyInterceptor.SetViewerHwnd(hwnd);
            SystemKeyInterceptor.Install();
            // Install may fail without throwing, so IsInstalled is checked after it.
            if (!SystemKeyInterceptor.IsInstalled)
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setNativeKeyboardActive", false);
                Logger.LogError("[Viewer] Native hook install FAILED — JavaScript keyboard fallback active");
                return;
            }

            // Switch the concrete Windows interceptor to enabled capture mode.
            if (SystemKeyInterceptor is Priretec.RD.Platform.Windows.Input.WindowsSystemKeyInterceptor winInterceptor)
                winInterceptor.Mode = Priretec.RD.Platform.Windows.Input.CaptureMode.Enabled;

            // An installed hook delivers nothing without a key-event subscriber, so JS stays the
            // provider in that case. JS is told to go quiet only after all three checks pass,
            // which keeps one keyboard source at a time.
            if (!SystemKeyInterceptor.HasKeyEventSubscriber)
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setNativeKeyboardActive", false);
                Logger.LogError("[Viewer] Hook installed but no key-event subscriber — keeping JavaScript keyboard");
                return;
            }

            await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setNativeKeyboardActive", true);
            Logger.LogInformation("[Viewer] Native keyboard capture active, JS keyboard silenced (single provider)");

            // Once capture is live the current layout is sent, so the host starts with the
            // viewer's layout; a null ID sends nothing.
            var klid = SystemKeyInterceptor.GetCurrentKeyboardLayoutId();
            if (klid is not null) _ = SendKeyboardLayoutAsync(klid);
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _hookSetupInProgress, 0);
        }
    }

    /// <summary>
    /// Uses only the first window of the MAUI application. It returns IntPtr.Zero when there is no
    /// window or when its platform view is not a WinUI 3 window, and callers treat that as "no
    /// native hook".
    /// </summary>
    private static IntPtr GetViewerWindowHandle()
    {
        // Get window handle from MAUI application
        if (Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0)
        {
            var platformWindow = Microsoft.Maui.Controls.Application.Current.Windows[0].Handler?.PlatformView;
            // WinUI 3 Window — use WindowNative helper
            if (platformWindow is Microsoft.UI.Xaml.Window winUIWindow)
            {
                return WinRT.Interop.WindowNative.GetWindowHandle(winUIWindow);
            }
        }
        return IntPtr.Zero;
    }

    private void HandleCtrlAltDelFromRouter()
    {
        SendCtrlAltDel();
    }

    private async Task HandleClipboardPasteFromRouter()
    {
        if (_disposed) return;
        try
        {
            // Runs the clipboard push through InvokeAsync so it executes on the component's
            // dispatcher; the session ID is null when no session is active.
            await InvokeAsync(() => PushClipboardToHostAsync(_activeSession?.SessionId));
        }
        catch (JSDisconnectedException) { /* circuit closed before we could pull the clipboard */ }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Clipboard paste request from input router failed");
        }
    }

    /// <summary>
    /// This is async void, so every exception must be caught here, since one escaping an async void
    /// method cannot be observed by a caller.
    /// </summary>
    private async void HandleLockChangedFromRouter(bool locked)
    {
        try
        {
            _inputLocked = locked;

            // Locking installs the hook and then runs the full capture setup, which installs again
            // and checks the result. Unlocking hands keys back to JS first, then turns off full
            // capture and removes the hook.
            if (locked)
            {
                SystemKeyInterceptor.Install();
                await SetupKeyboardCapture();
            }
            else
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setNativeKeyboardActive", false);
                SystemKeyInterceptor.FullCapture = false;
                SystemKeyInterceptor.Uninstall();
            }

            // The field is copied to a local so a concurrent swap of _activeSession cannot change
            // which session gets the lock state; the send is not awaited.
            var session = _activeSession;
            if (session != null)
            {
                _ = session.SendInputLockStateAsync(locked);
            }

            if (!_disposed)
                await InvokeAsync(StateHasChanged);
        }
        catch (JSDisconnectedException) { /* circuit torn down between the event and the JS call */ }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Input lock change to {Locked} failed", locked);
        }
    }
    // === Reconnect ===

    private void ShowReconnectOverlay(string reason)
    {
        Logger.LogWarning("[RECONNECT-DIAG] ShowReconnectOverlay: reason={Reason}, attempts={Attempts}, timerActive={Timer}",
            reason, _reconnectAttempts, _reconnectTimer != null);
        // Each showing of the overlay restarts the attempt count at zero, so the retry schedule
        // begins from its first delay.
        _showReconnectOverlay = true;
        _reconnectAttempts = 0;
        StartReconnectCountdown();
        SafeInvoke(StateHasChanged);
    }

    private void StartReconnectCountdown()
    {
        // Converts the scheduled delay to whole seconds, rounding up, with a floor of one: 2500 ms
        // gives 3, 1000 ms gives 1, and 0 ms still gives 1.
        var delayMs = SessionReconnectSchedule.NextDelayMs(_reconnectAttempts);
        _reconnectCountdown = Math.Max(1, (int)((delayMs + 999) / 1000));
        Logger.LogInformation("[RECONNECT-DIAG] next attempt in {Wait}s (attempt={Attempt}, schedule={Policy})",
            _reconnectCountdown, _reconnectAttempts, SessionReconnectSchedule);

        // Any running timer is disposed before the new one is created, so only one countdown
        // ticks. The new timer fires every second, starting one second from now.
        _reconnectTimer?.Dispose();
        _reconnectTimer = new System.Threading.Timer(
            async _ => await OnReconnectTimerTick(),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Runs on a timer thread. Each tick decrements the countdown and re-renders through
    /// InvokeAsync.
    /// </summary>
    private async Task OnReconnectTimerTick()
    {
        try
        {
            if (_disposed) return;

            _reconnectCountdown--;
            if (_reconnectCountdown <= 0)
            {
                Logger.LogWarning("[RECONNECT-DIAG] Timer expired, calling TryReconnect");
                // The timer is stopped before the attempt so no ticks run while it is in progress.
                // A failed attempt starts a fresh countdown from TryReconnectCoreAsync.
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                await InvokeAsync(TryReconnect);
            }

            if (!_disposed)
                await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[RECONNECT-DIAG] Reconnect tick failed");
        }
    }

    /// <summary>
    /// Only touched through Interlocked.CompareExchange and Volatile.Write, making it a lock-free
    /// guard shared by the timer path and the manual retry.
    /// </summary>
    private int _reconnectInFlight;  // 0 idle / 1 attempting

    private async Task TryReconnect()
    {
        // With no session or session ID this returns without scheduling another countdown, so the
        // loop stops.
        if (_activeSession == null || _activeSessionId == null) return;

        // Only one reconnect attempt runs at a time; a concurrent one is refused.
        if (Interlocked.CompareExchange(ref _reconnectInFlight, 1, 0) != 0)
        {
            // The refused call logs a fixed reason code and returns. The attempt already running
            // decides whether a new countdown starts.
            Logger.LogInformation(
                "[RECONNECT-DIAG] refusing a second concurrent reconnect (reason={Code})",
                "SIGNALING_DUPLICATE_CONNECT");
            return;
        }
        try
        {
            await TryReconnectCoreAsync(_activeSessionId);
        }
        finally
        {
            // Cleared in finally so an exception cannot leave the guard stuck at 1 and block every
            // later retry.
            Volatile.Write(ref _reconnectInFlight, 0);
        }
    }

    private async Task TryReconnectCoreAsync(string sessionId)
    {
        if (_activeSession == null) return;

        // The count rises before the attempt, so a failure reschedules with the next step of the
        // schedule; a success sets it back to zero.
        _reconnectAttempts++;
        Logger.LogWarning("[RECONNECT-DIAG] TryReconnect: attempt={Attempt}, session={Session}",
            _reconnectAttempts, sessionId);

        try
        {
            // Rebuild signaling and run a full handshake against the existing session ID.
            var newSession = await SessionManager.RestartSignalingWithFullHandshakeAsync(
                sessionId,
                JSRuntime,
                "retry button / reconnect overlay");

            // A null result counts as a failed attempt, the same as an exception, and falls
            // through to the rescheduling at the end.
            if (newSession != null)
            {
                // Unsubscribe from the old dead session
                _activeSession.OnVideoStarted -= HandleVideoStarted;
                // The handlers removed here must match the list added to the new session below, so
                // each event is handled once and only from the new session.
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

                // Swap to the new session only once the rebuild has succeeded.
                _activeSessionId = newSession.SessionId;
                _activeSession = newSession;
                // sessionId still holds the old ID, so the tab manager can swap this window's
                // entry from the old session to the new one.
                if (_windowId is not null) TabManager.ReplaceSession(_windowId, sessionId, newSession.SessionId);

                // Re-subscribe to the NEW session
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

                // Reset UI state
                _transportDegraded = _activeSession.IsRelayTransportActive || _activeSession.CanRetryDirectConnection;
                _liveRateText = null;
                _liveFrameSizeText = null;
                _diagSeverity = "";
                _diagFull = null;

                // Resume periodic stats relay
                _ = _activeSession.EnableStatsRelayAsync();

                // Register the session with JS before rebinding direct rendering.
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setActiveSession", newSession.SessionId);
                // The router is rebound only after the JS registration completes, so routed input
                // targets the new session.
                _inputRouter?.SetActiveSession(_activeSession);

                // Rebind direct-frame rendering
                _ = BindAndEnableDirectRenderAsync(newSession.SessionId);

                // The reconnected host may report a different monitor layout.
                _hostMonitors = null;
                // The monitor list is cleared and monitor 0 selected until the new host reports
                // its layout.
                _activeMonitorId = 0;

                // Hide overlay, reset counters
                _showReconnectOverlay = false;
                _hasReceivedFrame = false;
                _reconnectAttempts = 0;

                Logger.LogWarning("[RECONNECT-DIAG] TryReconnect SUCCESS: new session bound, overlay hidden");
                StateHasChanged();
                return;
            }

            Logger.LogWarning("[RECONNECT-DIAG] TryReconnect returned null session");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[RECONNECT-DIAG] TryReconnect FAILED");
        }

        // Schedule next retry
        StartReconnectCountdown();
    }

    /// <summary>
    /// User-initiated immediate retry: stops the timer, clears the peer-closed state
    /// and retries right away.
    /// </summary>
    private async Task ReconnectNow()
    {
        // Stopping the timer first keeps a pending tick from starting its own attempt. If an
        // attempt is already in flight, TryReconnect refuses this one and nothing else happens.
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        _reconnectCountdown = 0;
        _peerClosedSession = false;
        await TryReconnect();
    }

    /// <summary>
    /// "Cancel" on the reconnect overlay stops the retry loop and hides the overlay;
    /// the tab itself stays open.
    /// </summary>
    private void CancelReconnect()
    {
        // Cancel stops the loop and hides the overlay but leaves _reconnectAttempts as it is; the
        // next ShowReconnectOverlay resets it.
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        _showReconnectOverlay = false;
        StateHasChanged();
    }

    /// <summary>
    /// "Close tab" on the reconnect overlay: stops the retry loop and closes the tab,
    /// tearing the session down.
    /// </summary>
    private async Task CloseDisconnectedTab()
    {
        // The timer is stopped before the tab closes so no tick starts an attempt against a
        // closing session.
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        _showReconnectOverlay = false;
        if (_activeSessionId != null)
            await CloseTab(_activeSessionId);
    }
}

// === File transfer ===
public partial class RemoteViewer
{
    /// <summary>File queue visibility: TCP file link is only meaningful on Established.</summary>
    private bool TcpFileSendEnabled =>
        _activeSession?.TcpFileLink?.LinkState == TcpFileLinkState.Established;

    private string TcpFileLinkStatusText => BuildLinkStatus(_activeSession?.TcpFileLink);

    /// <summary>
    /// The direct/relay label appears only in the Established text. A null link shows the preparing
    /// message, and any state not listed falls to the closed message.
    /// </summary>
    static string BuildLinkStatus(TcpFileLinkCoordinator? link)
    {
        if (link is null) return "کانال فایل (TCP): در حال آماده‌سازی…";
        var kind = link.LinkKind == TcpFileLinkKind.Direct ? "مستقیم" : "رله";
        return link.LinkState switch
        {
            TcpFileLinkState.Established => $"کانال فایل (TCP): متصل — مسیر {kind}",
            TcpFileLinkState.Connecting => "کانال فایل (TCP): در حال اتصال…",
            TcpFileLinkState.Authenticating => "کانال فایل (TCP): در حال احراز هویت…",
            TcpFileLinkState.Reconnecting => "کانال فایل (TCP): در حال اتصال مجدد…",
            TcpFileLinkState.Degraded => "کانال فایل (TCP): خطا — اتصال فایل برقرار نشد",
            _ => "کانال فایل (TCP): بسته",
        };
    }

    /// <summary>
    /// Without a session this returns an already completed task, so awaiting it simply finishes.
    /// </summary>
    private Task RequestReceiveResumeAsync((Guid fileId, long confirmedBytes) request)
        => _activeSession?.RequestFileResumeAsync(request.fileId, request.confirmedBytes) ?? Task.CompletedTask;

    private void ShowTransfersDialog()
    {
        // These lists are snapshots taken when the dialog opens and do not update on their own;
        // with no TCP session the transfer list is empty.
        _tcpFileTransfers = _activeSession?.TcpFileLink?.Session?.GetTransfersForDisplay().ToList()
                            ?? new List<FileTransferState>();
        _resumableIncoming = ResumableTransferStore.ListIncoming();
        _resumableOutgoing = ResumableTransferStore.ListOutgoing();
        _fileDialogMode = FileTransferDialog.DialogMode.ActiveTransfers;
        _showFileTransferDialog = true;
        _activeMenu = null;
        StateHasChanged();
    }

    private void SendClipboardFiles()
    {
        var session = _activeSession;
        if (session == null) { ShowToast("برای ارسال فایل باید به یک نشست متصل باشید"); return; }

        session.PushClipboardFilesNow();
        // The toast depends on FilePathIsDirect. On a direct path the files are announced to the
        // host; otherwise the text says they are held until a direct path exists.
        ShowToast(session.FilePathIsDirect
            ? "فایل‌های کپی‌شده به میزبان اعلام شد — آنجا Ctrl+V کنید"
            : "انتقال فایل فقط روی مسیر مستقیم انجام می‌شود — فایل‌ها نگه داشته شدند و پس از برقراری مسیر مستقیم اعلام می‌شوند");
    }
    
    private void CloseFileTransferDialog()
    {
        _showFileTransferDialog = false;
        // Closing the dialog also drops any pending transfer.
        _pendingFileTransfer = null;
        StateHasChanged();
    }

    private void ShowClipboardFilesDialog()
    {
        _activeMenu = null;
        var session = _activeSession;
        if (session == null)
        {
            ShowToast("برای دریافت فایل باید به یک نشست متصل باشید");
            return;
        }

        // Reloads the host clipboard list and download states before opening, so the dialog starts
        // with current data.
        RefreshClipboardDownloads(session);
        _fileDialogMode = FileTransferDialog.DialogMode.ClipboardFiles;
        _showFileTransferDialog = true;
        StateHasChanged();
    }

    private void RefreshClipboardDownloads(Priretec.RD.App.Services.Models.ViewerSession? session)
    {
        // A null session yields empty arrays for all three fields, so the dialog shows empty lists
        // instead of stale entries.
        _clipboardFiles = session?.HostClipboardFiles ?? Array.Empty<ClipboardFileInfo>();
        _clipboardFileIndices = session?.HostClipboardFileIndices ?? Array.Empty<int>();
        _clipboardDownloads = session?.ClipboardDownloads?.Snapshot() ?? Array.Empty<ClipboardDownloadInfo>();
    }

    private void StartClipboardDownload((int hostIndex, string folder) args)
    {
        var session = _activeSession;
        if (session == null) return;

        // A null result means the download did not start, and the toast depends on whether the
        // file path is direct. On success the log records BytesWritten as the start offset.
        var started = session.StartClipboardDownload(args.hostIndex, _clipboardDownloadFolder);
        if (started is null)
        {
            ShowToast(session.FilePathIsDirect
                ? "شروع دریافت ناموفق بود — کانال فایل یا فهرست کلیپ‌بورد میزبان آماده نیست"
                : "انتقال فایل فقط روی مسیر مستقیم انجام می‌شود — درخواست نگه داشته شد و پس از برقراری مسیر مستقیم شروع می‌شود");
        }
        else
        {
            Logger.LogInformation("Viewer clipboard download started: {File} ({Bytes} bytes, from offset {Offset})",
                started.FileName, started.TotalBytes, started.BytesWritten);
        }
        
        // Refreshed in both cases so the dialog shows the started or held download state.
        RefreshClipboardDownloads(session);
        StateHasChanged();
    }

    private void RemoveClipboardFile(int hostIndex)
    {
        var session = _activeSession;
        // With no session the removal is skipped, but the refresh still runs and empties the
        // lists.
        session?.RemoveHostClipboardFile(hostIndex);
        RefreshClipboardDownloads(session);
        StateHasChanged();
    }
}
