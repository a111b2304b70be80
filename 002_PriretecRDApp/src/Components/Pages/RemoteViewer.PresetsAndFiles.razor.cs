/*
 * Holds the viewer page's image-size and quality preset tables, its teardown, and the handlers for
 * TCP file sending, rejecting incoming transfers, and clipboard file downloads. Each action reads
 * the current _activeSession when it runs, forwards the request to that session or to its
 * TcpFileLink.Session, and then rebuilds the shown lists before calling StateHasChanged.
 * _viewerFileCts is shared by the send and reject calls, so cancelling it in DisposeAsync ends any
 * of them still running. DisposeAsync also detaches the key interceptor, the tab and session
 * managers, the active session's events, the input router and the JS helpers.
 */
using System.Collections.Concurrent;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Platform.Windows.Clipboard;
using Priretec.RD.Client.Core.Capture;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network.Tcp;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Pages;

// کامپونت Blazor صفحه نمایش راه دور

public partial class RemoteViewer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Blazor sets these services by injection before the component's lifecycle methods run; the
    /// null! initializers only silence nullable warnings until then.
    /// </summary>
    [Inject] private ISystemKeyInterceptor SystemKeyInterceptor { get; set; } = null!;
    [Inject] private ILogger<RemoteViewer> Logger { get; set; } = null!;
    [Inject] private FileLoggerService FileLogger { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private CanvasRenderingService CanvasRenderer { get; set; } = null!;
    [Inject] private ViewerTabManager TabManager { get; set; } = null!;
    [Inject] private ViewerSessionManager SessionManager { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private List<TabState> _tabs = new();
    /// <summary>
    /// A snapshot taken from GetTransfersForDisplay. It is replaced as a whole on refresh and is
    /// never edited in place.
    /// </summary>
    private List<FileTransferState> _tcpFileTransfers = new();
    /// <summary>
    /// Empty arrays rather than null, so the markup can enumerate these lists before any session
    /// has filled them.
    /// </summary>
    private IReadOnlyList<ResumableTransferInfo> _resumableIncoming = Array.Empty<ResumableTransferInfo>();
    private IReadOnlyList<ResumableSendInfo> _resumableOutgoing = Array.Empty<ResumableSendInfo>();
    private IReadOnlyList<ClipboardFileInfo> _clipboardFiles = Array.Empty<ClipboardFileInfo>();
    private IReadOnlyList<int> _clipboardFileIndices = Array.Empty<int>();
    private IReadOnlyList<ClipboardDownloadInfo> _clipboardDownloads = Array.Empty<ClipboardDownloadInfo>();
    private readonly string _clipboardDownloadFolder = ClipboardFileDownloader.DefaultDirectory();
    /// <summary>
    /// Created once per component and cancelled only in DisposeAsync. Cancelling it makes an
    /// in-flight send or reject throw OperationCanceledException, which both methods swallow.
    /// </summary>
    private CancellationTokenSource _viewerFileCts = new();
    private bool _hostCursorVisible = false;
    private string _diagSeverity = "";
    /// <summary>
    /// Static, so every viewer page shares one reconnect schedule.
    /// </summary>
    private static readonly SignalingReconnectPolicy SessionReconnectSchedule = new(10000, 300000, 0);

    // کنترل کیفیت تصویر
    private double _qualityScale = 1.0;
    /// <summary>
    /// "auto" matches the Id of the auto entry in QualityPresets. A 20 Mbps custom bitrate equals
    /// that preset's 20_000_000 when multiplied by 1_000_000.
    /// </summary>
    private string _qualityId = "auto";
    private string _qualityStatusText = "Auto";
    private int _customBitrateMbps = 20;
    private int _customFps = 30;
    // "native" یعنی میزبان اندازه بومی صفحه را بفرستد.
    private string _imageSizeId = "native";

    // اندازه تصویری که بیننده درخواست می‌دهد.
    private sealed partial record ImageSizePreset(string Id, string Label, int Width, int Height, string Description);
    /// <summary>
    /// Ordered from largest to smallest. Only "native" uses 0 × 0, meaning no fixed size is
    /// requested. _imageSizeId holds one of these Ids.
    /// </summary>
    private static readonly ImageSizePreset[] ImageSizePresets =
    {
        new("native",  "اندازه اصلی صفحه",              0,    0,    "تصویر کامل صفحهٔ میزبان — یک پیکسل تصویر برای هر پیکسل صفحه"),
        new("2160p",   "۳۸۴۰ × ۲۱۶۰ (4K)",             3840, 2160, "بزرگ‌تر از Full HD — فقط برای لینک خیلی سریع؛ میزبان بزرگ‌تر از صفحهٔ خودش نمی‌فرستد"),
        new("1440p",   "۲۵۶۰ × ۱۴۴۰ (QHD)",             2560, 1440, "تصویر بسیار واضح با پهنای باند حدود دو برابر Full HD"),
        new("1200p",   "۱۹۲۰ × ۱۲۰۰",                   1920, 1200, "نسبت ۱۶:۱۰ با وضوح Full HD در عرض"),
        new("1080p",   "۱۹۲۰ × ۱۰۸۰ (Full HD)",          1920, 1080, "بزرگ‌ترین اندازهٔ رایج — مناسب لینک سریع"),
        new("1050p",   "۱۶۸۰ × ۱۰۵۰",                   1680, 1050, "کمی کوچک‌تر از Full HD با همان خوانایی متن"),
        new("900p",    "۱۶۰۰ × ۹۰۰",                    1600, 900,  "کمی کوچک‌تر از Full HD با پهنای باند کمتر"),
        new("768p",    "۱۳۶۶ × ۷۶۸",                    1366, 768,  "اندازهٔ رایج لپ‌تاپ‌ها"),
        new("720p",    "۱۲۸۰ × ۷۲۰ (HD)",               1280, 720,  "نصف Full HD — تعادل خوب کیفیت و پهنای باند"),
        new("648p",    "۱۱۵۲ × ۶۴۸",                    1152, 648,  "روان‌تر از ۷۲۰p با افت کم در خوانایی"),
        new("576p",    "۱۰۲۴ × ۵۷۶",                    1024, 576,  "مناسب لینک‌های متوسط"),
        new("480p",    "۸۵۴ × ۴۸۰",                     854,  480,  "سبک برای لینک کند یا پردازندهٔ ضعیف"),
        new("432p",    "۷۶۸ × ۴۳۲",                     768,  432,  "برای لینک کند؛ متن هنوز خوانا می‌ماند"),
        new("360p",    "۶۴۰ × ۳۶۰",                     640,  360,  "کوچک — اتصال‌های بسیار کند"),
        new("288p",    "۵۱۲ × ۲۸۸",                     512,  288,  "حداقلِ کاربردی روی شبکهٔ خیلی ضعیف"),
        new("240p",    "۴۲۶ × ۲۴۰",                     426,  240,  "کوچک‌ترین اندازه — فقط برای دید کلی صفحه"),
    };

    /// <summary>
    /// Scale is the fraction of full resolution, so 0.5 halves each side. MaxBitrate is in bits;
    /// for example, 6_000_000 backs the 6 Mbit label.
    /// </summary>
    private sealed record QualityPreset(string Id, string Label, double Scale, long MaxBitrate, string Description);

    /// <summary>
    /// Ordered from best to smallest. "ultra" and "auto" carry identical Scale and MaxBitrate
    /// values and differ only by Id.
    /// </summary>
    private static readonly QualityPreset[] QualityPresets =
    {
        new("ultra",   "حداکثر — ۱۰۰٪، ۲۰ مگابیت",        1.0,   20_000_000, "اندازه‌ی کامل صفحه، بیت‌ریت بالا (شبکه‌ی محلی یا سریع)"),
        new("auto",    "خودکار — ۱۰۰٪، ۲۰ مگابیت",        1.0,   20_000_000, "اندازه‌ی کامل صفحه، بیت‌ریت کامل (پیش‌فرض؛ نشست با ۲۰ مگابیت و ۳۰ فریم باز می‌شود)"),
        new("high",    "بالا — ۷۵٪، ۶ مگابیت",           0.75,  6_000_000,  "کمی کوچک‌تر، پهنای باند بسیار کمتر"),
        new("medium",  "متوسط — ۵۰٪، ۳ مگابیت",          0.5,   3_000_000,  "نصف رزولوشن — مناسب لینک‌های کند"),
        new("low",     "کم — ۳۳٪، ۱.۵ مگابیت",          0.33,  1_500_000,  "یک‌سوم رزولوشن — پردازنده یا لینک ضعیف"),
        new("verylow", "خیلی کم — ۲۵٪، ۸۰۰ کیلوبیت",    0.25,  800_000,    "یک‌چهارم رزولوشن"),
        new("minimum", "حداقل — ۱۵٪، ۴۰۰ کیلوبیت",      0.15,  400_000,    "کوچک‌ترین حالت — قابل استفاده روی اتصال‌های بسیار کند"),
    };

    public async ValueTask DisposeAsync()
    {
        // Set first, so handlers that check _disposed, such as RetryFilePathAsync, stop doing work
        // while teardown proceeds.
        _disposed = true;
        // The window is removed from the tab manager only if one was registered for this page.
        if (_windowId is { } wid)
        {
            await TabManager.RemoveWindowAsync(wid);
        }
        SystemKeyInterceptor.KeyEventCaptured -= OnKeyEventCaptured;
        SystemKeyInterceptor.SystemKeyIntercepted -= OnSystemKeyIntercepted;
        SystemKeyInterceptor.LayoutChanged -= OnKeyboardLayoutChanged;
        // FullCapture is turned off before the hook is uninstalled, so system keys are no longer
        // captured for this page.
        SystemKeyInterceptor.FullCapture = false;
        SystemKeyInterceptor.Uninstall();

        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        // The poll token is cancelled before the timer and token source are disposed, and both
        // fields are nulled so later checks see them as gone.
        _filePollCts?.Cancel();
        _filePollTimer?.Dispose();
        _filePollTimer = null;
        _filePollCts?.Dispose();
        _filePollCts = null;
        _viewerFileCts.Cancel();
        _viewerFileCts.Dispose();

        TabManager.OnTabsChanged -= HandleTabsChanged;
        TabManager.OnActiveTabChanged -= HandleActiveTabChanged;
        SessionManager.OnFullReconnectNeeded -= HandleFullReconnectNeeded;
        SessionManager.OnSessionEnded -= HandleSessionEnded;
        // Session events were hooked only on a live session. A null _activeSession has nothing to
        // detach.
        if (_activeSession != null)
        {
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
        }

        _tabDragRef?.Dispose();
        _loggerDotNetRef?.Dispose();

        if (_inputRouter is not null)
        {
            _inputRouter.OnCtrlAltDelRequested -= HandleCtrlAltDelFromRouter;
            _inputRouter.OnClipboardPasteRequested -= HandleClipboardPasteFromRouter;
            _inputRouter.OnLockChanged -= HandleLockChangedFromRouter;
            // Clearing the router's session stops it from forwarding input into a session this
            // page no longer owns.
            _inputRouter.SetActiveSession(null);
        }

        // The JS side may already be unreachable during teardown. Every failure is swallowed so
        // disposal always runs to the end.
        try { await JSRuntime.InvokeVoidAsync("Priretec.RDNetBar.detach"); }
        catch (JSDisconnectedException) { }
        catch { }

        // Only a tab-drag helper that was initialized is disposed.
        if (_tabDragInitialized)
        {
            try { await JSRuntime.InvokeVoidAsync("Priretec.RDTabDrag.dispose"); }
            catch (JSDisconnectedException) { }
            catch { }
        }
    }

    /// <summary>
    /// Retries the direct file path at most once at a time, guarded by _filePathRetryRunning. The
    /// session is captured up front so a tab switch during the await does not redirect the call.
    /// Both outcomes and any exception end in a toast.
    /// </summary>
    private async Task RetryFilePathAsync()
    {
        if (_disposed || _filePathRetryRunning) return;
        var session = _activeSession;
        if (session == null) return;

        _filePathRetryRunning = true;
        // Renders before the await so the UI shows the retry as running.
        StateHasChanged();
        try
        {
            var restored = await session.RetryDirectConnectionAsync();
            if (!restored)
            {
                ShowToast("مسیر مستقیم برقرار نشد — دکمه را دوباره بزنید یا اتصال را بررسی کنید");
            }
            else
            {
                ShowToast("مسیر مستقیم برقرار شد — انتقال فایل ادامه می‌یابد");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "File-path direct retry failed");
            ShowToast("تلاش برای مسیر مستقیم ناموفق بود");
        }
        finally
        {
            _filePathRetryRunning = false;
            // Refreshes from the current _activeSession, not the captured one, so the list matches
            // whichever tab is now shown.
            RefreshClipboardDownloads(_activeSession);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Pause, resume and cancel share one pattern: with no session the call is skipped, but the
    /// list is still refreshed and re-rendered.
    /// </summary>
    private void PauseClipboardDownload(Guid downloadId)
    {
        var s = _activeSession;
        s?.PauseClipboardDownload(downloadId);
        RefreshClipboardDownloads(s);
        StateHasChanged();
    }

    private void ResumeClipboardDownload(Guid downloadId)
    {
        var s = _activeSession;
        s?.ResumeClipboardDownload(downloadId);
        RefreshClipboardDownloads(s);
        StateHasChanged();
    }

    private void CancelClipboardDownload(Guid downloadId)
    {
        var s = _activeSession;
        s?.CancelClipboardDownload(downloadId);
        RefreshClipboardDownloads(s);
        StateHasChanged();
    }

    /// <summary>
    /// Sends one user-picked file over the TCP file link, with the viewer as the sender. The menu
    /// closes first. A missing file session or a disabled send shows a "not ready" toast, while a
    /// send already in progress returns silently.
    /// </summary>
    private async Task SendFileToPeerAsync()
    {
        _activeMenu = null;
        if (_activeSession?.TcpFileLink?.Session is not { } tcpFileSession || !TcpFileSendEnabled)
        {
            ShowToast("کانال فایل هنوز آماده نیست. چند لحظه صبر کنید و دوباره تلاش کنید.");
            return;
        }

        if (_tcpFileSendRunning) return;

        // A null result means the picker was dismissed, so nothing is sent and the running flag is
        // never set.
        var file = await FilePicker.Default.PickAsync();
        if (file == null) return;

        // TCP file transfer: the viewer is the sender.
        _tcpFileSendRunning = true;
        StateHasChanged();
        try
        {
            await tcpFileSession.SendFileAsync(file.FullPath, _viewerFileCts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "TCP file: viewer send failed for {File}", file.FullPath);
            ShowToast("ارسال فایل ناموفق بود: " + ex.Message);
        }
        finally
        {
            _tcpFileSendRunning = false;
            // The flag is cleared whatever the outcome, and the transfer list is rebuilt through
            // SafeInvoke.
            SafeInvoke(RefreshTcpTransfers);
        }
    }

    /// <summary>
    /// The pending dialog is cleared before the await, so it closes even when there is no session
    /// or the reject call fails.
    /// </summary>
    private async Task RejectFileTransfer(Guid transferId)
    {
        var session = _activeSession?.TcpFileLink?.Session;
        _pendingFileTransfer = null;
        _showFileTransferDialog = false;
        if (session != null)
        {
            try
            {
                await session.RejectTransferAsync(transferId, "Rejected by user", _viewerFileCts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: viewer reject failed for {TransferId}", transferId);
            }
        }
        StateHasChanged();
    }

    private void DismissFileTransfer(Guid transferId)
    {
        // Dismisses the transfer and rebuilds the snapshot at once. With no session the list
        // becomes empty.
        _activeSession?.TcpFileLink?.Session?.DismissTransfer(transferId);
        _tcpFileTransfers = _activeSession?.TcpFileLink?.Session?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
        StateHasChanged();
    }

    /// <summary>
    /// Shows the incoming dialog only for a pending receive whose TransferId differs from
    /// _lastIncomingShown, so the same transfer does not prompt twice.
    /// </summary>
    private bool IsIncomingFileDialogVisible(FileTransferState t) =>
        t.Direction == FileTransferDirection.Receive &&
        t.Status == FileTransferStatus.Pending &&
        t.TransferId != _lastIncomingShown;

    private async Task OnPasteClick()
    {
        await OnClipboardPaste();
    }

    /// <summary>
    /// Produces the same rebuild as DismissFileTransfer. A missing link or session yields an empty
    /// list instead of null.
    /// </summary>
    private void RefreshTcpTransfers()
    {
        _tcpFileTransfers = _activeSession?.TcpFileLink?.Session?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
        StateHasChanged();
    }
}
