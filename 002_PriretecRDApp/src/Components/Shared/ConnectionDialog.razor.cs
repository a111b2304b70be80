/*
 * Renders a modal dialog that collects a peer ID, an optional numeric password and an optional
 * direct host address, or takes them from a saved card or a LAN-discovered peer, and then opens a
 * viewer session. Connect runs in stages: it checks the saved licence, asks SessionManager to
 * create the session, and then waits on a TaskCompletionSource. That source resolves true from the
 * session-open callback, or false from CancelConnect, a connection-failed event or a 25-second
 * timeout. The SessionManager event subscriptions made in OnInitialized are removed in Dispose,
 * and those handlers re-render through InvokeAsync. Any non-empty error message arms
 * NoticeAutoDismiss, which later clears it.
 */
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.License;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Shared;

public class ConnectionDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Only adds or removes the "visible" CSS class. The dialog stays in the render tree and is
    /// hidden by opacity and pointer-events, so its field values survive while it is hidden.
    /// </summary>
    [Parameter]
    public bool IsVisible { get; set; }

    /// <summary>
    /// When non-empty, each session that opens is added as a tab under this window. When empty, tab
    /// registration is skipped.
    /// </summary>
    [Parameter]
    public string WindowId { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Receives the new session's SessionId once the host approves, just before Close resets the
    /// dialog.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnConnected { get; set; }

    /// <summary>
    /// Bound to the ID input and also used to match incoming SessionManager events to this attempt.
    /// The form is not rendered while connecting, so the user cannot edit it mid-attempt.
    /// </summary>
    private string _peerId = "";
    private string _password = "";
    /// <summary>
    /// Passed as the last argument to CreateSessionAsync. A saved-card connect blanks it first.
    /// </summary>
    private string _localEndpoint = "";
    private bool _isDiscovering;
    private string _discoveryNote = "";
    /// <summary>
    /// Replaced wholesale after each successful sweep. A failed sweep leaves the previous list on
    /// screen.
    /// </summary>
    private List<DiscoveredPeer> _discoveredPeers = new();
    private string _idPlaceholder = "شناسه‌ی ۱۰ رقمی";
    /// <summary>
    /// Kept as a string because it is written straight into the input's maxlength attribute.
    /// </summary>
    private string _idMaxLength = "10";
    [Inject]
    private LicenseService License { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Inject]
    private ViewerTabManager TabManager { get; set; } = null!;

    [Inject]
    private ViewerSessionManager SessionManager { get; set; } = null!;

    /// <summary>
    /// Errors are transient: each one self-clears after a few seconds so it doesn't linger once the user can retry.
    /// </summary>
    private readonly NoticeAutoDismiss _noticeAutoDismiss;
    /// <summary>
    /// Written directly only by the auto-dismiss callback, so clearing the message there does not
    /// re-arm the timer.
    /// </summary>
    private string _errorMessageBacking = "";
    private string _errorMessage
    {
        get => _errorMessageBacking;
        set
        {
            _errorMessageBacking = value;
            // Only a non-empty message arms the dismiss. Assigning "" to clear the error (as
            // Connect and Close do) leaves any pending dismiss untouched.
            if (!string.IsNullOrEmpty(value)) _noticeAutoDismiss.Arm();
        }
    }
    /// <summary>
    /// Switches the render between the form and the spinner. It also gates CanConnect and closing
    /// by overlay click.
    /// </summary>
    private bool _isConnecting;
    /// <summary>True while the licence check runs.</summary>
    private bool _checkingLicense;
    /// <summary>
    /// Set by CancelConnect. Connect reads it after the licence await and again after the approval
    /// wait, to tell a user cancel apart from a timeout or failure.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Only a no-password attempt sets it. It selects the "waiting for host approval" text in the
    /// spinner view.
    /// </summary>
    private bool _requestDelivered;
    /// <summary>
    /// A new instance is made for each attempt, and the first TrySetResult wins. Only the
    /// session-open callback resolves it with true.
    /// </summary>
    private TaskCompletionSource<bool>? _approvalTcs;
    // Total wait for the host to approve; after this the attempt is abandoned
    // instead of spinning on "waiting for host approval" forever.
    private const int ConnectTimeoutSeconds = 25;

    public ConnectionDialog()
    {
        // The callback writes the backing field rather than the property, so clearing does not arm
        // another dismiss. InvokeAsync sends the re-render through the component's dispatcher.
        _noticeAutoDismiss = new NoticeAutoDismiss(() =>
        {
            _errorMessageBacking = "";
            InvokeAsync(StateHasChanged);
        });
    }

    /// <summary>
    /// A whitespace-only ID such as "  " counts as empty and keeps the connect button disabled.
    /// </summary>
    private bool CanConnect => !string.IsNullOrWhiteSpace(_peerId) && !_isConnecting;

    /// <summary>
    /// The same whitespace test as HandleRequestDelivered. A password of spaces is treated as no
    /// password, so the approval hint and approval state agree.
    /// </summary>
    private string PasswordHint => string.IsNullOrWhiteSpace(_password)
        ? "بدون رمز: درخواست به میزبان ارسال می‌شود و پس از تایید او اتصال برقرار می‌شود."
        : "با رمز: در صورت صحیح بودن رمز، اتصال بدون نیاز به تایید میزبان برقرار می‌شود.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-overlay " + (IsVisible ? "visible" : ""));
        // A click on the backdrop closes the dialog unless an attempt is running. The inner dialog
        // stops propagation of its own clicks so they never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClick));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dialog-header");
        builder.AddMarkupContent(8, "<h3>اتصال جدید</h3>");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "close-btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(12, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "dialog-content");

        // While connecting, the whole form is replaced by the spinner view, so the inputs,
        // discovery and error message are not rendered until the attempt ends.
        if (_isConnecting)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "connecting-state");
            builder.AddMarkupContent(18, "<div class=\"spinner\"></div>");
            // The spinner text follows the attempt's stages in order: licence check first, then
            // request delivered to the host, and otherwise request being sent.
            if (_checkingLicense)
            {
                builder.AddMarkupContent(19, "<p>در حال بررسی لایسنس…</p>");
            }
            else if (_requestDelivered)
            {
                builder.OpenElement(20, "p");
                builder.AddMarkupContent(21, "درخواست به ");
                builder.AddContent(22, _peerId);
                builder.AddMarkupContent(23, " ارسال شد — منتظر پذیرش میزبان...");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(24, "p");
                builder.AddMarkupContent(25, "در حال ارسال درخواست به ");
                builder.AddContent(26, _peerId);
                builder.AddContent(27, "...");
                builder.CloseElement();
            }
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "cancel-btn");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConnect));
            builder.AddMarkupContent(31, "انصراف");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Session ID
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "input-group");
            builder.AddMarkupContent(34, "<label>شناسه\u200Cی نشست</label>");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "text");
            builder.AddAttribute(37, "placeholder", _idPlaceholder);
            builder.AddAttribute(38, "maxlength", _idMaxLength);
            builder.AddAttribute(39, "disabled", _isConnecting);
            builder.AddAttribute(40, "value", BindConverter.FormatValue(_peerId));
            // The oninput binder updates _peerId on every keystroke, so CanConnect and the connect
            // button's disabled state track the text as it is typed.
            builder.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, value => _peerId = value, _peerId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Password and saved connections
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "input-group");
            builder.AddMarkupContent(44, "<label>رمز عبور (اختیاری)</label>");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "password");
            builder.AddAttribute(47, "placeholder", "رمز میزبان");
            // The maxlength comes from ClientCredentials.MaxPasswordDigits. The numeric inputmode
            // only hints at a keypad and does not reject other characters.
            builder.AddAttribute(48, "maxlength", ClientCredentials.MaxPasswordDigits);
            builder.AddAttribute(49, "inputmode", "numeric");
            builder.AddAttribute(50, "disabled", _isConnecting);
            builder.AddAttribute(51, "value", BindConverter.FormatValue(_password));
            builder.AddAttribute(52, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "password-hint");
            builder.AddContent(56, PasswordHint);
            builder.CloseElement();
            // The panel hands back a (peerId, password) tuple for the chosen card. It is disabled
            // while an attempt runs.
            builder.OpenComponent<SavedConnectionsPanel>(58);
            builder.AddComponentParameter(59, "OnConnect",
                EventCallback.Factory.Create<(string, string)>(this, ConnectFromSavedCardAsync));
            builder.AddComponentParameter(60, "Disabled", _isConnecting);
            builder.CloseComponent();
            builder.CloseElement();

            // Direct host address
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "input-group");
            builder.AddMarkupContent(63, "<label>آدرس مستقیم میزبان (اتصال بدون سرور، اختیاری)</label>");
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "type", "text");
            builder.AddAttribute(66, "placeholder", "192.168.1.10:5358");
            builder.AddAttribute(67, "disabled", _isConnecting);
            builder.AddAttribute(68, "value", BindConverter.FormatValue(_localEndpoint));
            builder.AddAttribute(69, "oninput", EventCallback.Factory.CreateBinder(this, value => _localEndpoint = value, _localEndpoint));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(71, "<p class=\"password-hint\">اگر سرور سیگنالینگ ندارید، این آدرس و رمز میزبان برای برقراری پیوند مستقیم کافی است.</p>");
            builder.CloseElement();

            // LAN discovery
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "dialog-actions");
            builder.AddAttribute(74, "style", "justify-content:flex-start");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "secondary-btn");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscoverPeers));
            // The button is disabled during a connect or a sweep, so two discovery calls never
            // overlap.
            builder.AddAttribute(78, "disabled", _isConnecting || _isDiscovering);
            builder.AddContent(79, _isDiscovering ? "در حال جست\u200Cوجو..." : "جست\u200Cوجوی همتا در شبکه");
            builder.CloseElement();
            builder.CloseElement();

            if (_discoveredPeers.Count > 0)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "peer-list");
                // Each button's lambda captures its own foreach variable, so every button fills in
                // the peer it shows.
                foreach (var peer in _discoveredPeers)
                {
                    builder.OpenElement(82, "button");
                    builder.AddAttribute(83, "class", "secondary-btn");
                    builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UsePeer(peer)));
                    builder.AddContent(85, peer.ClientId);
                    builder.AddMarkupContent(86, " — ");
                    // The cast selects the object overload of AddContent, which renders the
                    // endpoint through its string form.
                    builder.AddContent(87, (object)peer.Endpoint);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(_discoveryNote))
            {
                builder.OpenElement(88, "p");
                builder.AddAttribute(89, "class", "password-hint");
                builder.AddContent(90, _discoveryNote);
                builder.CloseElement();
            }

            // Errors raised during a connect become visible once _isConnecting drops to false and
            // the form is rendered again.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "error-message");
                builder.AddContent(93, _errorMessage);
                builder.CloseElement();
            }

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "dialog-actions");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "secondary-btn");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(99, "انصراف");
            builder.CloseElement();
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "primary-btn");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            // The button's disabled state mirrors CanConnect, and Connect re-checks CanConnect
            // anyway, because a saved card can call it directly.
            builder.AddAttribute(104, "disabled", !CanConnect);
            builder.AddMarkupContent(105, "اتصال");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The style block is emitted on every render, as a sibling after the overlay element.
        builder.AddMarkupContent(107, DialogStyles);
    }

    private const string DialogStyles = """
        <style>
            .dialog-overlay {
                position: fixed;
                top: 0;
                left: 0;
                right: 0;
                bottom: 0;
                background: rgba(0, 0, 0, 0.35);
                backdrop-filter: blur(2px);
                display: flex;
                align-items: center;
                justify-content: center;
                z-index: 1000;
                opacity: 0;
                pointer-events: none;
                transition: opacity 0.2s;
            }

            .dialog-overlay.visible {
                opacity: 1;
                pointer-events: auto;
            }

            .dialog {
                background: #ffffff;
                border: 1px solid #d3d6dd;
                border-radius: 12px;
                width: 320px;
                max-width: 90vw;
                box-shadow: 0 8px 32px rgba(0, 0, 0, 0.18);
                direction: rtl;
                text-align: right;
            }

            .input-group input {
                direction: ltr;
                text-align: right;
            }

            .dialog-header {
                display: flex;
                align-items: center;
                justify-content: space-between;
                padding: 16px;
                border-bottom: 1px solid #e4e6eb;
            }

            .dialog-header h3 {
                margin: 0;
                font-size: 16px;
                font-weight: 600;
                color: #23262e;
            }

            .close-btn {
                width: 28px;
                height: 28px;
                background: transparent;
                border: none;
                color: #7c818d;
                font-size: 18px;
                cursor: pointer;
                border-radius: 4px;
                display: flex;
                align-items: center;
                justify-content: center;
                transition: all 0.15s;
            }

            .close-btn:hover {
                background: #c2334f;
                color: #ffffff;
            }

            .dialog-content {
                padding: 16px;
            }

            .input-group {
                margin-bottom: 16px;
            }

            .input-group label {
                display: block;
                font-size: 12px;
                color: #5a5f6b;
                margin-bottom: 6px;
            }

            .input-group input {
                width: 100%;
                padding: 10px 12px;
                background: #e4e6eb;
                border: 1px solid #d3d6dd;
                border-radius: 6px;
                color: #23262e;
                font-size: 14px;
                transition: border-color 0.15s;
            }

            .input-group input:focus {
                outline: none;
                border-color: #2f66c9;
            }

            .input-group input:disabled {
                opacity: 0.5;
                cursor: not-allowed;
            }

            .error-message {
                background: rgba(194, 51, 79, 0.1);
                border: 1px solid #c2334f;
                border-radius: 6px;
                padding: 10px 12px;
                margin-bottom: 16px;
                color: #c2334f;
                font-size: 13px;
            }

            .dialog-actions {
                display: flex;
                gap: 8px;
                justify-content: flex-end;
            }

            .primary-btn {
                padding: 10px 20px;
                background: #2f66c9;
                border: none;
                border-radius: 6px;
                color: #ffffff;
                font-size: 14px;
                font-weight: 500;
                cursor: pointer;
                transition: all 0.15s;
            }

            .primary-btn:hover {
                background: #5f6ecb;
            }

            .primary-btn:disabled {
                background: #d3d6dd;
                color: #7c818d;
                cursor: not-allowed;
            }

            .secondary-btn {
                padding: 10px 20px;
                background: transparent;
                border: 1px solid #d3d6dd;
                border-radius: 6px;
                color: #23262e;
                font-size: 14px;
                cursor: pointer;
                transition: all 0.15s;
            }

            .secondary-btn:hover {
                border-color: #2f66c9;
                color: #2f66c9;
            }

            .connecting-state {
                text-align: center;
                padding: 20px 0;
            }

            .connecting-state p {
                color: #5a5f6b;
                margin: 16px 0;
            }

            .cancel-btn {
                padding: 8px 16px;
                background: transparent;
                border: 1px solid #d3d6dd;
                border-radius: 6px;
                color: #c2334f;
                font-size: 13px;
                cursor: pointer;
                transition: all 0.15s;
            }

            .cancel-btn:hover {
                background: rgba(194, 51, 79, 0.1);
                border-color: #c2334f;
            }

            .spinner {
                width: 32px;
                height: 32px;
                border: 3px solid #d3d6dd;
                border-top-color: #2f66c9;
                border-radius: 50%;
                animation: spin 1s linear infinite;
                margin: 0 auto;
            }

            @keyframes spin {
                to { transform: rotate(360deg); }
            }
        </style>
        """;

    protected override void OnInitialized()
    {
        // Both handlers are removed in Dispose, which keeps the subscription balanced over the
        // component's lifetime.
        SessionManager.OnConnectionFailed += HandleConnectionFailed;
        SessionManager.OnRequestDelivered += HandleRequestDelivered;
    }

    protected override void OnParametersSet()
    {
        // Runs on every parameter update. It clears a stale error when the dialog is shown again,
        // but skips this during an attempt so a message set mid-connect is not wiped.
        if (IsVisible && !_isConnecting)
        {
            _errorMessage = "";
        }
    }

    /// <summary>
    /// Sweeps the local network for peers.
    /// </summary>
    private async Task DiscoverPeers()
    {
        // Sets the flag and re-renders before awaiting, so the button shows its searching text and
        // is disabled during the sweep.
        _isDiscovering = true;
        _discoveryNote = "";
        StateHasChanged();
        try
        {
            // The sweep listens for two seconds, and the result is copied into a new list for
            // rendering.
            var peers = await SessionManager.DiscoverLocalPeersAsync(TimeSpan.FromSeconds(2));
            _discoveredPeers = peers.ToList();
            // An empty result gives a hint to enter the address by hand. Three peers, for example,
            // give a note that starts with "3" and asks the user to pick one.
            _discoveryNote = peers.Count == 0
                ? "همتایی در شبکه پیدا نشد؛ آدرس را دستی وارد کنید."
                : $"{peers.Count} همتا پیدا شد؛ یکی را انتخاب کنید.";
        }
        catch (Exception ex)
        {
            // Discovery failures go through the same exception mapping as connect failures and are
            // shown as the discovery note, not as the error message.
            _discoveryNote = DescribeConnectException(ex);
        }
        finally
        {
            _isDiscovering = false;
            StateHasChanged();
        }
    }

    /// <summary>Fills the ID/endpoint fields from a discovered peer.</summary>
    private void UsePeer(DiscoveredPeer peer)
    {
        // Fills both the ID and the direct address from the peer. The password field is left as
        // typed.
        _peerId = peer.ClientId;
        _localEndpoint = peer.Endpoint.ToString();
        StateHasChanged();
    }

    /// <summary>Connects to a remembered card without re-typing its ID and password.</summary>
    private async Task ConnectFromSavedCardAsync((string PeerId, string Password) card)
    {
        // Overwrites the form fields and blanks the direct address, so a saved card always
        // connects without a direct endpoint. Connect's own guard still applies.
        _peerId = card.PeerId;
        _password = card.Password;
        _localEndpoint = "";
        await Connect();
    }

    private async Task Connect()
    {
        // Stops a second click or an empty ID. This guard matters for the saved-card path, which
        // does not go through the button's disabled state.
        if (!CanConnect) return;

        _isConnecting = true;
        _checkingLicense = true;
        _cancelRequested = false;
        _errorMessage = "";
        StateHasChanged();

        // The viewer must be licensed before its own connection is allowed. A failed check
        // isn't a refused attempt — it's a local/setup problem (missing file, server down),
        // so it's surfaced as-is instead of being told the host refused.
        var licenseCheck = await License.CheckSavedAsync();
        // After the licence await, cancel is checked first. If the user cancelled during the
        // check, the attempt stops here with no error and no session.
        _checkingLicense = false;
        if (_cancelRequested)
        {
            _isConnecting = false;
            StateHasChanged();
            return;
        }
        if (licenseCheck.Status != LicenseStatus.Valid)
        {
            _errorMessage = LicenseService.Describe(licenseCheck);
            _isConnecting = false;
            StateHasChanged();
            return;
        }
        // Both flags are reset before the session request, so an approval state left from an
        // earlier attempt cannot show.
        _cancelRequested = false;
        _requestDelivered = false;

        // Continuations run asynchronously, so a TrySetResult from the open callback, a failure
        // event or the timeout timer does not run the rest of Connect inline on that caller's
        // thread.
        _approvalTcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The ID is captured once, so the remembered card and the timeout message name the peer
        // this attempt used, even after Close clears _peerId.
        var connectingPeer = _peerId;
        StateHasChanged();

        ViewerSession? session;
        try
        {
            // The callback runs when the session actually opens. It adds the tab, saves the card,
            // and then resolves the approval with true.
            session = await SessionManager.CreateSessionAsync(connectingPeer, _password, JSRuntime, s =>
            {
                // Tab strip shows every active viewer session.
                if (!string.IsNullOrEmpty(WindowId))
                {
                    TabManager.AddTab(WindowId, s.SessionId);
                }
                // Only a connection that actually opened is worth
                // remembering: a wrong-password attempt must not enter the
                // saved-connection book and shadow an earlier good card.
                SavedConnectionStore.Remember(connectingPeer, _password);
                _approvalTcs?.TrySetResult(true);
            }, _localEndpoint);
        }
        catch (Exception ex)
        {
            // An exception from session creation ends the attempt at once with a mapped message,
            // without waiting for approval.
            _errorMessage = DescribeConnectException(ex);
            _isConnecting = false;
            StateHasChanged();
            return;
        }

        // A null session ends the attempt. A message already set by HandleConnectionFailed during
        // creation is kept, and only an empty one is replaced with the generic failure text.
        if (session == null)
        {
            // Bring-up failed.
            if (string.IsNullOrEmpty(_errorMessage))
                _errorMessage = "ایجاد نشست ناموفق بود.";
            _isConnecting = false;
            StateHasChanged();
            return;
        }

        // The 25-second window starts after the session object exists and does not count the
        // licence check. The using statement disposes it when Connect returns.
        using var timeoutCts = new CancellationTokenSource(
            TimeSpan.FromSeconds(ConnectTimeoutSeconds));
        // When the timeout fires, it resolves the approval with false. If approval already
        // resolved, TrySetResult does nothing.
        var registration = timeoutCts.Token.Register(() => _approvalTcs?.TrySetResult(false));

        try
        {
            // Waits for the first result to arrive: true from the open callback, or false from
            // cancel, a failure event or the timeout.
            await _approvalTcs.Task;
        }
        finally
        {
            // Disposing the registration here keeps a later timeout from touching the completion
            // source once the wait is over.
            await registration.DisposeAsync();
        }

        // On approval, the parent is told the SessionId, and Close then resets the fields and
        // raises OnClose.
        if (_approvalTcs.Task.Result)
        {
            await OnConnected.InvokeAsync(session.SessionId);
            await Close();
            return;
        }

        // A user cancel removes the half-open session and returns to the form without an error.
        if (_cancelRequested)
        {
            SessionManager.RemoveSessionAsync(session.SessionId);
            _isConnecting = false;
            StateHasChanged();
            return;
        }

        // An empty message at this point means no failure event arrived, so the timeout caused the
        // false result. For example, with 25 seconds the text names the peer and says the host did
        // not answer in 25 seconds. Only this timeout path removes the session here.
        if (string.IsNullOrEmpty(_errorMessage))
        {
            _errorMessage = $"میزبان «{connectingPeer}» در {ConnectTimeoutSeconds} ثانیه پاسخ نداد. " +
                            "ممکن است آفلاین باشد، درخواست را نپذیرفته باشد یا فایروال مانع شده باشد.";
            SessionManager.RemoveSessionAsync(session.SessionId);
        }
        _isConnecting = false;
        StateHasChanged();
    }

    /// <summary>
    /// The first matching arm wins. Socket, HTTP, cancellation and the "Not connected"
    /// InvalidOperationException are reported as signalling-server problems. Any other exception
    /// shows its own message passed through PersianText.T.
    /// </summary>
    private static string DescribeConnectException(Exception ex) => ex switch
    {
        System.Net.WebSockets.WebSocketException => "ارتباط با سرور سیگنالینگ برقرار نشد (خطای WebSocket). اتصال اینترنت را بررسی کنید.",
        System.Net.Http.HttpRequestException => "ارتباط با سرور سیگنالینگ برقرار نشد (خطای شبکه). اتصال اینترنت را بررسی کنید.",
        TaskCanceledException => "زمان انتظار برای رسیدن به سرور سیگنالینگ به پایان رسید. اتصال اینترنت را بررسی کنید.",
        InvalidOperationException iop when iop.Message.Contains("Not connected") => "ارتباط با سرور سیگنالینگ قطع شد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.",
        _ => $"اتصال ناموفق بود: {PersianText.T(ex.Message)}",
    };

    /// <summary>
    /// Cancel during the licence check is picked up by Connect after its await. Cancel during the
    /// approval wait resolves the source with false, so Connect takes its cancel branch and removes
    /// the session. Clearing _isConnecting shows the form at once.
    /// </summary>
    private void CancelConnect()
    {
        _cancelRequested = true;
        _checkingLicense = false;
        // Release Connect's 25s-timeout path (which would otherwise show the misleading
        // "host did not respond" error) before it can fire — resolved as a miss, not a reply.
        _approvalTcs?.TrySetResult(false);
        _isConnecting = false;
        StateHasChanged();
    }

    /// <summary>
    /// The request reached the host and now waits on its approval; only a
    /// no-password attempt needs that approval, so only it shows this state.
    /// </summary>
    private void HandleRequestDelivered(string peerId)
    {
        // The event is ignored when it is for another peer, when no attempt is running, when it is
        // a repeat, or when a password was given, since a password attempt needs no approval.
        if (peerId != _peerId || !_isConnecting || _requestDelivered
            || !string.IsNullOrWhiteSpace(_password)) return;

        _requestDelivered = true;
        // The event may arrive outside the component's dispatcher, so the re-render goes through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private void HandleConnectionFailed(string peerId, string message)
    {
        // The failure is accepted when it names the current peer, or when it has no peer and an
        // attempt is running. Resolving the source with false releases Connect's wait, and Connect
        // then keeps this message rather than using the timeout text.
        if (peerId == _peerId || (string.IsNullOrEmpty(peerId) && _isConnecting))
        {
            _errorMessage = HumanizeError(message);
            _isConnecting = false;
            _approvalTcs?.TrySetResult(false);
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Turns a failure reason into its Persian text; an empty reason gets a generic message.
    /// </summary>
    private static string HumanizeError(string? message)
    {
        // A null, empty or whitespace-only reason becomes a generic "unknown error" message.
        // Anything else is passed through PersianText.T.
        if (string.IsNullOrWhiteSpace(message)) return "اتصال ناموفق بود (خطای نامشخص).";
        return PersianText.T(message);
    }

    private void HandleOverlayClick()
    {
        // Backdrop clicks are ignored during an attempt, so an attempt in progress cannot be
        // dismissed by a click outside the dialog.
        if (!_isConnecting)
        {
            Close();
        }
    }

    /// <summary>
    /// Resets the ID, password, error and attempt flags before raising OnClose. The direct address,
    /// discovered peers, discovery note and any open session are left as they are.
    /// </summary>
    private async Task Close()
    {
        _peerId = "";
        _password = "";
        _errorMessage = "";
        _isConnecting = false;
        _checkingLicense = false;
        _requestDelivered = false;
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Stops any pending auto-dismiss and unsubscribes both handlers, so SessionManager events no
    /// longer reach this component once it is disposed.
    /// </summary>
    public void Dispose()
    {
        _noticeAutoDismiss.Dispose();
        SessionManager.OnConnectionFailed -= HandleConnectionFailed;
        SessionManager.OnRequestDelivered -= HandleRequestDelivered;
    }
}
