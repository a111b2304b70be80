/*
 * Runs a routed collaboration page through four views: choosing a mode, a start form, a join form
 * and the live session. The start and join handlers both call InitializeManagerAsync, which builds
 * a CollaborationSessionManager, subscribes to its events and connects it. Only after that does
 * the page switch to the session view, which reads the session code, participants and sharing
 * state from the manager's State on every render. Manager events refresh the shared viewer service
 * and queue a re-render through InvokeAsync. Every error path writes into one auto-dismissing
 * notice, and the _isLeaving flag mutes manager errors while a manager is being torn down.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Common.Protocol;
using Priretec.RD.App.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using ScreenGrid = Priretec.RD.App.Components.Collaboration.ScreenGrid;

namespace Priretec.RD.App.Components.Pages;

/// <summary>
/// The page builds its output by hand in BuildRenderTree. Each frame carries a fixed literal
/// sequence number, and Blazor's diffing matches frames between renders by that number, so numbers
/// must stay literal and must not be reused for a different frame.
/// </summary>
[Route("/collaboration")]
public class Collaboration : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Null until the first start or join attempt, and null again after leaving. Handlers other
    /// than create and join check for null first, so a click or grid callback with no manager does
    /// nothing.
    /// </summary>
    private CollaborationSessionManager? _manager;
    /// <summary>
    /// Chooses which view BuildRenderTree emits. It becomes InSession only after a create or join
    /// call completes without throwing.
    /// </summary>
    private SessionViewState _sessionState = SessionViewState.SelectMode;
    /// <summary>
    /// Shared by the start and join forms, so a name typed in one form is already filled in on the
    /// other.
    /// </summary>
    private string _displayName = "";
    private string _sessionName = "";
    /// <summary>
    /// Stored as typed and trimmed only when it is sent in JoinSession.
    /// </summary>
    private string _sessionCode = "";
    /// <summary>
    /// Set by ScreenGrid's selection callback and passed back to the grid on the next render.
    /// </summary>
    private string? _selectedPeerId;
    /// <summary>
    /// True while a create or join call is awaited. It disables the primary button and swaps its
    /// label, which blocks a second submission.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Raw storage behind _errorMessage. AutoDismissErrorNotice writes it directly so that clearing
    /// the notice never goes through the arming setter.
    /// </summary>
    private string? _errorMessageBacking;

    // Single error surface for the whole page: every error path
    // (starting a session, joining, connection) writes into this one
    // field. A non-empty write arms the auto-dismiss timer, restarting
    // its countdown if an earlier timer was still pending, so producers
    // need no timer code of their own.
    private readonly NoticeAutoDismiss _noticeAutoDismiss;

    /// <summary>
    /// Only a non-empty value arms the timer. Null or "" just clears the notice, so the toast's X
    /// button and BackToSelect hide it without starting a countdown.
    /// </summary>
    private string? _errorMessage
    {
        get => _errorMessageBacking;
        set
        {
            _errorMessageBacking = value;
            if (!string.IsNullOrEmpty(value))
                _noticeAutoDismiss.Arm();
        }
    }
    /// <summary>
    /// True while a manager is being left or disposed. The manager's Error handler returns early
    /// while it is set.
    /// </summary>
    private bool _isLeaving;

    /// <summary>
    /// Each value maps to exactly one render method in BuildRenderTree's switch.
    /// </summary>
    private enum SessionViewState
    {
        SelectMode,
        StartingSession,
        JoiningSession,
        InSession
    }

    /// <summary>
    /// Receives the sharing list, the client id and the canvas render delegate, and opens the
    /// full-screen viewer.
    /// </summary>
    [Inject]
    private CollaborationViewerService ViewerService { get; set; } = null!;

    [Inject]
    private ILoggerFactory LoggerFactory { get; set; } = null!;

    /// <summary>
    /// Must supply the SignalingServer key, or InitializeManagerAsync throws.
    /// </summary>
    [Inject]
    private IConfiguration Configuration { get; set; } = null!;

    /// <summary>
    /// Handed to each new CollaborationSessionManager in InitializeManagerAsync.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    public Collaboration()
    {
        // Handler runs on a timer-pool thread: Blazor's StateHasChanged
        // must be marshalled onto the renderer's synchronization context.
        _noticeAutoDismiss = new NoticeAutoDismiss(AutoDismissErrorNotice);
    }

    /// <summary>
    /// Clears the backing field, then queues StateHasChanged through InvokeAsync. The returned task
    /// is discarded, so this callback does not wait for the render.
    /// </summary>
    private void AutoDismissErrorNotice()
    {
        _errorMessageBacking = null;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Wraps the current view, and the error toast when a message is set, in one page div. The
    /// style block is appended after that div at its own sequence number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "collaboration-page");

        switch (_sessionState)
        {
            case SessionViewState.SelectMode:
                RenderModeSelect(builder);
                break;
            case SessionViewState.StartingSession:
                RenderStartForm(builder);
                break;
            case SessionViewState.JoiningSession:
                RenderJoinForm(builder);
                break;
            case SessionViewState.InSession:
                RenderSession(builder);
                break;
        }

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            RenderErrorToast(builder);
        }

        builder.CloseElement();
        builder.AddMarkupContent(160, PageStyles);
    }

    /// <summary>
    /// Both buttons only change _sessionState. Blazor re-renders after an EventCallback handler
    /// finishes, so the chosen form appears without an explicit StateHasChanged. The back link is a
    /// plain href to the root.
    /// </summary>
    private void RenderModeSelect(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mode-select");
        builder.AddMarkupContent(4, "<h1>حالت همکاری گروهی</h1>");
        builder.AddMarkupContent(5, "<p class=\"subtitle\">اشتراک صفحه با چند شرکت\u200Cکننده</p>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mode-buttons");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "mode-btn start");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowStartSession));
        builder.AddMarkupContent(11, "<span class=\"icon\">+</span>");
        builder.AddMarkupContent(12, "<span class=\"label\">شروع نشست</span>");
        builder.AddMarkupContent(13, "<span class=\"desc\">ایجاد یک نشست همکاری جدید</span>");
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "mode-btn join");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowJoinSession));
        builder.AddMarkupContent(18, "<span class=\"icon\">-></span>");
        builder.AddMarkupContent(19, "<span class=\"label\">پیوستن به نشست</span>");
        builder.AddMarkupContent(20, "<span class=\"desc\">کد نشست را برای پیوستن وارد کنید</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(22, "<a href=\"/\" class=\"back-link\">بازگشت به صفحه\u200Cی اصلی</a>");
        builder.CloseElement();
    }

    /// <summary>
    /// The session name is optional. Only a blank display name or a pending request disables the
    /// create button.
    /// </summary>
    private void RenderStartForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "session-form");
        builder.AddMarkupContent(25, "<h2>شروع نشست جدید</h2>");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "form-group");
        builder.AddMarkupContent(28, "<label>نام نمایشی شما</label>");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "text");
        builder.AddAttribute(31, "placeholder", "نام خود را وارد کنید");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_displayName));
        // The binder updates the field on the change event, which fires when the input is
        // committed, not on each keystroke.
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => _displayName = value, _displayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "form-group");
        builder.AddMarkupContent(37, "<label>نام نشست (اختیاری)</label>");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "text");
        builder.AddAttribute(40, "placeholder", "مثلاً جلسه\u200Cی تیم");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_sessionName));
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => _sessionName = value, _sessionName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "form-actions");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", "btn secondary");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSelect));
        builder.AddMarkupContent(49, "انصراف");
        builder.CloseElement();

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "btn primary");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSession));
        // Blazor omits a boolean attribute whose value is false, so the button is enabled once a
        // name is entered and no request is running.
        builder.AddAttribute(54, "disabled", string.IsNullOrWhiteSpace(_displayName) || _isLoading);
        builder.AddContent(55, _isLoading ? "در حال ایجاد..." : "ایجاد نشست");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Mirrors the start form, but submission needs both a session code and a display name.
    /// </summary>
    private void RenderJoinForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "session-form");
        builder.AddMarkupContent(58, "<h2>پیوستن به نشست</h2>");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "form-group");
        builder.AddMarkupContent(61, "<label>کد نشست</label>");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "text");
        builder.AddAttribute(64, "placeholder", "کد ۶ رقمی را وارد کنید");
        // maxlength only limits typing in the browser. JoinSession itself checks only that the
        // code is not blank, then trims it.
        builder.AddAttribute(65, "maxlength", "6");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(_sessionCode));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, value => _sessionCode = value, _sessionCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "form-group");
        builder.AddMarkupContent(71, "<label>نام نمایشی شما</label>");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "text");
        builder.AddAttribute(74, "placeholder", "نام خود را وارد کنید");
        builder.AddAttribute(75, "value", BindConverter.FormatValue(_displayName));
        builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => _displayName = value, _displayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "form-actions");

        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "class", "btn secondary");
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSelect));
        builder.AddMarkupContent(83, "انصراف");
        builder.CloseElement();

        // Both fields must contain a non-whitespace character. For example, a code of "   " leaves
        // the join button disabled.
        var canJoin = !string.IsNullOrWhiteSpace(_sessionCode) && !string.IsNullOrWhiteSpace(_displayName);
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", "btn primary");
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JoinSession));
        builder.AddAttribute(88, "disabled", !canJoin || _isLoading);
        builder.AddContent(89, _isLoading ? "در حال پیوستن..." : "پیوستن");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads everything from _manager.State at render time. The fallbacks (0 participants, empty
    /// lists, a null code) let the view render even when no manager exists.
    /// </summary>
    private void RenderSession(RenderTreeBuilder builder)
    {
        // Read once per render and used for both the "me" marker in the list and the MyId
        // parameter of ScreenGrid.
        var myClientId = _manager?.State.MyClientId;

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "session-container");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "session-header");

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "session-info");
        builder.OpenElement(96, "span");
        builder.AddAttribute(97, "class", "session-code");
        builder.AddMarkupContent(98, "کد: ");
        builder.OpenElement(99, "strong");
        builder.AddContent(100, _manager?.State.SessionCode);
        builder.CloseElement();
        builder.CloseElement();
        // IsNullOrEmpty is true for the null that ?. yields when there is no manager, so inside
        // this block _manager is known to be non-null.
        if (!string.IsNullOrEmpty(_manager?.State.SessionName))
        {
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "session-name");
            builder.AddContent(103, _manager.State.SessionName);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "session-controls");
        // A missing manager counts as not sharing, so the share button is shown.
        if (_manager?.IsSharing ?? false)
        {
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "btn danger");
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopSharing));
            builder.AddMarkupContent(110, "توقف اشتراک");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "btn primary");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartSharing));
            builder.AddMarkupContent(114, "اشتراک صفحه\u200Cی من");
            builder.CloseElement();
        }
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "btn secondary");
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveSession));
        builder.AddMarkupContent(118, "خروج");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "session-body");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "participant-sidebar");
        builder.OpenElement(124, "h3");
        builder.AddMarkupContent(125, "شرکت\u200Cکنندگان (");
        // The count comes from State.ParticipantCount and is separate from the Participants list
        // rendered below.
        builder.AddContent(126, _manager?.State.ParticipantCount ?? 0);
        builder.AddContent(127, ")");
        builder.CloseElement();

        builder.OpenElement(129, "ul");
        builder.AddAttribute(130, "class", "participant-list");
        IEnumerable<ParticipantInfo>? participants = _manager?.State.Participants;
        foreach (var participant in participants ?? Enumerable.Empty<ParticipantInfo>())
        {
            var isMe = participant.Id == myClientId;
            builder.OpenElement(131, "li");
            builder.AddAttribute(132, "class", "participant " + (isMe ? "me" : ""));
            builder.OpenElement(133, "span");
            // GetParticipantStatusClass returns an empty string, so each dot carries only the base
            // status class and takes the green default from PageStyles.
            builder.AddAttribute(134, "class", "status " + GetParticipantStatusClass(participant));
            builder.CloseElement();
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "name");
            builder.AddContent(138, participant.DisplayName);
            builder.CloseElement();
            if (isMe)
            {
                builder.AddMarkupContent(139, "<span class=\"me-tag\">(شما)</span>");
            }
            // The sharing marker is driven by each participant's own IsSharing flag, independent
            // of this client's IsSharing button state.
            if (participant.IsSharing)
            {
                builder.AddMarkupContent(140, "<span class=\"sharing-icon\" title=\"در حال اشتراک صفحه\">S</span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Only sharing participants go to ScreenGrid. The grid draws their video through the
        // RenderPeerToCanvas delegate passed in as a Func parameter, not by touching the manager.
        IEnumerable<ParticipantInfo>? sharing = _manager?.State.SharingParticipants;
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "screen-area");
        builder.OpenComponent<ScreenGrid>(144);
        builder.AddComponentParameter(145, "SharingParticipants", sharing ?? Enumerable.Empty<ParticipantInfo>());
        builder.AddComponentParameter(146, "MyId", myClientId);
        builder.AddComponentParameter(147, "SelectedPeerId", _selectedPeerId);
        // Selection and full-screen requests come back as peer id strings and are routed to
        // OnScreenSelected and OnScreenFullscreen.
        builder.AddComponentParameter(148, "OnScreenSelected", EventCallback.Factory.Create<string>(this, OnScreenSelected));
        builder.AddComponentParameter(149, "OnScreenFullscreen", EventCallback.Factory.Create<string>(this, OnScreenFullscreen));
        builder.AddComponentParameter(150, "RenderPeerToCanvas", new Func<string, string, Task<bool>>(RenderPeerToCanvas));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The X button assigns null through the _errorMessage setter, which clears the message without
    /// re-arming the auto-dismiss timer.
    /// </summary>
    private void RenderErrorToast(RenderTreeBuilder builder)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "error-toast");
        builder.OpenElement(153, "span");
        builder.AddContent(154, _errorMessage);
        builder.CloseElement();
        builder.OpenElement(156, "button");
        // The lambda writes the property rather than the backing field, so clearing stays on the
        // same path as every other error write.
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorMessage = null));
        builder.AddContent(158, "X");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void ShowStartSession() => _sessionState = SessionViewState.StartingSession;

    private void ShowJoinSession() => _sessionState = SessionViewState.JoiningSession;

    /// <summary>
    /// Clears any notice and returns to mode selection. Form values and any existing manager are
    /// left as they are.
    /// </summary>
    private void BackToSelect()
    {
        _errorMessage = null;
        _sessionState = SessionViewState.SelectMode;
    }

    /// <summary>
    /// The guard repeats the button's disabled rule, so the handler does nothing on a blank name
    /// even if invoked. On failure the view stays on the start form with the message shown, and
    /// finally resets _isLoading so the button works again.
    /// </summary>
    private async Task CreateSession()
    {
        if (string.IsNullOrWhiteSpace(_displayName))
            return;

        _isLoading = true;
        _errorMessage = null;

        try
        {
            await InitializeManagerAsync();
            // A whitespace-only session name is sent as null. For example, "  " becomes null,
            // while "Team" is sent unchanged.
            await _manager!.CreateSessionAsync(_displayName, string.IsNullOrWhiteSpace(_sessionName) ? null : _sessionName);
            _sessionState = SessionViewState.InSession;
        }
        catch (Exception ex)
        {
            // The exception message passes through PersianText.T before it is shown, and any
            // exception type ends up here.
            _errorMessage = PersianText.T(ex.Message);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Same flow as CreateSession, but for an existing session. The code is trimmed, so " 123456 "
    /// is sent as "123456", while the display name is sent exactly as typed.
    /// </summary>
    private async Task JoinSession()
    {
        if (string.IsNullOrWhiteSpace(_sessionCode) || string.IsNullOrWhiteSpace(_displayName))
            return;

        _isLoading = true;
        _errorMessage = null;

        try
        {
            await InitializeManagerAsync();
            await _manager!.JoinSessionAsync(_sessionCode.Trim(), _displayName);
            _sessionState = SessionViewState.InSession;
        }
        catch (Exception ex)
        {
            _errorMessage = PersianText.T(ex.Message);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// A missing SignalingServer key throws InvalidOperationException, which CreateSession or
    /// JoinSession catches and shows as the notice.
    /// </summary>
    private async Task InitializeManagerAsync()
    {
        var serverUrl = Configuration["SignalingServer"]
            ?? throw new InvalidOperationException("SignalingServer not configured in appsettings.json");

        // Handlers are attached before ConnectAsync so that events raised while connecting are
        // already handled. Each call builds a new manager and handlers; an earlier manager is
        // disposed first.
        if (_manager != null)
        {
            // The earlier manager is disposed with _isLeaving set, so Error events it raises
            // during teardown are dropped. The finally block clears the field and the flag even if
            // DisposeAsync throws.
            _isLeaving = true;
            try
            {
                await _manager.DisposeAsync();
            }
            finally
            {
                _manager = null;
                _isLeaving = false;
            }
        }
        // Assigned before ConnectAsync runs, so if connecting throws, this manager stays in
        // _manager and the next attempt disposes it in the block above.
        _manager = new CollaborationSessionManager(serverUrl, JS, LoggerFactory);

        // Joins, leaves and ready peer video all react the same way: refresh the viewer service's
        // copy of the data, then queue a render through InvokeAsync.
        _manager.ParticipantJoined += (_, p) =>
        {
            UpdateViewerServiceData();
            _ = InvokeAsync(StateHasChanged);
        };

        _manager.ParticipantLeft += (_, _) =>
        {
            UpdateViewerServiceData();
            _ = InvokeAsync(StateHasChanged);
        };

        _manager.PeerVideoReady += (_, _) =>
        {
            UpdateViewerServiceData();
            _ = InvokeAsync(StateHasChanged);
        };

        // Manager errors use the same _errorMessage setter as the page's own errors, so they also
        // arm the auto-dismiss timer.
        _manager.Error += (_, msg) =>
        {
            // Ignore connection "errors" during intentional leave
            if (_isLeaving)
                return;
            _errorMessage = PersianText.T(msg);
            _ = InvokeAsync(StateHasChanged);
        };

        // Connecting is the last step, which is why a failure here leaves the handlers attached to
        // the new manager.
        await _manager.ConnectAsync();
    }

    /// <summary>
    /// When the manager reports failure, a fixed message is shown. The explicit re-render runs
    /// either way, so the header button follows the manager's IsSharing value.
    /// </summary>
    private async Task StartSharing()
    {
        if (_manager == null) return;

        var success = await _manager.StartScreenShareAsync();
        if (!success)
        {
            _errorMessage = "شروع اشتراک صفحه ناموفق بود.";
        }

        StateHasChanged();
    }

    /// <summary>
    /// The stop result is not checked. The re-render lets the header button follow whatever
    /// IsSharing now reports.
    /// </summary>
    private async Task StopSharing()
    {
        if (_manager == null) return;

        await _manager.StopScreenShareAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Order matters: leave first, then dispose, then drop the reference and switch views.
    /// _isLeaving is cleared last, so errors raised at any point during teardown are ignored.
    /// </summary>
    private async Task LeaveSession()
    {
        if (_manager == null) return;

        // Set flag first to suppress connection errors during cleanup
        _isLeaving = true;
        _errorMessage = null;

        await _manager.LeaveSessionAsync();
        await _manager.DisposeAsync();
        _manager = null;

        _sessionState = SessionViewState.SelectMode;
        _isLeaving = false;
    }

    /// <summary>
    /// Only stores the id. The re-render that follows this EventCallback passes it back to
    /// ScreenGrid as SelectedPeerId.
    /// </summary>
    private void OnScreenSelected(string peerId)
    {
        _selectedPeerId = peerId;
    }

    private void OnScreenFullscreen(string peerId)
    {
        // Update viewer service with current data before opening
        UpdateViewerServiceData();
        ViewerService.OpenViewer(peerId);
    }

    /// <summary>
    /// Copies the current sharing list, client id and render delegate into the shared service.
    /// Without a manager it does nothing, and the service keeps its last values.
    /// </summary>
    private void UpdateViewerServiceData()
    {
        if (_manager == null) return;
        ViewerService.SharingParticipants = _manager.State.SharingParticipants;
        ViewerService.MyClientId = _manager.State.MyClientId;
        ViewerService.RenderPeerToCanvas = RenderPeerToCanvas;
    }

    /// <summary>
    /// Returns false when there is no manager. Otherwise it reports whatever the manager returns
    /// for drawing that peer onto the given canvas id.
    /// </summary>
    private async Task<bool> RenderPeerToCanvas(string peerId, string canvasId)
    {
        if (_manager == null) return false;
        return await _manager.RenderPeerToCanvasAsync(peerId, canvasId);
    }

    private string GetPeerConnectionState(string peerId)
    {
        return "connected";
    }

    /// <summary>
    /// Always returns an empty string, so the participant list emits no extra status class.
    /// </summary>
    private string GetParticipantStatusClass(ParticipantInfo p)
    {
        return "";
    }

    /// <summary>
    /// Sets _isLeaving first so errors raised during disposal are dropped, and disposes the
    /// auto-dismiss timer before the manager so no notice callback is left pending.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isLeaving = true;
        _noticeAutoDismiss.Dispose();
        if (_manager != null)
        {
            await _manager.DisposeAsync();
        }
    }

    /// <summary>
    /// Emitted as raw markup on every render. It sets right-to-left direction for the whole page
    /// and gives each view's CSS classes their layout.
    /// </summary>
    private const string PageStyles = """
<style>
    .collaboration-page {
        height: 100vh;
        background: #ffffff;
        color: #23262e;
        direction: rtl;
        text-align: right;
    }

    /* Mode Select */
    .mode-select {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        height: 100%;
        gap: 24px;
    }

    .mode-select h1 {
        font-size: 32px;
        color: #23262e;
        margin: 0;
    }

    .subtitle {
        color: #717683;
        margin: 0;
    }

    .mode-buttons {
        display: flex;
        gap: 24px;
        margin-top: 24px;
    }

    .mode-btn {
        display: flex;
        flex-direction: column;
        align-items: center;
        padding: 32px 48px;
        background: #e4e6eb;
        border: 2px solid #d3d6dd;
        border-radius: 12px;
        cursor: pointer;
        transition: all 0.2s;
        width: 200px;
    }

    .mode-btn:hover {
        border-color: #2f66c9;
        transform: translateY(-2px);
    }

    .mode-btn .icon {
        font-size: 32px;
        color: #2f66c9;
        margin-bottom: 12px;
    }

    .mode-btn .label {
        font-size: 18px;
        color: #23262e;
        font-weight: 600;
    }

    .mode-btn .desc {
        font-size: 12px;
        color: #717683;
        margin-top: 8px;
        text-align: center;
    }

    .back-link {
        color: #717683;
        text-decoration: none;
        margin-top: 32px;
    }

    .back-link:hover {
        color: #23262e;
    }

    /* Session Form */
    .session-form {
        max-width: 400px;
        margin: 100px auto;
        padding: 32px;
        background: #e4e6eb;
        border-radius: 12px;
    }

    .session-form h2 {
        margin: 0 0 24px 0;
        color: #23262e;
    }

    .form-group {
        margin-bottom: 20px;
    }

    .form-group label {
        display: block;
        margin-bottom: 8px;
        color: #717683;
        font-size: 14px;
    }

    .form-group input {
        width: 100%;
        padding: 12px;
        background: #ffffff;
        border: 1px solid #d3d6dd;
        border-radius: 6px;
        color: #23262e;
        font-size: 16px;
    }

    .form-group input:focus {
        outline: none;
        border-color: #2f66c9;
    }

    .form-actions {
        display: flex;
        gap: 12px;
        justify-content: flex-end;
        margin-top: 24px;
    }

    /* Buttons */
    .btn {
        padding: 12px 24px;
        border: none;
        border-radius: 6px;
        cursor: pointer;
        font-size: 14px;
        font-weight: 600;
        transition: all 0.2s;
    }

    .btn:disabled {
        opacity: 0.5;
        cursor: not-allowed;
    }

    .btn.primary {
        background: #2f66c9;
        color: #ffffff;
    }

    .btn.primary:hover:not(:disabled) {
        background: #5f6ecb;
    }

    .btn.secondary {
        background: #d3d6dd;
        color: #23262e;
    }

    .btn.secondary:hover:not(:disabled) {
        background: #bfc3cc;
    }

    .btn.danger {
        background: #c2334f;
        color: #ffffff;
    }

    .btn.danger:hover:not(:disabled) {
        background: #a44258;
    }

    /* In Session */
    .session-container {
        display: flex;
        flex-direction: column;
        height: 100%;
    }

    .session-header {
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 12px 24px;
        background: #e4e6eb;
        border-bottom: 1px solid #d3d6dd;
    }

    .session-info {
        display: flex;
        align-items: center;
        gap: 16px;
    }

    .session-code {
        font-size: 16px;
        color: #23262e;
    }

    .session-code strong {
        color: #2e7d32;
        font-family: monospace;
        letter-spacing: 2px;
    }

    .session-name {
        color: #717683;
    }

    .session-controls {
        display: flex;
        gap: 12px;
    }

    .session-body {
        display: flex;
        flex: 1;
        overflow: hidden;
    }

    .participant-sidebar {
        width: 240px;
        background: #f5f6f8;
        border-right: 1px solid #e4e6eb;
        padding: 16px;
    }

    .participant-sidebar h3 {
        margin: 0 0 16px 0;
        font-size: 14px;
        color: #717683;
        text-transform: uppercase;
    }

    .participant-list {
        list-style: none;
        padding: 0;
        margin: 0;
    }

    .participant {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 8px;
        border-radius: 4px;
        margin-bottom: 4px;
    }

    .participant.me {
        background: #e4e6eb;
    }

    .participant .status {
        width: 8px;
        height: 8px;
        border-radius: 50%;
        background: #2e7d32;
    }

    .participant .status.offline {
        background: #c2334f;
    }

    .participant .name {
        flex: 1;
        color: #23262e;
    }

    .participant .me-tag {
        color: #717683;
        font-size: 12px;
    }

    .participant .sharing-icon {
        background: #2f66c9;
        color: #ffffff;
        padding: 2px 6px;
        border-radius: 4px;
        font-size: 10px;
        font-weight: bold;
    }

    .screen-area {
        flex: 1;
        overflow: hidden;
    }

    /* Error Toast */
    .error-toast {
        position: fixed;
        bottom: 24px;
        left: 50%;
        transform: translateX(-50%);
        background: #c2334f;
        color: #eceef1;
        padding: 12px 24px;
        border-radius: 8px;
        display: flex;
        align-items: center;
        gap: 12px;
    }

    .error-toast button {
        background: transparent;
        border: none;
        color: #eceef1;
        cursor: pointer;
        font-weight: bold;
    }
</style>
""";
}
