/*
 * Code-behind for a remote-desktop home page that both hosts this machine and starts viewer
 * sessions to other machines. On first render it loads any saved reconnect data, runs the
 * video-library setup, then registers the host's ID and password hash with the signaling server.
 * That registration retries, can fall back to a temporary ID, or hands off to a background
 * recovery loop. Events from the signaling client, session managers and setup service reach the UI
 * through OnUi, which drops work once the page is disposed. The page also joins peers after
 * license and video checks, drives screen sharing, forwards captured input over the host data
 * channel and manages TCP file transfers.
 */
using Priretec.RD.Common.Protocol;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Client.Core.Video;
using Priretec.RD.App.Components.Shared;
using Priretec.RD.App.Components.FileTransfer;
using Priretec.RD.License;
using Priretec.RD.Platform.Windows.ScreenCapture;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using System.Reflection;
using System.Text.Json;

namespace Priretec.RD.App.Components.Pages;

public partial class Home : IAsyncDisposable
{
    /// <summary>
    /// Blazor fills these injected services after construction, so none of them can be used in the
    /// constructor; the null! defaults only silence nullability warnings.
    /// </summary>
    [Inject] private FFmpegSetupService FFmpegSetup { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private ViewerTabManager TabManager { get; set; } = null!;
    [Inject] private HostSessionManager HostSessionManager { get; set; } = null!;
    [Inject] private ViewerSessionManager ViewerSessionManager { get; set; } = null!;
    [Inject] private NetworkConfigService NetworkConfig { get; set; } = null!;
    [Inject] private FileLoggerService FileLogger { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private ILogger<Home> Logger { get; set; } = null!;
    [Inject] private ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private CanvasRenderingService CanvasRenderer { get; set; } = null!;
    [Inject] private SignalingClient SignalingClient { get; set; } = null!;

    /// <summary>
    /// Keeps only the part of the informational version before any '+' build metadata. For example
    /// "1.4.2+abc" becomes "1.4.2". When the attribute is missing, the value is "0.0.0".
    /// </summary>
    private static readonly string Version =
        typeof(Home).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.0.0";

    // Debug flag for dev panel visibility
    private readonly bool _showDebugTools = true; // Always available for debugging

    /// <summary>
    /// Drives the status shown by the page. UI handlers write it, and the diagnostics poll reads it
    /// from a thread-pool thread to decide whether to poll.
    /// </summary>
    private ConnectionState connectionState = ConnectionState.Disconnected;
    /// <summary>
    /// Empty until StartSession assigns the stable, saved or temporary ID. StopSession clears it
    /// again.
    /// </summary>
    private string clientId = "";
    private string password = ""; // Plain password for display (current session only; may be generated)
    private string passwordHash = ""; // Hashed for registration
    private string targetId = "";
    private string targetPassword = "";
    // Placeholder and length hint for the peer ID input.
    private string _idPlaceholder = "شناسه‌ی ۱۰ رقمی";
    private string _idMaxLength = "10";
    /// <summary>
    /// Text being edited in the password field. It is separate from password, so cancelling an edit
    /// leaves the registered password untouched.
    /// </summary>
    private string _passwordDraft = "";
    private bool _editingPassword;
    /// <summary>
    /// True while ApplyPasswordAsync is re-registering. BeginPasswordEdit and SavePasswordAsync
    /// return early while it is set, so a second save cannot start in the middle.
    /// </summary>
    private bool _savingPassword;
    /// <summary>
    /// Loaded on first render and consumed by StartSession, which sets it back to null. Any later
    /// start therefore uses the installation's stable identity.
    /// </summary>
    private ReconnectCredentials.ReconnectResult? _pendingReconnect;
    private string _joinInfoBacking = "";
    /// <summary>
    /// Only a non-empty value arms the dismiss countdown. Setting the notice to "" clears it
    /// without touching the timer.
    /// </summary>
    private string _joinInfo
    {
        get => _joinInfoBacking;
        set
        {
            _joinInfoBacking = value;
            if (!string.IsNullOrEmpty(value)) ScheduleNoticeAutoDismiss();
        }
    }
    private IReadOnlyList<DiagIssue> _hostDiag = Array.Empty<DiagIssue>();
    private string _errorMessage = "";

    /// <summary>
    /// Auto-clears a displayed notice after its configured time. Showing a notice
    /// resets the countdown; dispose cancels it. Lifecycle lives in
    /// <see cref="NoticeAutoDismiss"/>, not here.
    /// </summary>
    private readonly NoticeAutoDismiss _noticeAutoDismiss;

    /// <summary>
    /// A field initializer cannot refer to the instance method OnNoticeTimerElapsed, so the dismiss
    /// helper is built here. It therefore exists before any notice setter can arm it.
    /// </summary>
    public Home()
    {
        _noticeAutoDismiss = new NoticeAutoDismiss(OnNoticeTimerElapsed, null);
    }

    /// <summary>Arms the countdown whenever a notice is shown.</summary>
    private void ScheduleNoticeAutoDismiss() => _noticeAutoDismiss.Arm();

    /// <summary>
    /// Clears all three notices together when the countdown ends. It writes the backing fields
    /// directly so the setters do not arm the countdown again. Running through OnUi marshals the
    /// work onto the renderer and skips it once the page is gone.
    /// </summary>
    private void OnNoticeTimerElapsed()
    {
        OnUi(() =>
        {
            _errorMessage = "";
            _joinInfoBacking = "";
            _hostP2pNoticeBacking = null;
        });
    }
    /// <summary>
    /// Same arming rule as _joinInfo: showing an error restarts the shared countdown, and clearing
    /// the error does not.
    /// </summary>
    private string errorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            if (!string.IsNullOrEmpty(value)) ScheduleNoticeAutoDismiss();
        }
    }
    private bool _copiedId = false;
    private bool _copiedPassword = false;
    /// <summary>
    /// Reset by the session-disposed and peer-sharing handlers and by Disconnect. This makes
    /// OnAfterRenderAsync set up the remote canvas again on its next pass.
    /// </summary>
    private bool _canvasInitialized = false;
    /// <summary>
    /// No handler resets this flag before disposal, so input capture is initialized at most once
    /// per page after it first succeeds.
    /// </summary>
    private bool _inputCaptureInitialized = false;
    /// <summary>
    /// Object references handed to the JS input and logger modules so they can call the
    /// [JSInvokable] methods below. DisposeAsync releases both.
    /// </summary>
    private DotNetObjectReference<Home>? _inputDotNetRef;
    private DotNetObjectReference<Home>? _loggerDotNetRef;
    private bool _jsLoggerInitialized = false;

    // File transfer state
    private bool _showFileTransferDialog = false;
    private FileTransferDialog.DialogMode _fileDialogMode = FileTransferDialog.DialogMode.IncomingRequest;
    private FileTransferState? _pendingFileTransfer;
    private IReadOnlyList<ResumableTransferInfo> _resumableIncoming = Array.Empty<ResumableTransferInfo>();
    private IReadOnlyList<ResumableSendInfo> _resumableOutgoing = Array.Empty<ResumableSendInfo>();
    /// <summary>
    /// Lets only one picked-file send run at a time. SendFileToPeerAsync returns early while it is
    /// set.
    /// </summary>
    private bool _tcpFileSendRunning;
    private List<FileTransferState> _tcpFileTransfers = new();
    /// <summary>
    /// One token shared by the send, accept, reject and cancel calls. DisposeAsync cancels it, so
    /// file operations still running end when the page goes away.
    /// </summary>
    private CancellationTokenSource _tcpFileCts = new();

    // Monitor picker state
    private bool _showMonitorPicker;
    private List<MonitorInfo>? _availableMonitors;
    /// <summary>
    /// The monitor preselected in the picker. StartSharingScreen sets it to the primary monitor, or
    /// to the first one listed when none is primary.
    /// </summary>
    private uint _selectedMonitorId;

    private string? _hostP2pNoticeBacking;
    /// <summary>
    /// Auto-clears the host transport notice (e.g. the relay fallback banner) like
    /// <see cref="errorMessage"/> / <see cref="_joinInfo"/>.
    /// </summary>
    private string? _hostP2pNotice
    {
        get => _hostP2pNoticeBacking;
        set
        {
            _hostP2pNoticeBacking = value;
            if (!string.IsNullOrEmpty(value)) ScheduleNoticeAutoDismiss();
        }
    }
    /// <summary>
    /// These read HostSessionManager on every access, so each render shows the manager's current
    /// values without copying them.
    /// </summary>
    private bool _isSharingScreen => HostSessionManager.IsSharingScreen;
    private bool _peerIsSharingScreen => HostSessionManager.IsPeerSharingScreen;
    private bool _dataChannelReady => HostSessionManager.IsDataChannelReady;
    /// <summary>
    /// Chooses the diagnostics poll interval. It is refreshed when the session becomes active and
    /// on every poll.
    /// </summary>
    private bool _waitingForPicture;

    /// <summary>Diagnostics refresh state while the host view is shown.</summary>
    private PeriodicTimer? _diagTimer;
    /// <summary>
    /// Cancelled and disposed in DisposeAsync. Cancelling it makes the poll's Task.Delay throw,
    /// which ends the loop.
    /// </summary>
    private CancellationTokenSource? _diagCts;

    /// <summary>
    /// Blocks every ordinary UI mutation once the page is gone. Background callbacks run on
    /// threads InvokeAsync can legitimately refuse.
    /// </summary>
    private bool _homeDisposed;

    /// <summary>
    /// Host signaling recovery: while the server is unreachable the host keeps retrying the
    /// original registration (ID and password untouched) on the configured reconnect
    /// schedule. The flag guards against overlapping loops; the intent flag stops retries
    /// after the user leaves the reachable state (stop hosting / password change).
    /// </summary>
    private int _signalingRecoveryRunning;
    /// <summary>
    /// Volatile because UI code writes it and the recovery loop reads it after awaits that may
    /// resume on other threads.
    /// </summary>
    private volatile bool _hostWantsToBeReachable;

    /// <summary>
    /// Set when the first registration of a run failed. The recovery loop then initialises
    /// the host session manager once registration succeeds. See
    /// <see cref="SignalingStartupRecovery"/>.
    /// </summary>
    private int _startupRegistrationPending;

    /// <summary>
    /// With no password, the hint says the request goes to the host and the link opens after the
    /// host approves. With a password, it says a correct password connects without approval.
    /// </summary>
    private string PasswordHint => string.IsNullOrWhiteSpace(targetPassword)
        ? "بدون رمز: درخواست به میزبان ارسال می‌شود و پس از تایید او اتصال برقرار می‌شود."
        : "با رمز: در صورت صحیح بودن رمز، اتصال بدون نیاز به تایید میزبان برقرار می‌شود.";

    /// <summary>Runs a UI update on the renderer, ignoring it once the page is gone.</summary>
    private void OnUi(Action work)
    {
        // Disposal is checked here and again inside the queued callback, because the page can be
        // disposed between queuing the work and running it.
        if (_homeDisposed) return;
        try
        {
            // The returned task is discarded. Errors thrown by the work are logged inside the
            // callback, and the catches below swallow the exceptions InvokeAsync throws once the
            // renderer is gone.
            _ = InvokeAsync(() =>
            {
                if (_homeDisposed) return;
                try
                {
                    work();
                    StateHasChanged();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Home UI update failed");
                }
            });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Clamps the setup fraction into [0, 1] before scaling. For example, 0.456 becomes 45.6 and
    /// rounds to 46, and any value above 1 shows as 100.
    /// </summary>
    private int ProgressPercent => (int)Math.Round(Math.Clamp(FFmpegSetup.Fraction, 0d, 1d) * 100d);

    private string ProgressBarClass => FFmpegSetup.HasFailed ? "setup-progress-bar failed" : "setup-progress-bar";

    /// <summary>
    /// Any state not listed here, including future ones, shows as "pending". The same rule holds
    /// for the glyph mapping below.
    /// </summary>
    private static string StepClass(FFmpegSetupState state) => state switch
    {
        FFmpegSetupState.Done => "done",
        FFmpegSetupState.Active => "active",
        FFmpegSetupState.Failed => "failed",
        FFmpegSetupState.Skipped => "skipped",
        _ => "pending",
    };

    private static string StepGlyph(FFmpegSetupState state) => state switch
    {
        FFmpegSetupState.Done => "✓",
        FFmpegSetupState.Active => "…",
        FFmpegSetupState.Failed => "!",
        FFmpegSetupState.Skipped => "–",
        _ => "•",
    };

    /// <summary>
    /// A failure or exception in the video setup is logged and does not stop hosting. The host
    /// still registers so it can be reached without the video libraries.
    /// </summary>
    private async Task RunStartupSequenceAsync()
    {
        try
        {
            await FFmpegSetup.EnsureAsync(false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "FFmpeg setup threw; continuing without it");
        }

        // Stops here if the page was disposed while setup ran, so no registration starts for a
        // page that no longer exists.
        if (_homeDisposed) return;

        // A saved reconnect starts the retrying variant without awaiting it. A normal start is
        // awaited once.
        if (_pendingReconnect is not null)
            _ = StartSessionWithRetryAsync();
        else
            await StartSession();
    }

    private async Task RetryFfmpegSetupAsync()
    {
        // Ignores the click while setup is already running. Otherwise PrepareRetry resets the
        // setup state, and the run starts again after a short pause.
        if (FFmpegSetup.IsRunning) return;
        FFmpegSetup.PrepareRetry();
        try
        {
            await Task.Delay(350);
            await FFmpegSetup.EnsureAsync(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "FFmpeg setup retry failed");
        }
    }

    private void DismissFfmpegSetup() => FFmpegSetup.Dismiss();

    /// <summary>
    /// The empty work item is enough, because OnUi calls StateHasChanged after it and so re-renders
    /// the setup progress.
    /// </summary>
    private void HandleFfmpegSetupChanged() => OnUi(() => { });

    private string HostMediaStatusText()
    {
        // A confirmed flag on the manager wins over the phase mapping. The mapped phases then
        // cover cases from unavailable (with a reason text appended) through negotiating, and any
        // unmapped phase shows the generic "establishing connection" text.
        if (HostSessionManager.IsMediaConfirmed) return "متصل (تصویر تایید شد)";

        return MediaPhaseMap.From(HostSessionManager.MediaState) switch
        {
            MediaDisplayPhase.Confirmed => "متصل (تصویر تایید شد)",
            MediaDisplayPhase.Unavailable => "رسانه در دسترس نیست — " + TransportReasonText.Describe(HostSessionManager.MediaReason),
            MediaDisplayPhase.AwaitingFrame => "هماهنگی برقرار است؛ منتظر تایید فریم واقعی…",
            MediaDisplayPhase.Negotiating => "در حال مذاکره مسیر رسانه…",
            MediaDisplayPhase.Unconfirmed => "هماهنگی برقرار است، تصویر تایید نشده",
            _ => "در حال برقراری اتصال…",
        };
    }

    protected override void OnInitialized()
    {
        // The named handlers are unsubscribed again in DisposeAsync. The lambda handlers all route
        // through OnUi, which turns them into no-ops after disposal.
        SignalingClient.OnDisconnected += HandleDisconnected;
        SignalingClient.OnError += HandleError;
        HostSessionManager.OnStateChanged += state => OnUi(() =>
        {
            connectionState = state;
            // Refreshing the waiting flag as soon as the session becomes active lets the next poll
            // delay use the 400 ms interval without waiting for a slow poll first.
            if (state == ConnectionState.SessionActive)
                _waitingForPicture = HostSessionManager.IsWaitingForPicture;
        });
        HostSessionManager.OnIncomingConnection += _ => OnUi(() => connectionState = ConnectionState.Connecting);
        HostSessionManager.OnError += msg => OnUi(() => errorMessage = msg);
        HostSessionManager.OnInfo += msg => OnUi(() => _hostP2pNotice = msg);
        HostSessionManager.OnSessionReady += () => OnUi(() => { });
        // Dropping the canvas flag when the session ends or the peer's sharing state changes makes
        // OnAfterRenderAsync create the canvas again for the new video stream.
        HostSessionManager.OnSessionDisposed += () => OnUi(() => _canvasInitialized = false);
        HostSessionManager.OnPeerSharingChanged += () => OnUi(() => _canvasInitialized = false);
        HostSessionManager.OnTcpFileTransferChanged += HandleTcpFileTransferChanged;
        HostSessionManager.OnTcpFileIncomingRequest += HandleTcpFileIncomingRequest;
        ViewerSessionManager.OnConnectionFailed += HandleViewerConnectionFailed;
        ViewerSessionManager.OnRequestDelivered += HandleRequestDelivered;
        FFmpegSetup.Changed += HandleFfmpegSetupChanged;

        // Poll connection diagnostics while a session is shown; faster while waiting for the picture.
        _diagCts = new CancellationTokenSource();
        var diagToken = _diagCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!diagToken.IsCancellationRequested)
                {
                    // While waiting for the first picture the loop polls every 400 ms, otherwise
                    // every 3000 ms. Cancelling the token throws OperationCanceledException out of
                    // the delay, which ends the loop quietly.
                    await Task.Delay(_waitingForPicture ? 400 : 3000, diagToken).ConfigureAwait(false);
                    if (_homeDisposed || connectionState != ConnectionState.SessionActive) continue;

                    var waiting = HostSessionManager.IsWaitingForPicture;
                    var diag = HostSessionManager.GetConnectionDiagnostics();
                    await InvokeAsync(() =>
                    {
                        if (_homeDisposed) return;
                        var changed = waiting != _waitingForPicture;
                        _waitingForPicture = waiting;
                        if (!DiagEquals(_hostDiag, diag))
                        {
                            _hostDiag = diag;
                            changed = true;
                        }
                        if (changed) StateHasChanged();
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Host diagnostics poll stopped");
            }
        });
    }

    /// <summary>
    /// Two lists count as equal only when they have the same length and each pair at the same index
    /// compares equal with ==. Reordering the same issues therefore counts as a change.
    /// </summary>
    private static bool DiagEquals(IReadOnlyList<DiagIssue> a, IReadOnlyList<DiagIssue> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First == p.Second);

    /// <summary>
    /// The notice is rewritten only for the approval flow. The delivered ID must match the current
    /// target, a join notice must still be showing and no password must have been entered. The new
    /// text says the request reached the peer and is waiting for acceptance.
    /// </summary>
    private void HandleRequestDelivered(string peerId)
    {
        OnUi(() =>
        {
            if (peerId == targetId && !string.IsNullOrEmpty(_joinInfo) && string.IsNullOrWhiteSpace(targetPassword))
                _joinInfo = "درخواست به " + peerId + " ارسال شد — منتظر پذیرش میزبان...";
        });
    }

    private void HandleViewerConnectionFailed(string peerId, string message)
    {
        OnUi(() =>
        {
            // An empty peer ID is treated as a general failure: it clears the join notice and
            // shows only the translated message, without naming a peer.
            if (peerId == targetId || string.IsNullOrEmpty(peerId)) _joinInfo = "";
            errorMessage = string.IsNullOrEmpty(peerId)
                ? PersianText.T(message)
                : "اتصال به «" + peerId + "» برقرار نشد: " + PersianText.T(message);
        });
    }

    /// <summary>
    /// The first render loads the reconnect data and starts the startup sequence without awaiting
    /// it, so rendering is not held up by setup or registration. The JS logger is set up once.
    /// Every render then checks whether the remote canvas needs creating.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _pendingReconnect = ReconnectCredentials.Load();
            if (_pendingReconnect is not null)
                Logger.LogInformation("Found valid reconnect data for ID: {Id}", _pendingReconnect.ClientId);
            _ = RunStartupSequenceAsync();
        }

        if (firstRender && !_jsLoggerInitialized)
        {
            try
            {
                _loggerDotNetRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("Priretec.RDLogger.initialize", _loggerDotNetRef);
                _jsLoggerInitialized = true;
                Logger.LogInformation("JS Logger initialized - log file: {Path}", FileLogger.LogFilePath);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to initialize JS logger");
            }
        }

        // If creation throws, the canvas flag stays false, so the setup is tried again on the next
        // render while the peer is still sharing.
        if (_peerIsSharingScreen && connectionState == ConnectionState.SessionActive && !_canvasInitialized)
        {
            try
            {
                await CanvasRenderer.InitializeAsync("remoteCanvas");
                _canvasInitialized = true;
                Logger.LogInformation("Canvas initialized for video rendering");

                if (!_inputCaptureInitialized)
                {
                    _inputDotNetRef = DotNetObjectReference.Create(this);
                    var success = await JSRuntime.InvokeAsync<bool>(
                        "Priretec.RDInput.initialize", "remoteCanvas", _inputDotNetRef, new { isViewer = false });
                    _inputCaptureInitialized = success;
                    if (success)
                        await JSRuntime.InvokeVoidAsync("Priretec.RDInput.setActiveSession", "host");
                    Logger.LogInformation("Input capture initialized: {Success}", success);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to initialize canvas/input");
            }
        }
    }

    private string TcpFileLinkStatusText
    {
        get
        {
            var link = HostSessionManager.TcpFileLink;
            // With no link yet the text says "preparing". Otherwise a "direct" or "relay" path
            // label is shown next to the connected state, and any state not listed shows as
            // "closed".
            if (link == null) return "کانال فایل (TCP): در حال آماده‌سازی…";

            var path = link.LinkKind == TcpFileLinkKind.Direct ? "مستقیم" : "رله";
            return link.LinkState switch
            {
                TcpFileLinkState.Connected => "کانال فایل (TCP): متصل — مسیر " + path,
                TcpFileLinkState.Connecting => "کانال فایل (TCP): در حال اتصال…",
                TcpFileLinkState.Authenticating => "کانال فایل (TCP): در حال احراز هویت…",
                TcpFileLinkState.Reconnecting => "کانال فایل (TCP): در حال اتصال مجدد…",
                TcpFileLinkState.Failed => "کانال فایل (TCP): خطا — اتصال فایل برقرار نشد",
                _ => "کانال فایل (TCP): بسته",
            };
        }
    }

    /// <summary>
    /// Sending is allowed only while the link is Connected. A missing link gives null, which also
    /// compares as false.
    /// </summary>
    private bool TcpFileSendEnabled => HostSessionManager.TcpFileLink?.LinkState == TcpFileLinkState.Connected;

    private void RefreshTcpFileTransfers()
    {
        // Copies the session's display list into a new list, so rendering does not enumerate the
        // session's collection. With no file session the list is empty.
        _tcpFileTransfers = HostSessionManager.TcpFileSession?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
    }

    private void HandleTcpFileTransferChanged(FileTransferState state) => OnUi(RefreshTcpFileTransfers);

    /// <summary>
    /// An incoming request refreshes the list and opens the dialog in request mode with that
    /// transfer as the pending one.
    /// </summary>
    private void HandleTcpFileIncomingRequest(FileTransferState state) => OnUi(() =>
    {
        RefreshTcpFileTransfers();
        _pendingFileTransfer = state;
        _fileDialogMode = FileTransferDialog.DialogMode.IncomingRequest;
        _showFileTransferDialog = true;
    });

    /// <summary>
    /// This runs from a UI event on the renderer, so it calls StateHasChanged directly rather than
    /// going through OnUi. Resumable entries are re-read from the store each time the dialog opens.
    /// </summary>
    private void ShowTransfersDialog()
    {
        RefreshTcpFileTransfers();
        _resumableIncoming = ResumableTransferStore.ListIncoming();
        _resumableOutgoing = ResumableTransferStore.ListOutgoing();
        _fileDialogMode = FileTransferDialog.DialogMode.ActiveTransfers;
        _showFileTransferDialog = true;
        StateHasChanged();
    }

    /// <summary>
    /// Needs a live file session, otherwise it shows an error. A failed resume also shows the
    /// error, and in both outcomes the list and the outgoing resumable entries are re-read
    /// afterwards.
    /// </summary>
    private async Task ResumeSendAfterRestartAsync(Guid fileId)
    {
        var session = HostSessionManager.TcpFileSession;
        if (session == null)
        {
            OnUi(() => errorMessage = "برای ادامهٔ ارسال باید کانال فایل متصل باشد");
            return;
        }

        try
        {
            await session.ResumeSendAsync(fileId, default);
        }
        catch (Exception ex)
        {
            OnUi(() => errorMessage = "ادامهٔ ارسال ممکن نشد: " + ex.Message);
        }

        OnUi(() =>
        {
            RefreshTcpFileTransfers();
            _resumableOutgoing = ResumableTransferStore.ListOutgoing();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Uses the current host session rather than the TCP file session, and does nothing when no
    /// session exists.
    /// </summary>
    private async Task RequestReceiveResumeAsync((Guid FileId, long Offset) request)
    {
        var session = HostSessionManager.CurrentSession;
        if (session == null) return;
        await session.RequestFileResumeAsync(request.FileId, request.Offset, default);
    }

    private void CloseFileTransferDialog()
    {
        _showFileTransferDialog = false;
        _pendingFileTransfer = null;
        StateHasChanged();
    }

    private void SendClipboardFiles()
    {
        var session = HostSessionManager.CurrentSession;
        if (session == null)
        {
            OnUi(() => errorMessage = "برای ارسال فایل باید یک نشست فعال باشد");
            return;
        }

        // Asks the session to announce the clipboard's file list at once. When the file path is
        // not direct, a notice says the files are held and will be announced once a direct path is
        // up.
        session.PushClipboardFilesNow();
        Logger.LogInformation("Host: clipboard file list push requested on demand (direct file path={Direct})", session.FilePathIsDirect);
        if (!session.FilePathIsDirect)
            OnUi(() => errorMessage = "انتقال فایل فقط روی مسیر مستقیم انجام می‌شود — فایل‌ها نگه داشته شدند و پس از برقراری مسیر مستقیم اعلام می‌شوند");
    }

    /// <summary>
    /// Checks run in order: the link must be ready, no other send may be running, and the user must
    /// pick a file. The running flag is set only after a file is picked, so dismissing the picker
    /// leaves it clear.
    /// </summary>
    private async Task SendFileToPeerAsync()
    {
        var session = HostSessionManager.TcpFileSession;
        if (session == null || !TcpFileSendEnabled)
        {
            OnUi(() => errorMessage = "کانال فایل هنوز آماده نیست. چند لحظه صبر کنید و دوباره تلاش کنید.");
            return;
        }
        if (_tcpFileSendRunning) return;

        var picked = await FilePicker.Default.PickAsync();
        if (picked == null) return;

        _tcpFileSendRunning = true;
        RefreshTcpFileTransfers();
        StateHasChanged();
        try
        {
            await session.SendFileAsync(picked.FullPath, _tcpFileCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "TCP file: send failed for {File}", picked.FullPath);
            OnUi(() => errorMessage = "ارسال فایل ناموفق بود: " + ex.Message);
        }
        finally
        {
            // The finally block clears the flag on success, cancellation and failure alike, so a
            // failed send never blocks the next one.
            _tcpFileSendRunning = false;
            OnUi(RefreshTcpFileTransfers);
        }
    }

    /// <summary>
    /// The mode switches to the transfers list before the await, so the dialog shows progress
    /// instead of the request. Only the folder of the chosen path reaches the session; for example
    /// "D:\\Files\\a.zip" passes "D:\\Files".
    /// </summary>
    private async Task AcceptFileTransfer((Guid TransferId, string SavePath) args)
    {
        var session = HostSessionManager.TcpFileSession;
        _pendingFileTransfer = null;
        _fileDialogMode = FileTransferDialog.DialogMode.ActiveTransfers;
        if (session != null)
        {
            // A save path with no folder part, such as "report.pdf", falls back to the default
            // download folder (Downloads, else the Desktop; the Desktop is empty on Linux).
            var directory = Path.GetDirectoryName(args.SavePath);
            if (string.IsNullOrEmpty(directory))
                directory = ClipboardFileDownloader.DefaultDirectory();
            try
            {
                await session.AcceptTransferAsync(args.TransferId, directory, _tcpFileCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: accept failed for {TransferId}", args.TransferId);
                errorMessage = "پذیرش فایل ناموفق بود: " + ex.Message;
            }
        }
        RefreshTcpFileTransfers();
        StateHasChanged();
    }

    /// <summary>
    /// The dialog closes before the reject message is sent. Failures are only logged, because the
    /// user has already dismissed the request.
    /// </summary>
    private async Task RejectFileTransfer(Guid transferId)
    {
        var session = HostSessionManager.TcpFileSession;
        _pendingFileTransfer = null;
        _showFileTransferDialog = false;
        if (session != null)
        {
            try
            {
                await session.RejectTransferAsync(transferId, "Rejected by user", _tcpFileCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: reject failed for {TransferId}", transferId);
            }
        }
        RefreshTcpFileTransfers();
        StateHasChanged();
    }

    /// <summary>
    /// Asks the file session to dismiss that entry, then rebuilds the displayed list from the
    /// session.
    /// </summary>
    private void DismissFileTransfer(Guid transferId)
    {
        HostSessionManager.TcpFileSession?.DismissTransfer(transferId);
        RefreshTcpFileTransfers();
        StateHasChanged();
    }

    /// <summary>
    /// Errors while cancelling are only logged. The list is refreshed either way to show whatever
    /// state the session now reports.
    /// </summary>
    private async Task CancelFileTransfer(Guid transferId)
    {
        var session = HostSessionManager.TcpFileSession;
        if (session != null)
        {
            try
            {
                await session.CancelTransferAsync(transferId, _tcpFileCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: cancel failed for {TransferId}", transferId);
            }
        }
        RefreshTcpFileTransfers();
        StateHasChanged();
    }

    private async Task RecoverNegotiationAfterSignalingReturnAsync()
    {
        try
        {
            // Does nothing without a live session. Otherwise it asks both ends to try the direct
            // path again, because negotiation could not proceed while signaling was down.
            if (HostSessionManager.CurrentSession is not { } session || _homeDisposed) return;
            Logger.LogInformation("[SIGNAL] Signaling returned with a live session — asking both ends to re-negotiate the direct path");
            await session.RetryDirectConnectionAsync();
        }
        catch (Exception ex)
        {
            // The relay path keeps running; nothing the user can do from here.
            Logger.LogWarning(ex, "[SIGNAL] Post-signaling negotiation recovery failed — session stays on its current path");
        }
    }

    private async Task RecoverSignalingAsync()
    {
        // CompareExchange sets the flag to 1 only when it was 0. Any caller that finds a loop
        // already running returns at once, so at most one recovery loop runs.
        if (Interlocked.CompareExchange(ref _signalingRecoveryRunning, 1, 0) != 0) return;

        // The configured reconnect schedule, adjusted when the startup registration is still pending.
        var configured = SignalingReconnectPolicy.From(NetworkConfig.Effective.Signaling);
        var startupPending = Volatile.Read(ref _startupRegistrationPending) == 1;
        var policy = SignalingStartupRecovery.PolicyFor(configured, startupPending);
        try
        {
            var attempt = 0;
            while (!policy.IsExhausted(attempt))
            {
                // The intent and disposal checks run both before and after the wait. Stopping
                // hosting or leaving the page during a delay therefore ends the loop without one
                // more registration attempt.
                if (_homeDisposed || !_hostWantsToBeReachable) break;
                var wait = policy.NextDelayMs(attempt);
                Logger.LogInformation(
                    "[SIGNAL] Signaling recovery attempt {Attempt} in {Wait:F1}s (schedule={Policy})",
                    attempt + 1, wait / 1000.0, policy);
                await Task.Delay((int)wait);
                if (_homeDisposed || !_hostWantsToBeReachable) break;

                // Retries the current ID and hash unchanged. A temporary ID chosen by StartSession
                // is therefore what comes back online, not the stable one.
                var (ok, reason) = await TryConnectAndRegisterAsync(clientId, passwordHash);
                if (!ok)
                {
                    Logger.LogWarning(
                        "Signaling recovery attempt {Attempt} failed: {Reason} (reason={Code})",
                        attempt + 1, reason, "SIGNALING_RECONNECT");
                    // Only failed attempts advance the counter, and the policy decides from that
                    // count when the schedule is used up.
                    attempt++;
                    continue;
                }

                Logger.LogInformation(
                    "Signaling recovered on attempt {Attempt} — ID {Id} is online again",
                    attempt + 1, clientId);
                // Exchange reads and clears the pending flag in one step, so the host manager is
                // initialised exactly once after a registration that failed at startup.
                var needsHostInit = Interlocked.Exchange(ref _startupRegistrationPending, 0) == 1;
                OnUi(() =>
                {
                    if (_homeDisposed) return;
                    if (needsHostInit)
                    {
                        // The startup path skipped this because the first registration had failed.
                        HostSessionManager.Initialize(clientId, passwordHash, JSRuntime, false, hasPeerPassword: !string.IsNullOrEmpty(password));
                        Logger.LogInformation(
                            "Host session manager initialised after startup recovery — ID {Id}",
                            clientId);
                    }
                    connectionState = ConnectionState.Connected;
                    errorMessage = "";
                    _hostP2pNotice = "اتصال به سرور دوباره برقرار شد؛ شناسه‌ی شما آنلاین است.";
                    StateHasChanged();
                });
                // Runs after the UI update is queued. Any live session is then asked to
                // renegotiate its path now that signaling is back.
                await RecoverNegotiationAfterSignalingReturnAsync();
                return;
            }

            // Reached only when the schedule is used up. The text says the server could not be
            // reached, asks the user to check the internet, and warns that the ID stays offline to
            // peers; it is skipped if the user stopped hosting meanwhile.
            OnUi(() =>
            {
                if (_homeDisposed || !_hostWantsToBeReachable) return;
                connectionState = ConnectionState.ServerDown;
                errorMessage =
                    "اتصال به سرور برقرار نشد. اینترنت را بررسی کنید؛ تا این پیام برطرف شود، شناسه‌ی " +
                    "شما برای طرف مقابل آنلاین نیست.";
                StateHasChanged();
            });
        }
        finally
        {
            // Released in finally, so an exception in an attempt cannot leave the flag set and
            // block every later recovery.
            Interlocked.Exchange(ref _signalingRecoveryRunning, 0);
        }
    }

    /// <summary>
    /// Shows the "copied" state for 2 seconds, then clears it through OnUi so the reset is skipped
    /// if the page has gone. The password copy below follows the same pattern.
    /// </summary>
    private async Task CopySessionId()
    {
        await CopyToClipboard(clientId);
        _copiedId = true;
        StateHasChanged();
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            OnUi(() => _copiedId = false);
        });
    }

    private async Task CopyPassword()
    {
        await CopyToClipboard(password);
        _copiedPassword = true;
        StateHasChanged();
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            OnUi(() => _copiedPassword = false);
        });
    }

    /// <summary>
    /// Uses the browser clipboard API through JS interop. A failure is only logged, so callers
    /// still show their "copied" state.
    /// </summary>
    private async Task CopyToClipboard(string text)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to copy to clipboard");
        }
    }

    private async Task StartSharingScreen()
    {
        if (HostSessionManager.CurrentSession == null) return;

        // Enumerate monitors to check if there are multiple
        try
        {
            // Any enumeration failure is treated as "no list", which falls through to a single
            // share with no output chosen.
            _availableMonitors = Platform.Windows.ScreenCapture.DxgiScreenCapture.EnumerateMonitors(Logger);
        }
        catch
        {
            _availableMonitors = null;
        }

        // With more than one monitor the picker opens and the method returns. The share then
        // starts from SelectAndShareMonitor.
        if (_availableMonitors != null && _availableMonitors.Count > 1)
        {
            // Multiple monitors — show picker
            _selectedMonitorId = _availableMonitors.FirstOrDefault(m => m.IsPrimary)?.Id
                                 ?? _availableMonitors[0].Id;
            _showMonitorPicker = true;
            StateHasChanged();
            return;
        }

        // Single monitor — start capturing directly
        uint? outputIndex = _availableMonitors?.FirstOrDefault()?.Id;
        var success = await HostSessionManager.CurrentSession.StartScreenShareAsync(outputIndex);

        if (!success)
        {
            errorMessage = "شروع ضبط تصویر ناموفق بود.";
        }
        _showMonitorPicker = false;
        StateHasChanged();
    }

    private async Task SelectAndShareMonitor(uint monitorId)
    {
        if (HostSessionManager.CurrentSession == null) return;

        // The picker closes before the capture starts, so it disappears while
        // StartScreenShareAsync runs.
        _showMonitorPicker = false;
        StateHasChanged();

        var success = await HostSessionManager.CurrentSession.StartScreenShareAsync(monitorId);

        if (!success)
        {
            errorMessage = "شروع ضبط تصویر ناموفق بود.";
        }
        StateHasChanged();
    }

    private async Task StopSharingScreen()
    {
        if (HostSessionManager.CurrentSession == null) return;
        await HostSessionManager.CurrentSession.StopScreenShareAsync();
        _showMonitorPicker = false;
        StateHasChanged();
    }

    /// <summary>
    /// DEBUG: Save reconnect credentials to file for testing the reconnect flow without
    /// requiring a network interruption.
    /// </summary>
    private bool _debugCredsSaved = false;

    /// <summary>
    /// Needs an ID, a hash and a connected peer, and saves nothing if any is missing. The signaling
    /// URL comes from configuration, so the saved data matches the server this build resolves.
    /// </summary>
    private void SaveDebugReconnectCreds()
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(passwordHash) || string.IsNullOrEmpty(HostSessionManager.ConnectedPeerId))
        {
            Logger.LogWarning("Cannot save reconnect creds: missing session data");
            return;
        }

        var signalingUrl = SignalingEndpoint.Resolve(Configuration).Url;
        ReconnectCredentials.Save(
            clientId,
            passwordHash,
            HostSessionManager.ConnectedPeerId,
            signalingUrl);

        _debugCredsSaved = true;
        Logger.LogInformation("DEBUG: Saved reconnect credentials (clientId={Id}, serverUrl={Url})", clientId, signalingUrl);
        StateHasChanged();
    }

    private async Task StartSession()
    {
        try
        {
            // Reconnecting is used as the "connecting" display for the whole registration
            // sequence, including its retries.
            connectionState = ConnectionState.Reconnecting; // Show "Connecting..." status
            errorMessage = "";
            StateHasChanged();

            bool isReconnect = false;

            if (_pendingReconnect is not null)
            {
                // Reconnect path: reuse saved credentials so identity is preserved.
                clientId = _pendingReconnect.ClientId;
                passwordHash = _pendingReconnect.PasswordHash;
                // Checks the stored ID and hash pair before the reconnect path relies on it.
                PasswordHash.ValidateStoredCredential(clientId, passwordHash);
                password = "(reconnecting)"; // Not needed after registration
                isReconnect = true;
                _pendingReconnect = null; // consumed — won't be reused on next page init
                Logger.LogInformation("Reconnecting with saved credentials - ID: {Id}", clientId);
            }
            else
            {
                // Stable identity for this installation, persisted locally.
                clientId = HostIdentity.GetOrCreateId();
                password = HostIdentity.GetOrCreatePassword();
                passwordHash = PasswordHash.Compute(clientId, password);
                Logger.LogInformation("Host credentials ready - ID: {Id} (stable across restarts), password required to connect", clientId);
            }
            // Starts the direct listener with the final credentials before registration begins.
            HostSessionManager.ListenDirect(clientId, passwordHash, JSRuntime);

            // Connect to server and register ID. A handshake failure (server not reached) is
            // told apart from a refusal (ID still held on the server); both are retried a few
            // times before giving up.
            bool registered = false;
            bool serverRefused = false;
            string? lastFailure = null;
            const int maxAttempts = 4;

            // A reconnect makes only one attempt. A fresh start makes up to 4, with pauses of 4, 8
            // and 12 seconds after attempts 1, 2 and 3, about 24 seconds in all.
            for (int attempt = 1; attempt <= maxAttempts && !registered; attempt++)
            {
                errorMessage = "";
                (registered, lastFailure) = await TryConnectAndRegisterAsync(clientId, passwordHash);

                // The server is up and refused us only when it said so. "handshake: …" means
                // we never got an answer.
                serverRefused = !registered && lastFailure is not null
                                && !lastFailure.StartsWith(HandshakeFailed, StringComparison.Ordinal);

                if (registered || isReconnect || attempt == maxAttempts)
                {
                    break;
                }

                Logger.LogWarning(
                    "{What} for {Id} (attempt {Attempt}/{Max}): {Reason} — retrying",
                    serverRefused ? "Registration refused" : "Signaling handshake failed",
                    clientId, attempt, maxAttempts, lastFailure ?? "no answer");

                errorMessage = serverRefused
                    ? $"شناسه‌ی این سیستم هنوز روی سرور رزرو شده است؛ در حال تلاش مجدد ({attempt + 1} از {maxAttempts})…"
                    : $"سرور شناسایی پاسخ نداد؛ در حال تلاش مجدد ({attempt + 1} از {maxAttempts})…";
                connectionState = ConnectionState.Reconnecting;
                StateHasChanged();
                await Task.Delay(4000 * attempt);
            }

            // When the server keeps refusing the ID, continue with a temporary ID for this session.
            if (!registered && !isReconnect && serverRefused)
            {
                Logger.LogWarning(
                    "ID {Id} is already registered by another session ({Reason}) — using a temporary ID",
                    clientId, lastFailure ?? "no reason given");
                errorMessage = "شناسه‌ی اصلی در دسترس نبود؛ این نشست با شناسه‌ی موقت ادامه می‌دهد.";
                clientId = ClientCredentials.GenerateClientId();
                passwordHash = PasswordHash.Compute(clientId, password);
                (registered, lastFailure) = await TryConnectAndRegisterAsync(clientId, passwordHash);
            }

            // On success the host becomes reachable, the startup-pending flag is cleared and the
            // host manager is initialised with the credentials that actually registered.
            if (registered)
            {
                connectionState = ConnectionState.Connected;
                _hostWantsToBeReachable = true;
                Interlocked.Exchange(ref _startupRegistrationPending, 0);
                HostSessionManager.Initialize(clientId, passwordHash, JSRuntime, isReconnect,
                    hasPeerPassword: !string.IsNullOrEmpty(password));
            }
            else
            {
                // The host is not discoverable: drop the signaling link, surface the reason,
                // and hand off to the recovery loop where self-healing applies.
                connectionState = ConnectionState.Failed;
                errorMessage = serverRefused
                    ? "ثبت‌نام روی سرور ناموفق بود."
                    : $"سرور شناسایی در دسترس نبود؛ شناسه‌ی شما دستنخورده باقی مانده و اتصال بهطور خودکار دوباره تلاش می‌شود. ({lastFailure})";
                if (SignalingStartupRecovery.ShouldSelfHeal(registered, serverRefused))
                {
                    // The recovery loop initialises the host session manager once it registers.
                    Interlocked.Exchange(ref _startupRegistrationPending, 1);
                    _hostWantsToBeReachable = true;
                }
                try { await SignalingClient.DisconnectAsync(); } catch { }
                if (SignalingStartupRecovery.ShouldSelfHeal(registered, serverRefused))
                    _ = RecoverSignalingAsync();
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception leaves the host Failed with the raw message, and no
            // recovery loop is started from here.
            Logger.LogError(ex, "Failed to start hosting");
            connectionState = ConnectionState.Failed;
            errorMessage = ex.Message;
            try { await SignalingClient.DisconnectAsync(); } catch { }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Starts hosting with saved reconnect credentials, retrying with exponential backoff
    /// until registration succeeds or the signaling recovery loop takes over.
    /// </summary>
    private async Task StartSessionWithRetryAsync(int maxAttempts = 4, int baseDelayMs = 2000)
    {
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            Logger.LogInformation("Auto-start attempt {Attempt}/{Max}", attempt, maxAttempts);
            // StartSession consumes the reconnect data on the first call. Later attempts here
            // therefore register the installation's stable identity instead of the saved one.
            await StartSession();

            if (connectionState == ConnectionState.Connected)
            {
                Logger.LogInformation("Auto-start succeeded on attempt {Attempt}", attempt);
                // Only consume the reconnect marker after an actual registration.
                ReconnectCredentials.Delete();
                return;
            }

            // Reading the running flag tells whether a recovery loop already owns the retries, and
            // if so this loop stops rather than competing with it.
            if (Volatile.Read(ref _signalingRecoveryRunning) == 1)
            {
                // The refusal path already handed off to the signaling recovery loop; a
                // parallel registration loop here would compete with it.
                Logger.LogInformation("Auto-start handed registration to the signaling recovery loop");
                return;
            }

            if (attempt < maxAttempts)
            {
                // Doubles the pause after each failure: with the defaults, attempts 1, 2 and 3 are
                // followed by 2000, 4000 and 8000 ms.
                var delay = baseDelayMs * (int)Math.Pow(2, attempt - 1);
                Logger.LogWarning("Auto-start attempt {Attempt} failed, retrying in {Delay}ms", attempt, delay);
                errorMessage = $"در حال اتصال... (تلاش {attempt + 1})";
                connectionState = ConnectionState.Reconnecting;
                StateHasChanged();
                await Task.Delay(delay);
            }
        }

        Logger.LogError("Auto-start failed after {Max} attempts", maxAttempts);
    }

    private async Task StopSession()
    {
        // The intent is cleared before disconnecting. The disconnect's own event then does not
        // start recovery, and any running loop stops at its next check.
        _hostWantsToBeReachable = false;
        Interlocked.Exchange(ref _startupRegistrationPending, 0);
        try
        {
            await HostSessionManager.DisconnectAsync();
            await SignalingClient.DisconnectAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Error during disconnect");
        }

        connectionState = ConnectionState.Disconnected;
        clientId = "";
        password = "";
        StateHasChanged();
    }
    private async Task ConnectFromSavedCardAsync((string PeerId, string Password) card)
    {
        targetId = card.PeerId;
        targetPassword = card.Password;
        Logger.LogInformation("Reconnecting from saved card to peer {PeerId}", card.PeerId);
        await JoinSession();
    }

    /// <summary>
    /// Order of checks: a non-empty trimmed ID, then the saved license, then the video libraries.
    /// Only then is the connection request sent, and the viewer tab opens from the callback once
    /// the session opens.
    /// </summary>
    private async Task JoinSession()
    {
        var peerId = targetId.Trim();
        var peerPassword = targetPassword;
        if (peerId.Length == 0) return;

        _joinInfo = "در حال بررسی لایسنس…";
        errorMessage = "";
        StateHasChanged();

        var licenseCheck = await License.CheckSavedAsync();
        // Any license status other than the enum's default value blocks the join and shows the
        // service's description of that status.
        if (licenseCheck.Status != default)
        {
            Logger.LogWarning(
                "Connection blocked by license check: {Status} ({Detail})",
                licenseCheck.Status, licenseCheck.Detail ?? "no detail");
            errorMessage = LicenseService.Describe(licenseCheck);
            _joinInfo = "";
            StateHasChanged();
            return;
        }

        try
        {
            var videoProbe = await FFmpegSetup.EnsureAsync();
            if (!videoProbe.Ok)
            {
                Logger.LogWarning("Join blocked: video libraries unavailable ({Code}: {Failure})",
                    videoProbe.FailureCode, videoProbe.Failure);
                // Joins the summary and hint with a space, skipping blank parts. Reveal then
                // brings the setup panel into view so the user can retry it.
                errorMessage = string.Join(" ", new[] { videoProbe.PersianSummary, videoProbe.Hint }
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
                _joinInfo = "";
                FFmpegSetup.Reveal();
                StateHasChanged();
                return;
            }

            connectionState = ConnectionState.Connecting; // Show "Connecting..." while we attempt
            errorMessage = "";
            _joinInfo = string.IsNullOrWhiteSpace(peerPassword)
                ? $"در حال ارسال درخواست بدون رمز به {peerId} (منتظر تایید میزبان)..."
                : $"در حال ارسال درخواست به {peerId}...";
            StateHasChanged();

            // The viewer tab is opened from the callback once the session is opened.
            var session = await ViewerSessionManager.CreateSessionAsync(
                peerId,
                peerPassword,
                JSRuntime,
                onSessionOpened: (s) =>
                {
                    _joinInfo = "";
                    TabManager.OpenViewerForSession(s.SessionId, peerId);
                    _ = InvokeAsync(() => JSRuntime.InvokeVoidAsync("Priretec.RDTabDrag.openWindow").AsTask());
                    // Remembers the peer as a saved card for reconnecting later. A failure to
                    // persist it is only logged and does not affect the session.
                    if (!SavedConnectionStore.Remember(peerId, peerPassword))
                        Logger.LogWarning("Could not persist saved connection card for {PeerId}", peerId);
                    Logger.LogInformation("Opened viewer for peer {PeerId} after host approval", peerId);
                });

            if (session == null)
            {
                errorMessage = "ایجاد نشست ناموفق بود.";
                _joinInfo = "";
            }

            connectionState = ConnectionState.Connected;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to join session");
            connectionState = ConnectionState.Failed;
            errorMessage = ex.Message;
            _joinInfo = "";
        }

        StateHasChanged();
    }

    // Password edit: swap the display text for an editable field on demand.
    private void BeginPasswordEdit()
    {
        // The draft starts from the current password, and any shown error is cleared when the edit
        // begins.
        if (_savingPassword) return;
        _passwordDraft = password;
        _editingPassword = true;
        errorMessage = "";
        StateHasChanged();
    }

    private void CancelPasswordEdit()
    {
        _editingPassword = false;
        _passwordDraft = "";
        StateHasChanged();
    }

    private async Task HandlePasswordKeyDown(KeyboardEventArgs e)
    {
        // Enter saves and Escape cancels. Other keys are ignored here and reach the field
        // normally.
        if (e.Key == "Enter") await SavePasswordAsync();
        else if (e.Key == "Escape") CancelPasswordEdit();
    }

    /// <summary>
    /// Checks run in order: empty, too long, not all digits, then unchanged. For example " 12a4 "
    /// trims to "12a4" and fails the digit check. char.IsDigit also accepts other Unicode decimal
    /// digits, such as Arabic-Indic ones.
    /// </summary>
    private async Task SavePasswordAsync()
    {
        if (_savingPassword) return;
        var candidate = (_passwordDraft ?? "").Trim();

        if (candidate.Length == 0)
        {
            errorMessage = "رمز نمی‌تواند خالی باشد؛ اتصال بدون رمز غیرفعال است.";
            StateHasChanged();
            return;
        }

        if (candidate.Length > ClientCredentials.MaxPasswordDigits)
        {
            errorMessage = $"رمز نمی‌تواند بیشتر از {ClientCredentials.MaxPasswordDigits} رقم باشد.";
            StateHasChanged();
            return;
        }

        if (!candidate.All(char.IsDigit))
        {
            errorMessage = "رمز فقط می‌تواند عدد باشد.";
            StateHasChanged();
            return;
        }

        // An unchanged password just closes the editor without touching the server.
        if (candidate == password)
        {
            CancelPasswordEdit();
            return;
        }

        _savingPassword = true;
        errorMessage = "";
        StateHasChanged();

        var ok = await ApplyPasswordAsync(candidate);
        // The saving flag is cleared whatever the outcome. On failure the editor stays open with
        // the draft, so the user can correct it and try again.
        _savingPassword = false;

        if (ok)
        {
            _editingPassword = false;
            _passwordDraft = "";
        }

        StateHasChanged();
    }

    /// <summary>
    /// Registers the new hash first and changes the local state only after the server accepts it.
    /// If that fails, the old hash is registered again, so the server and the local password stay
    /// in step.
    /// </summary>
    private async Task<bool> ApplyPasswordAsync(string newPassword)
    {
        // Only while Connected; Reconnecting/Disconnected can't guarantee a register here.
        if (connectionState != ConnectionState.Connected)
        {
            errorMessage = "ابتدا تا ثبت‌نام روی سرور صبر کنید، سپس رمز را تغییر دهید.";
            return false;
        }

        // Refuse while viewer sessions are open; re-registering drops the signaling link.
        if (ViewerSessionManager.Sessions.Count > 0)
        {
            errorMessage = "برای تغییر رمز، ابتدا اتصال بیننده‌های فعال را ببندید.";
            return false;
        }

        var newHash = PasswordHash.Compute(clientId, newPassword);

        connectionState = ConnectionState.Reconnecting;
        StateHasChanged();

        var ok = await RegisterWithHashAsync(newHash);
        if (!ok)
        {
            // Restore the host's still-valid previous password on the server.
            // On failure the previous password is registered again. If that also fails the host is
            // left Failed, but the local password stays the old one either way.
            var restored = await RegisterWithHashAsync(passwordHash);
            if (restored)
            {
                connectionState = ConnectionState.Connected;
            }
            else
            {
                connectionState = ConnectionState.Failed;
            }
            errorMessage = "تغییر رمز ناموفق بود — اتصال خود را بررسی کنید و دوباره تلاش کنید.";
            StateHasChanged();
            return false;
        }

        // Apply the new password: display, local persistence (survives restarts on
        // this machine), hash, and viewer acceptance.
        password = newPassword;
        passwordHash = newHash;
        // Persists the new password so it survives restarts, then re-initialises the host manager
        // with the new hash so incoming viewers are checked against it.
        HostIdentity.SetPassword(newPassword);
        connectionState = ConnectionState.Connected;
        HostSessionManager.Initialize(clientId, passwordHash, JSRuntime, false, hasPeerPassword: true);
        Logger.LogInformation("Password changed for ID {Id} (ID unchanged)", clientId);
        return true;
    }

    /// <summary>
    /// Up to 4 cycles of disconnect, 400 ms pause, connect and register with the current clientId.
    /// Each failure adds a 600 ms pause, so four failures add about 4 seconds of waiting.
    /// </summary>
    private async Task<bool> RegisterWithHashAsync(string hash)
    {
        var ok = false;
        for (int attempt = 1; attempt <= 4 && !ok; attempt++)
        {
            try
            {
                await SignalingClient.DisconnectAsync();
                await Task.Delay(400);
                await SignalingClient.ConnectAsync();
                ok = await SignalingClient.RegisterAsync(clientId, hash);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Password re-register attempt {Attempt} failed", attempt);
            }

            if (!ok) await Task.Delay(600);
        }
        return ok;
    }

    /// <summary>
    /// Prefix of failures where the server was never reached, so the retry loop can tell
    /// "server answered and refused" from "we never reached it".
    /// </summary>
    private const string HandshakeFailed = "handshake";

    /// <summary>
    /// One signaling registration run: connect if needed, then register. Thrown exceptions
    /// are folded into the failure result so retry loops can treat "unreachable" and
    /// "refused" uniformly.
    /// </summary>
    private async Task<(bool ok, string? failure)> TryConnectAndRegisterAsync(string id, string hash)
    {
        // Connect only when the link is down; a live link is left alone.
        try
        {
            // A live link is reused. Only a failed connect gets the handshake prefix, with a
            // detail built by SignalingStartupRecovery.FailureDetail from the exception.
            if (!SignalingClient.IsConnected)
                await SignalingClient.ConnectAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Signaling handshake failed while registering {Id}", id);
            return (false, HandshakeFailed + ": " + SignalingStartupRecovery.FailureDetail(ex, 240));
        }

        try
        {
            return await SignalingClient.RegisterDetailedAsync(id, hash);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Signaling registration of {Id} failed", id);
            // A registration exception returns its raw message without the prefix, so
            // StartSession's loop counts it as a server refusal.
            return (false, ex.Message);
        }
    }

    private async Task AcceptConnection()
    {
        await HostSessionManager.AcceptConnectionAsync(true);
        StateHasChanged();
    }

    /// <summary>
    /// Called from the JS logger set up on first render, and passes each browser log line to the
    /// file logger.
    /// </summary>
    [JSInvokable]
    public void OnJSLog(string level, string message)
    {
        FileLogger.LogJS(level, message);
    }

    [JSInvokable]
    public async Task OnMouseMove(double x, double y, int captureWidth = 0, int captureHeight = 0)
    {
        // Input arrives from the JS capture module. Events are dropped while the data channel is
        // not ready, and the capture size defaults to 0 when JS omits it.
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.MouseMove(x, y, captureWidth, captureHeight));
    }

    [JSInvokable]
    public async Task OnMouseDown(string button, double x, double y, int captureWidth = 0, int captureHeight = 0)
    {
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.MouseDown(ParseMouseButton(button), x, y, captureWidth, captureHeight));
    }

    [JSInvokable]
    public async Task OnMouseUp(string button, double x, double y, int captureWidth = 0, int captureHeight = 0)
    {
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.MouseUp(ParseMouseButton(button), x, y, captureWidth, captureHeight));
    }

    /// <summary>
    /// The match ignores case, and unknown names fall back to Left. For example "Right" gives
    /// Right, while "back" gives Left.
    /// </summary>
    internal static MouseButton ParseMouseButton(string button) => button.ToLowerInvariant() switch
    {
        "left" => MouseButton.Left,
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        "xbutton1" => MouseButton.XButton1,
        "xbutton2" => MouseButton.XButton2,
        _ => MouseButton.Left,
    };

    [JSInvokable]
    public async Task OnMouseWheel(double deltaX, double deltaY)
    {
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.MouseWheel(deltaX, deltaY));
    }

    [JSInvokable]
    public async Task OnKeyDown(string key, JsonElement modifiers)
    {
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.KeyDown(key, ParseModifiers(modifiers)));
    }

    [JSInvokable]
    public async Task OnKeyUp(string key, JsonElement modifiers)
    {
        if (!HostSessionManager.IsDataChannelReady) return;
        await SendInputEventAsync(new InputEvent.KeyUp(key, ParseModifiers(modifiers)));
    }

    /// <summary>
    /// Expects a JSON object. A missing flag counts as false, but a flag present with a non-boolean
    /// value makes GetBoolean throw.
    /// </summary>
    internal static KeyModifiers ParseModifiers(JsonElement modifiers)
    {
        var ctrl = false;
        var shift = false;
        var alt = false;
        var meta = false;
        if (modifiers.TryGetProperty("ctrl", out var ctrlValue)) ctrl = ctrlValue.GetBoolean();
        if (modifiers.TryGetProperty("shift", out var shiftValue)) shift = shiftValue.GetBoolean();
        if (modifiers.TryGetProperty("alt", out var altValue)) alt = altValue.GetBoolean();
        if (modifiers.TryGetProperty("meta", out var metaValue)) meta = metaValue.GetBoolean();
        return new KeyModifiers(ctrl, shift, alt, meta);
    }

    /// <summary>
    /// Serializes the event to JSON and sends it as text over the host session's data channel.
    /// Every exception is swallowed, so a lost input event leaves no trace.
    /// </summary>
    private async Task SendInputEventAsync(InputEvent inputEvent)
    {
        try
        {
            var json = JsonSerializer.Serialize(inputEvent);
            await HostSessionManager.CurrentSession.SendDataAsync(json);
        }
        catch
        {
        }
    }

    private async Task RejectConnection()
    {
        await HostSessionManager.RejectConnectionAsync();
        StateHasChanged();
    }

    private async Task Disconnect()
    {
        // The canvas flag is reset so a later session creates a fresh canvas.
        await HostSessionManager.DisconnectAsync();
        _canvasInitialized = false;
        StateHasChanged();
    }

    /// <summary>
    /// A drop while Connected moves the page to Reconnecting. The error text is suppressed while
    /// screen sharing is active or while startup registration is pending, so the message
    /// StartSession set stays visible.
    /// </summary>
    private void HandleDisconnected(string reason)
    {
        OnUi(() =>
        {
            if (connectionState == ConnectionState.Connected)
            {
                connectionState = ConnectionState.Reconnecting;
                errorMessage = "";
            }

            if (_isSharingScreen)
            {
                Logger.LogInformation("Signaling disconnected but session still active — suppressing error");
            }
            else if (Volatile.Read(ref _startupRegistrationPending) != 1)
            {
                // Translates the reason for display and falls back to a generic "connection to the
                // server was lost" text when the translation is empty.
                var text = PersianText.T(reason);
                errorMessage = string.IsNullOrEmpty(text) ? "ارتباط با سرور قطع شد." : text;
            }
        });

        // Called outside OnUi, so recovery starts even when the UI update is skipped. The running
        // flag keeps repeated disconnects from starting parallel loops.
        if (_hostWantsToBeReachable) _ = RecoverSignalingAsync();
    }

    private void HandleError(Exception ex)
    {
        // Shows the signaling error translated through PersianText.T.
        OnUi(() => errorMessage = PersianText.T(ex.Message));
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set first, so callbacks already queued through OnUi or in the background
        // loops see it and stop before touching the page.
        _homeDisposed = true;
        SignalingClient.OnDisconnected -= HandleDisconnected;
        SignalingClient.OnError -= HandleError;
        ViewerSessionManager.OnConnectionFailed -= HandleViewerConnectionFailed;
        ViewerSessionManager.OnRequestDelivered -= HandleRequestDelivered;
        HostSessionManager.OnTcpFileTransferChanged -= HandleTcpFileTransferChanged;
        HostSessionManager.OnTcpFileIncomingRequest -= HandleTcpFileIncomingRequest;
        FFmpegSetup.Changed -= HandleFfmpegSetupChanged;

        // Cancelling before disposing lets file operations still running see the cancellation
        // instead of an object that is already disposed.
        _tcpFileCts.Cancel();
        _tcpFileCts.Dispose();
        _diagCts?.Cancel();
        _diagTimer?.Dispose();
        _diagTimer = null;
        _diagCts?.Dispose();
        _diagCts = null;

        // The JS teardown can fail when the circuit is already gone. Those exceptions are
        // swallowed so the .NET references below are still released.
        try
        {
            if (_canvasInitialized)
            {
                await CanvasRenderer.DisposeAsync();
                _canvasInitialized = false;
            }
            if (_inputCaptureInitialized)
            {
                await JSRuntime.InvokeVoidAsync("Priretec.RDInput.stop");
                _inputCaptureInitialized = false;
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }

        _inputDotNetRef?.Dispose();
        _loggerDotNetRef?.Dispose();
        _noticeAutoDismiss.Dispose();
    }
}
