/*
 * Renders, by hand in BuildRenderTree, a Blazor panel that stages TURN relay settings and shows
 * the live relay state from the Live parameter. Reload copies the user's NetworkConfigService
 * settings into Row objects, and each edit replaces a row's TurnServerSettings record with a
 * modified copy and marks the panel dirty. Save validates every row with TurnEndpoint.TryParse and
 * writes the mode and the canonical server list through Config.Apply. It then stores typed
 * passwords in TurnCredentialStore under each server id and reloads. Test runs a
 * TurnConnectionTester against one row and, if that row is already saved, records the result in
 * configuration. An external configuration change triggers a reload only while nothing is staged.
 */
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Shared;

/// <summary>
/// Holds staged state between renders: the mode and the rows change only in memory until Save
/// pushes them through Config.Apply, and Dispose must run to detach the EffectiveChanged handler
/// attached in OnInitialized.
/// </summary>
public class TurnServerPanel : ComponentBase, IDisposable
{
    // Changes stage here and reach durable configuration only via Save, so a typo cannot
    // silently replace a working server. The password is held per row beside the stored
    // credential: it is never written into NetworkConfiguration, never logged, and leaving
    // the box empty keeps the existing one.
    [Parameter]
    public LiveLinkStats? Live { get; set; }

    [Inject]
    private ILogger<TurnServerPanel> Log { get; set; } = null!;

    [Inject]
    private NetworkConfigService Config { get; set; } = null!;

    /// <summary>
    /// Staged mode, loaded from Config.User by Reload and written back only by Save.
    /// </summary>
    private TurnMode _mode = TurnMode.ServerOffered;
    /// <summary>
    /// One Row per configured server, in on-screen order; Move keeps each Priority in step with
    /// this order.
    /// </summary>
    private List<Row> _rows = new();
    /// <summary>
    /// Status line under the buttons; an empty string hides the span, and Reload clears it.
    /// </summary>
    private string _message = "";
    /// <summary>
    /// Chooses the "bad" rather than the "ok" class for the status span.
    /// </summary>
    private bool _messageIsError;
    /// <summary>
    /// True while edits are unsaved; it blocks external reloads in OnExternalChange and enables the
    /// live-session warning.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Stylesheet for the classes used in the markup, emitted as a style element at the end of each
    /// render; the outcome-success, outcome-failed and outcome-notexecuted selectors match the
    /// class names TestSteps builds from TurnTestOutcome.
    /// </summary>
    private const string Styles = @"
    .turn-server {
        border: 1px solid #e3e6eb;
        border-radius: 8px;
        padding: .6rem .7rem;
        margin: .5rem 0;
    }

    .turn-server .uri {
        flex: 1 1 22rem;
        min-width: 16rem;
    }

    .turn-enable {
        font-size: .8rem;
        display: inline-flex;
        align-items: center;
        gap: .3rem;
    }

    .turn-steps {
        width: 100%;
        border-collapse: collapse;
        font-size: .78rem;
        margin-top: .5rem;
    }

        .turn-steps td {
            border-bottom: 1px solid #eef0f3;
            padding: .25rem .4rem;
        }

        .turn-steps .idx {
            width: 1.6rem;
            color: #7c818d;
        }

        .turn-steps .verdict {
            width: 5rem;
            font-weight: 600;
        }

        .turn-steps .detail {
            color: #3a3f49;
        }

        .turn-steps .ms {
            width: 4rem;
            color: #7c818d;
            text-align: left;
        }

        .turn-steps .outcome-success .verdict {
            color: #1c7c3c;
        }

        .turn-steps .outcome-failed .verdict {
            color: #b3261e;
        }

        .turn-steps .outcome-notexecuted .verdict {
            color: #9aa0ab;
        }

    .code {
        color: #b3261e;
        font-size: .72rem;
    }

    .warn {
        color: #8a6d1f;
    }
";

    /// <summary>
    /// Builds two cards, a settings card and a live relay status card, using fixed sequence numbers
    /// so Blazor can diff renders; helper methods open their own regions, which lets them restart
    /// numbering at zero.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-head");
        builder.AddMarkupContent(4, "<h2>پیکربندی سرور TURN</h2>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row");
        // Each mode button gets its own sequence number because ModeButton wraps its elements in a
        // region.
        ModeButton(builder, 7, TurnMode.Off);
        ModeButton(builder, 8, TurnMode.ServerOffered);
        ModeButton(builder, 9, TurnMode.Manual);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "muted");
        // The note text follows the staged mode, so it changes as soon as a mode button is
        // clicked, before anything is saved.
        builder.AddContent(12, _modeNote);
        builder.AddMarkupContent(13, " این انتخاب به اعداد کیفیت تصویر ربطی ندارد و با هر تنظیمی اعمال می‌شود. ");
        builder.CloseElement();

        // Rows are only shown in Manual mode, but they stay in _rows in every mode and Save writes
        // the whole list regardless of the mode chosen.
        if (_mode == TurnMode.Manual)
        {
            if (_rows.Count == 0)
                builder.AddMarkupContent(14, "<p class=\"muted\">هنوز هیچ سروری وارد نشده است.</p>");
            // Every row reuses sequence 15; ServerRow opens a region per row, so the numbers
            // inside each row do not collide.
            foreach (var row in _rows)
                ServerRow(builder, 15, row);

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "row");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddContent(21, "افزودن سرور");
            builder.CloseElement();
            builder.AddMarkupContent(22, "<span class=\"muted\">نمونه: turn:turn.example.com:3478?transport=udp · turns:turn.example.com:5349?transport=tcp</span>");
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn primary");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(28, "اعمال تغییرات TURN");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddContent(32, "بازخوانی");
        builder.CloseElement();
        // The span appears only once Say has set a non-empty message.
        if (_message.Length > 0)
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", _messageIsError ? "bad" : "ok");
            builder.AddContent(35, _message);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Non-null only while the live session holds an allocation and there are unsaved edits.
        if (_liveTurnWarning is not null)
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "muted warn");
            builder.AddContent(38, _liveTurnWarning);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Second card; every value comes from Live, and a null Live shows the dash or fallback
        // text in each cell.
        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "card");
        builder.AddMarkupContent(42, "<h2>وضعیت رله</h2>");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "grid");
        Stat(builder, 45, "حالت TURN", ModeName(_mode));
        Stat(builder, 46, "سرور فعال این نشست", Live?.TurnServerUri ?? "—");
        Stat(builder, 47, "ترنسپورت", Live?.TurnTransport ?? "—");
        // The null-coalescing operator binds tighter than the conditional, so this reads as
        // (allocated ?? false) ? active : (no server URI ? no relay : no lease); a null Live has
        // no URI and falls to the "no relay" text.
        Stat(builder, 48, "وضعیت Allocate",
            Live?.TurnAllocated ?? false ? "اجاره فعال" : Live?.TurnServerUri is null ? "بدون رله" : "اجاره‌ای گرفته نشده");
        Stat(builder, 49, "آدرس رله", Live?.TurnRelayAddress ?? "—");
        Stat(builder, 50, "وضعیت Permission", Live?.TurnPermissionActive ?? false ? "فعال" : "فعال نیست");
        Stat(builder, 51, "ChannelBind", Live?.TurnFraming ?? "—");
        // Formats with no decimals, so an RTT of 42.6 shows as "43ms".
        Stat(builder, 52, "RTT رله", Live?.TurnRelayRttMs is double rtt ? $"{rtt:F0}ms" : "اندازه‌گیری نشده");
        // Lifetime and renewal are joined; for example lifetime 600 and renewal due 45500 ms gives
        // "600s / … 45s", since the millisecond value is divided by 1000 with integer division.
        Stat(builder, 53, "اعتبار اجاره / تمدید بعدی",
            (Live?.TurnLifetimeSeconds is uint lifetime ? $"{lifetime}s" : "—")
            + (Live?.TurnRenewalDueMs is int due ? $" / تمدید در {due / 1000}s" : ""));
        // A null refresh count shows the dash rather than zero, matching the note below that a
        // dash means not measured.
        Stat(builder, 54, "تعداد Refresh", Live?.TurnRefreshCount?.ToString() ?? "—");
        Stat(builder, 55, "آخرین خطا", Live?.TurnLastError ?? "بدون خطا");
        // CredentialSummary reports only whether a password is stored for the row matching the
        // live server, never the password itself.
        Stat(builder, 56, "رمز", CredentialSummary);
        builder.CloseElement();
        builder.AddMarkupContent(57, "<p class=\"muted\">مقادیر این پنل از همان سوکت و همان اجاره‌ای خوانده می‌شود که نشست استفاده می‌کند؛ «—» یعنی اندازه‌گیری نشده، نه صفر. رمز عبور در هیچ‌کدام از این سطرها نمایش داده نمی‌شود.</p>");
        builder.CloseElement();

        builder.AddMarkupContent(58, "<style>" + Styles + "</style>");
    }

    /// <summary>
    /// Draws one mode toggle; the lambda captures this call's mode, so each button passes its own
    /// value to SetMode.
    /// </summary>
    private void ModeButton(RenderTreeBuilder builder, int sequence, TurnMode mode)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        // The current mode gets "mode on"; any other gets "mode " with a trailing space.
        builder.AddAttribute(1, "class", "mode " + (_mode == mode ? "on" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
        builder.AddContent(3, ModeName(mode));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes one label/value pair as a div.stat, inside its own region so callers only supply one
    /// outer sequence number.
    /// </summary>
    private static void Stat(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stat");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "b");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the editable controls for one server; text, checkbox and number inputs route through
    /// Edit or EditInt, which swap in a new settings record and mark the panel dirty, while the
    /// password box and clear-password checkbox write straight onto the Row.
    /// </summary>
    private void ServerRow(RenderTreeBuilder builder, int sequence, Row row)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "turn-server");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "turn-enable");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "checkbox");
        builder.AddAttribute(8, "checked", row.Server.Enabled);
        // A checkbox change arrives with a boolean Value, so the pattern test yields true only
        // when the box is now ticked.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Edit(row, s => s with { Enabled = e.Value is true })));
        builder.CloseElement();
        builder.AddContent(10, " فعال ");
        builder.CloseElement();
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "class", "name");
        builder.AddAttribute(13, "placeholder", "نام سرور");
        builder.AddAttribute(14, "value", row.Server.Name);
        builder.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Edit(row, s => s with { Name = Value(e) })));
        builder.CloseElement();
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "uri");
        builder.AddAttribute(18, "placeholder", "turn:turn.example.com:3478?transport=udp");
        builder.AddAttribute(19, "value", row.Server.Uri);
        // The URI is trimmed on every keystroke, so leading or trailing spaces never reach the
        // stored row.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Edit(row, s => s with { Uri = Value(e).Trim() })));
        builder.CloseElement();
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "muted");
        builder.AddContent(23, "اولویت ");
        builder.AddContent(24, row.Server.Priority);
        builder.CloseElement();
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(row, -1)));
        // The up button is disabled for the first row and the down button below is disabled for
        // the last, so Move's bounds check is a second guard.
        builder.AddAttribute(28, "disabled", _rows.IndexOf(row) <= 0);
        builder.AddContent(29, "↑");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(row, 1)));
        builder.AddAttribute(33, "disabled", _rows.IndexOf(row) >= _rows.Count - 1);
        builder.AddContent(34, "↓");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(row)));
        builder.AddContent(38, "حذف");
        builder.CloseElement();
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "btn primary");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Test(row)));
        // Disabled while a test is running on this row, so the UI cannot start a second Test for
        // it.
        builder.AddAttribute(42, "disabled", row.Testing);
        builder.AddContent(43, row.Testing ? "در حال تست…" : "تست سرور TURN");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "grid");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "param");
        builder.AddMarkupContent(48, "<label>نام کاربری</label>");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "value", row.Server.Username);
        builder.AddAttribute(51, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Edit(row, s => s with { Username = Value(e).Trim() })));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "param");
        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "title", "رمز فقط در حافظه‌ی رمزنگاری‌شده‌ی ویندوز (DPAPI) و در فایل دیگری ذخیره می‌شود؛ در این صفحه دوباره نمایش داده نمی‌شود و در لاگ و خروجی JSON نمی‌آید.");
        builder.AddContent(56, "رمز عبور ");
        // HasStored comes from TurnCredentialStore.HasPassword in Reload; the stored value itself
        // is never read into the page.
        builder.AddContent(57, row.HasStored ? "(ذخیره شده)" : "(ذخیره نشده)");
        builder.CloseElement();
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "password");
        builder.AddAttribute(60, "autocomplete", "new-password");
        builder.AddAttribute(61, "placeholder", PasswordHint(row));
        // Bound to the row's in-memory password only; Save and a successful Test reset it to empty
        // once it is stored.
        builder.AddAttribute(62, "value", row.Password);
        builder.AddAttribute(63, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => row.Password = Value(e)));
        builder.CloseElement();
        // The clear option is only offered when a password is stored, and Save likewise acts on
        // ClearPassword only while HasStored is true.
        if (row.HasStored)
        {
            builder.OpenElement(64, "label");
            builder.AddAttribute(65, "class", "turn-enable");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "checkbox");
            builder.AddAttribute(68, "checked", row.ClearPassword);
            builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => row.ClearPassword = e.Value is true));
            builder.CloseElement();
            builder.AddContent(70, " پاک کردن رمز ذخیره‌شده ");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "param");
        builder.AddMarkupContent(73, "<label>ترنسپورت</label>");
        builder.OpenElement(74, "select");
        // The selected option comes from the row's Transport property; unrecognised kinds show as
        // UDP.
        builder.AddAttribute(75, "value", TransportName(row));
        // Choosing a transport rewrites the URI through EditTransport and WithTransport instead of
        // storing a separate field, so the scheme and port follow the choice.
        builder.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => EditTransport(row, Value(e))));
        TransportOption(builder, 77, "udp", "UDP");
        TransportOption(builder, 78, "tcp", "TCP");
        TransportOption(builder, 79, "tls", "TLS");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "param");
        builder.AddMarkupContent(82, "<label title=\"مبلغ عددی پورت در URI تعیین می‌شود؛ 3478 برای turn و 5349 برای turns.\">پورت</label>");
        builder.OpenElement(83, "input");
        // Read-only and derived from the URI on each render; a URI that does not parse shows a
        // dash.
        builder.AddAttribute(84, "value", PortOf(row));
        builder.AddAttribute(85, "readonly", true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "param");
        builder.AddMarkupContent(88, "<label>مهلت اتصال (ms)</label>");
        builder.OpenElement(89, "input");
        builder.AddAttribute(90, "type", "number");
        // min, max and step are browser hints only; EditInt stores any value that int.TryParse
        // accepts.
        builder.AddAttribute(91, "min", "1000");
        builder.AddAttribute(92, "max", "30000");
        builder.AddAttribute(93, "step", "500");
        builder.AddAttribute(94, "value", row.Server.ConnectionTimeoutMs);
        builder.AddAttribute(95, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => EditInt(row, e, (s, v) => s with { ConnectionTimeoutMs = v })));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "param");
        builder.AddMarkupContent(98, "<label>مهلت Allocate (ms)</label>");
        builder.OpenElement(99, "input");
        builder.AddAttribute(100, "type", "number");
        builder.AddAttribute(101, "min", "1000");
        builder.AddAttribute(102, "max", "60000");
        builder.AddAttribute(103, "step", "500");
        builder.AddAttribute(104, "value", row.Server.AllocationTimeoutMs);
        builder.AddAttribute(105, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => EditInt(row, e, (s, v) => s with { AllocationTimeoutMs = v })));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "param");
        builder.AddMarkupContent(108, "<label title=\"عدد کمتر اول امتحان می‌شود. با جابه‌جایی ردیف‌ها بازنویسی می‌شود.\">اولویت</label>");
        builder.OpenElement(109, "input");
        builder.AddAttribute(110, "type", "number");
        builder.AddAttribute(111, "min", "1");
        builder.AddAttribute(112, "max", "9999");
        // Typed priorities hold only until the next Move, which renumbers every row as 100, 200,
        // 300 and so on.
        builder.AddAttribute(113, "value", row.Server.Priority);
        builder.AddAttribute(114, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => EditInt(row, e, (s, v) => s with { Priority = v })));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Shown only when the settings carry an expiry; the time is displayed in local time and
        // flagged once it is at or before now.
        if (row.Server.CredentialExpiresAt is DateTimeOffset expires)
        {
            builder.OpenElement(115, "p");
            builder.AddAttribute(116, "class", "muted");
            builder.AddContent(117, "اعتبار credential این سرور: ");
            builder.AddContent(118, expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AddContent(119, expires <= DateTimeOffset.Now ? " — گذشته است و احراز هویت رد می‌شود." : "");
            builder.CloseElement();
        }

        // A test run in this panel takes precedence; otherwise the last result saved in
        // configuration is shown from Saved.
        if (row.Report is not null)
        {
            TestSteps(builder, 120, row.Report);
        }
        else if (row.Saved?.LastTestUtc is not null)
        {
            var saved = row.Saved;
            builder.OpenElement(121, "p");
            builder.AddAttribute(122, "class", "muted");
            builder.AddContent(123, "آخرین تست ذخیره‌شده: ");
            builder.AddContent(124, saved.LastTestUtc);
            builder.AddContent(125, " — ");
            // LastTestStage is the first failure's stage name as written by Test, or null when
            // there was no failure.
            builder.AddContent(126, saved.LastTestCarriedMedia ? "Media منتقل شد" : "متوقف در " + saved.LastTestStage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void TransportOption(RenderTreeBuilder builder, int sequence, string value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a report as one table row per step, then a media-readiness line followed by
    /// report.Summary(); inside the loop the same sequence numbers repeat for each step.
    /// </summary>
    private static void TestSteps(RenderTreeBuilder builder, int sequence, TurnTestReport report)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "turn-steps");
        builder.OpenElement(2, "tbody");
        foreach (var step in report.Steps)
        {
            builder.OpenElement(3, "tr");
            // For example Outcome Failed becomes "outcome-failed", the selector the stylesheet
            // colours red.
            builder.AddAttribute(4, "class", "outcome-" + step.Outcome.ToString().ToLowerInvariant());
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "class", "idx");
            // Numbers steps from one by the stage's enum value, so the index follows the stage
            // rather than the step's position in the list.
            builder.AddContent(7, (int)step.Stage + 1);
            builder.CloseElement();
            builder.OpenElement(8, "td");
            builder.AddContent(9, StageName(step.Stage));
            builder.CloseElement();
            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "class", "verdict");
            builder.AddContent(12, Verdict(step.Outcome));
            builder.CloseElement();
            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "detail");
            builder.AddContent(15, step.Detail);
            if (step.Code is not null)
            {
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "code");
                builder.AddContent(18, "[");
                builder.AddContent(19, step.Code);
                builder.AddContent(20, "]");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(21, "td");
            builder.AddAttribute(22, "class", "ms");
            // An elapsed time of zero leaves the cell blank instead of showing "0ms".
            builder.AddContent(23, step.ElapsedMs > 0 ? $"{step.ElapsedMs}ms" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "muted");
        if (report.CarriesMedia)
            builder.AddMarkupContent(26, "<span class=\"ok\">این رله Media را منتقل می‌کند.</span>");
        else
            builder.AddMarkupContent(27, "<span class=\"bad\">این رله برای انتقال Media آماده نیست؛ موفق شدن Allocate به معنی آماده بودن آن نیست.</span>");
        builder.AddContent(28, report.Summary());
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every outcome other than Success and Failed, such as NotExecuted, gets the "not done" label.
    /// </summary>
    private static string Verdict(TurnTestOutcome outcome) => outcome switch
    {
        TurnTestOutcome.Success => "موفق",
        TurnTestOutcome.Failed => "ناموفق",
        _ => "انجام نشد",
    };

    /// <summary>
    /// Subscribes before the first Reload so a change arriving during initialisation is not missed.
    /// </summary>
    protected override void OnInitialized()
    {
        Config.EffectiveChanged += OnExternalChange;
        Reload();
    }

    /// <summary>
    /// Detaches the handler so the service no longer holds this component after it is removed.
    /// </summary>
    public void Dispose() => Config.EffectiveChanged -= OnExternalChange;

    /// <summary>
    /// Called when the effective configuration changes from outside this panel.
    /// </summary>
    private void OnExternalChange(EffectiveNetworkConfig effective)
    {
        // Unsaved edits are kept; reloading now would discard what the user has staged.
        if (_dirty)
            return;
        // The event may fire off the renderer's thread, so Reload, which calls StateHasChanged, is
        // marshalled through InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(Reload);
    }

    /// <summary>
    /// Rebuilds the staging state from the user's saved configuration, dropping unsaved edits,
    /// typed passwords and test reports.
    /// </summary>
    private void Reload()
    {
        var network = Config.User;
        _mode = network.Turn.Mode;
        // Each Row gets a copy made with the record's with expression as its working settings, so
        // edits replace that copy and do not touch the configuration's object, while Saved keeps
        // the loaded instance for the last stored test result.
        _rows = network.Turn.Servers.Select(s => new Row
        {
            Server = s with { },
            HasStored = TurnCredentialStore.HasPassword(s.Id),
            Saved = s,
        }).ToList();
        _dirty = false;
        _message = "";
        // Needed because Reload is also called from OnExternalChange and Save, not only from UI
        // event handlers.
        StateHasChanged();
    }

    // What the three modes mean in practice, so the choice is legible without the docs.
    private string _modeNote => _mode switch
    {
        TurnMode.Off =>
            "با حالت خاموش، حتی اگر سرور حساب کاربری TURN پیشنهاد کند، هیچ رله‌ای شماره‌گیری نمی‌شود؛ مسیر فقط UDP مستقیم یا رله‌ی WebSocket است.",
        TurnMode.ServerOffered =>
            "در حالت خودکار، سرور حساب کاربری آدرس رله را تعیین می‌کند و ردیف‌های دستی استفاده نمی‌شوند.",
        _ => "در حالت دستی، سرورها به ترتیب اولویت شماره‌گیری می‌شوند و اولین موردی که URI معتبر و رمز لازم دارد برای این نشست انتخاب می‌شود.",
    };

    // Shown only while a live session already holds an allocation: changing the list then
    // cannot move that allocation, so the user should not expect an immediate effect.
    private string? _liveTurnWarning =>
        Live?.TurnAllocated == true && _dirty
            ? "این نشست روی رله‌ای است که همین حالا اجاره گرفته شده؛ تغییرات ذخیره‌شده از نشست بعدی اعمال می‌شود و اتصال جاری را قطع نمی‌کند."
            : null;

    /// <summary>
    /// Describes the stored credential for whichever row's URI equals the live session's server
    /// URI, ignoring case; with no live URI or no matching row it says the credential does not
    /// relate to this session.
    /// </summary>
    private string CredentialSummary
    {
        get
        {
            // The lambda checks Live's URI for null before comparing, so Live.TurnServerUri is
            // only read when it exists.
            var active = _rows.FirstOrDefault(r => Live?.TurnServerUri is not null
                                                && string.Equals(r.Server.Uri, Live.TurnServerUri, StringComparison.OrdinalIgnoreCase));
            if (active is null)
                return "مربوط به این نشست نیست";
            return active.HasStored ? "در فروشگاه امن ذخیره شده (DPAPI)" : "ذخیره نشده";
        }
    }

    /// <summary>
    /// Picking the mode already selected returns early, so a mere click does not mark the panel
    /// dirty.
    /// </summary>
    private void SetMode(TurnMode mode)
    {
        if (mode == _mode)
            return;
        _mode = mode;
        _dirty = true;
    }

    /// <summary>
    /// Central edit path: the mutate delegate returns a modified copy of the record, which replaces
    /// the row's settings and marks the panel dirty.
    /// </summary>
    private void Edit(Row row, Func<TurnServerSettings, TurnServerSettings> mutate)
    {
        row.Server = mutate(row.Server);
        _dirty = true;
    }

    /// <summary>
    /// Reads a text input's value, turning null into an empty string; the cast expects the value to
    /// arrive as a string.
    /// </summary>
    private static string Value(ChangeEventArgs e) => (string?)e.Value ?? "";

    // Rejects non-numeric input outright instead of substituting a default, so a typo
    // cannot silently shorten an allocation or shift a row out of the priority order.
    private void EditInt(Row row, ChangeEventArgs e, Func<TurnServerSettings, int, TurnServerSettings> set)
    {
        // For example, clearing the field sends "", which fails to parse, so the previous value
        // stays; "2500" is stored as 2500.
        if (!int.TryParse(Value(e), out var value))
            return;
        Edit(row, s => set(s, value));
    }

    /// <summary>
    /// Maps the select's value to a transport kind; any value other than "tcp" or "tls" falls back
    /// to UDP.
    /// </summary>
    private void EditTransport(Row row, string transport)
    {
        var kind = transport switch
        {
            "tcp" => TurnTransportKind.Tcp,
            "tls" => TurnTransportKind.TlsOverTcp,
            _ => TurnTransportKind.Udp,
        };
        Edit(row, s => s with { Uri = WithTransport(s.Uri, kind) });
    }

    /// <summary>
    /// Rebuilds a TURN URI for a transport kind, replacing any query and forcing the default port
    /// for that kind.
    /// </summary>
    private static string WithTransport(string uri, TurnTransportKind kind)
    {
        // The transport decides the scheme (turns is always TLS) and the port; only the
        // host typed by the user is kept.
        var hostPort = uri.Split('?')[0];
        // Switches to the turns scheme by dropping everything up to the first colon; with no
        // colon, IndexOf returns -1, the slice starts at 0 and the whole string is kept after
        // "turns:".
        if (kind == TurnTransportKind.TlsOverTcp && !hostPort.StartsWith("turns:"))
            hostPort = "turns:" + hostPort[(hostPort.IndexOf(':') + 1)..];
        if (kind != TurnTransportKind.TlsOverTcp && hostPort.StartsWith("turns:"))
            hostPort = "turn:" + hostPort[6..];

        // Trace: "turn:relay.host:3478?transport=udp" with TlsOverTcp gives hostPort
        // "turns:relay.host:3478", authority "relay.host:3478", port 5349 and host "relay.host".
        var authority = hostPort[(hostPort.IndexOf(':') + 1)..];
        var port = kind switch
        {
            TurnTransportKind.Udp => 3478,
            TurnTransportKind.Tcp => 3478,
            _ => 5349,
        };
        // LastIndexOf drops only a trailing port; an authority with no colon is taken whole as the
        // host.
        var host = authority.Contains(':') ? authority[..authority.LastIndexOf(':')] : authority;
        var scheme = kind == TurnTransportKind.TlsOverTcp ? "turns" : "turn";
        // The result always carries the transport query built by TurnEndpoint.TransportName, so a
        // user-typed port is replaced by 3478 or 5349.
        return $"{scheme}:{host}:{port}?transport={TurnEndpoint.TransportName(kind)}";
    }

    /// <summary>
    /// The placeholder tells the user that typing replaces a stored password and that leaving the
    /// box empty keeps it.
    /// </summary>
    private static string PasswordHint(Row row) => row.HasStored
        ? "برای تغییر، رمز جدید بنویسید"
        : "رمز";

    private static string TransportName(Row row) => row.Server.Transport switch
    {
        TurnTransportKind.Tcp => "tcp",
        TurnTransportKind.TlsOverTcp => "tls",
        _ => "udp",
    };

    /// <summary>
    /// Parses the URI on each render; a parse failure shows a dash instead of throwing.
    /// </summary>
    private static string PortOf(Row row) =>
        TurnEndpoint.TryParse(row.Server.Uri, out var endpoint)
            ? endpoint.Port.ToString()
            : "—";

    /// <summary>
    /// Appends a staged server with a fresh 32-hex-digit id and a sample URI; it exists only in
    /// memory until Save.
    /// </summary>
    private void Add()
    {
        // With two rows already present the new row gets priority 300, the same value Move's 100 ×
        // (index + 1) numbering gives the third row.
        _rows.Add(new Row
        {
            Server = new TurnServerSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "",
                Uri = "turn:turn.example.com:3478?transport=udp",
                Priority = 100 + 100 * _rows.Count,
            },
        });
        // Adding a server means preferring it, so Manual is the honest result; otherwise
        // a row the user just typed in could sit unused beside an offered relay.
        _mode = TurnMode.Manual;
        _dirty = true;
    }

    /// <summary>
    /// Takes the row out of the staged list, while any stored password is deleted at once rather
    /// than at Save.
    /// </summary>
    private void Remove(Row row)
    {
        _rows.Remove(row);
        _dirty = true;
        // A stored password would otherwise outlive its row, still readable by anyone
        // later handed the same server id.
        if (!row.HasStored)
            return;
        // On failure the row is still gone from the list and the store's error text is shown.
        if (TurnCredentialStore.Remove(row.Server.Id, out var error))
            Say($"سرور حذف شد و رمز ذخیره‌شده‌ی آن هم پاک شد.");
        else
            Say($"سرور حذف شد، اما رمز ذخیره‌شده‌ی آن پاک نشد: {error}", error: true);
    }

    /// <summary>
    /// Swaps a row with its neighbour in the given direction and renumbers all priorities.
    /// </summary>
    private void Move(Row row, int direction)
    {
        var index = _rows.IndexOf(row);
        var target = index + direction;
        // An index of -1, meaning the row is no longer in the list, or a target past either end
        // leaves the list untouched.
        if (index < 0 || target < 0 || target >= _rows.Count)
            return;
        (_rows[index], _rows[target]) = (_rows[target], _rows[index]);
        // Priority has to follow the order on screen, or a reordered list would still be
        // attempted in its old sequence no matter where the rows sit now.
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Server = _rows[i].Server with { Priority = 100 * (i + 1) };
        // Example: A(100), B(200), C(300); moving C up gives A, C, B, renumbered so C has 200 and
        // B has 300.
        _dirty = true;
    }

    // Every row is checked against the same grammar URI-canonicalisation uses, so invalid
    // input surfaces here as a clear message instead of surviving as junk in the file.
    private void Save()
    {
        // Collects every problem before reporting, so all invalid rows appear in one message.
        var problems = new List<string>();
        foreach (var row in _rows)
        {
            // A row whose URI does not parse skips the later checks, since its transport is
            // unknown.
            if (!TurnEndpoint.TryParse(row.Server.Uri, out var endpoint, out var reason))
            {
                problems.Add($"«{Name(row)}»: {reason}");
                continue;
            }
            // The client only runs TURN over UDP so far, so TCP and TLS rows are refused
            // outright instead of being saved unusable.
            if (endpoint.Transport != TurnTransportKind.Udp)
                problems.Add($"«{Name(row)}»: این کلاینت فعلاً فقط TURN روی UDP را اجرا می‌کند؛ " +
                              $"«{TurnEndpoint.TransportName(endpoint.Transport)}» را نمی‌شمارد.");
            // A typed password with no username is rejected; an empty password with a username is
            // allowed because a stored one may already exist.
            if (string.IsNullOrWhiteSpace(row.Server.Username) && row.Password.Length > 0)
                problems.Add($"«{Name(row)}»: رمز داده‌اید اما نام کاربری خالی است.");
        }
        if (problems.Count > 0)
        {
            // Nothing is written when any row fails; the staged state stays as it is so the user
            // can correct it.
            Say(string.Join(" · ", problems), error: true);
            return;
        }

        // Writes each row's URI in the canonical form from TurnEndpoint, on copies, so the rows on
        // screen keep what was typed until Reload.
        var snapshot = _rows.Select(r => r.Server with { Uri = Canonical(r) }).ToList();
        // Config.Apply runs the lambda against the configuration, tagged "turn-edit", and returns
        // false when the result is rejected, in which case no passwords are touched.
        if (!Config.Apply(c =>
        {
            c.Turn.Mode = _mode;
            c.Turn.Servers = snapshot;
        }, "turn-edit"))
        {
            Say("ذخیره نشد — مقادیر پس از اعتبارسنجی نامعتبر بودند.", error: true);
            return;
        }

        // The file now records the rows, so each new password is stored under its saved id.
        var savedFailures = new List<string>();
        foreach (var row in _rows)
        {
            // Rows are paired with the written settings by id; a row without a match is skipped.
            var saved = snapshot.FirstOrDefault(s => s.Id == row.Server.Id);
            if (saved is null)
                continue;
            // Clearing is done by saving an empty password under the id; the typed password is
            // discarded whether or not that works.
            if (row.ClearPassword && row.HasStored)
            {
                if (!TurnCredentialStore.TrySavePassword(saved.Id, "", out var failure))
                    savedFailures.Add($"{Name(row)}: {failure}");
                else
                    row.HasStored = false;
                row.Password = "";
                continue;
            }
            // An empty password box leaves any stored password in place.
            if (row.Password.Length == 0)
                continue;
            if (!TurnCredentialStore.TrySavePassword(saved.Id, row.Password, out var error))
            {
                savedFailures.Add($"{Name(row)}: {error}");
                continue;
            }
            row.HasStored = true;
            row.Password = "";
        }

        // Reload rebuilds every row from the saved configuration and rereads HasStored from the
        // store; the message is set after it because Reload clears _message.
        Reload();
        if (savedFailures.Count > 0)
            Say($"لیست سرورها ذخیره شد، اما رمزها ذخیره نشدند: {string.Join(" · ", savedFailures)}", error: true);
        else
            Say("پیکربندی TURN ذخیره شد. از اتصال بعدی استفاده می‌شود؛ نشست جاری قطع نمی‌شود.");
    }

    /// <summary>
    /// Falls back to the raw URI when it does not parse; Save has already rejected such rows, while
    /// Test may pass them to the tester as typed.
    /// </summary>
    private static string Canonical(Row row)
        => TurnEndpoint.TryParse(row.Server.Uri, out var endpoint)
            ? endpoint.CanonicalUri
            : row.Server.Uri;

    /// <summary>
    /// Label used in messages: the row's name, or its URI when the name is blank.
    /// </summary>
    private static string Name(Row row) => string.IsNullOrWhiteSpace(row.Server.Name) ? row.Server.Uri : row.Server.Name;

    /// <summary>
    /// Sets the status line and re-renders, since it is also called after awaits and from Save's
    /// later steps.
    /// </summary>
    private void Say(string text, bool error = false)
    {
        _message = text;
        _messageIsError = error;
        StateHasChanged();
    }

    // The whole staged sequence runs here, so the panel can show what each stage produced
    // instead of collapsing to one line.
    private async Task Test(Row row)
    {
        // The testing state and cleared report are rendered before the await, so the button shows
        // progress and old steps disappear.
        row.Testing = true;
        row.Report = null;
        StateHasChanged();
        try
        {
            // Prefers the password typed in the row, then the stored one, else null.
            var supplied = row.Password.Length > 0
                ? row.Password
                : TurnCredentialStore.TryGetPassword(row.Server.Id, out var stored) ? stored : null;
            // Only reports a missing password; the test still runs with a null password.
            if (row.Server.Username.Length > 0 && supplied is null)
                Say($"«{Name(row)}» نام کاربری دارد اما رمز ذخیره‌شده‌ای ندارد؛ ابتدا رمز را وارد کنید.", error: true);
            // A new tester per run, sharing this component's logger.
            var probe = new TurnConnectionTester(Log);
            // Tests the canonical form of the working settings, so unsaved edits are tested too;
            // with CancellationToken.None the run is not cancelled by this component.
            row.Report = await probe.TestAsync(row.Server with { Uri = Canonical(row) }, supplied, CancellationToken.None);
            // Results are written into configuration only for a row whose id is already saved;
            // other rows keep the report in memory only.
            if (IsSaved(row))
            {
                Config.Apply(
                    c =>
                    {
                        var settings = c.Turn.Servers.FirstOrDefault(s => s.Id == row.Server.Id);
                        if (settings is null)
                            return;
                        // Stored as a UTC timestamp string in "yyyy-MM-dd HH:mm:ss" form, which
                        // the row later displays as the last saved test.
                        settings.LastTestUtc = row.Report.CompletedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        settings.LastTestCarriedMedia = row.Report.CarriesMedia;
                        // Null when the report has no failures.
                        settings.LastTestStage = row.Report.Failures.FirstOrDefault()?.Stage.ToString();
                    },
                    "turn-test");
            }
            // Once the test proves the relay carries media, the secret belongs in protected
            // storage rather than in the row.
            if (row.Password.Length > 0 && row.Report.CarriesMedia)
            {
                // Stores the typed password under the row's id, whether or not the row itself has
                // been saved yet.
                if (TurnCredentialStore.TrySavePassword(row.Server.Id, row.Password, out var error))
                {
                    row.HasStored = true;
                    row.Password = "";
                    Say("رمز پس از موفقیت تست در فروشگاه امن ذخیره شد.");
                }
                else
                    Say($"رمز ذخیره نشد: {error}", error: true);
            }
        }
        catch (Exception ex)
        {
            // Logs the row's name and the exception; no password is passed to the log.
            Log.LogWarning(ex, "[TURN-TEST] The staged test for '{Name}' did not complete", Name(row));
            Say($"تست کامل نشد: {ex.Message}", error: true);
        }
        finally
        {
            // Runs even when the test throws, so the button is re-enabled and the row re-rendered.
            row.Testing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Checks the saved configuration, not the staged rows, for the row's id.
    /// </summary>
    private bool IsSaved(Row row) => Config.User.Turn.Servers.Any(s => s.Id == row.Server.Id);

    /// <summary>
    /// Any mode other than Off and Manual, such as ServerOffered, shows the automatic label.
    /// </summary>
    private static string ModeName(TurnMode mode) => mode switch
    {
        TurnMode.Off => "خاموش",
        TurnMode.Manual => "دستی",
        _ => "خودکار (از سرور)",
    };

    /// <summary>
    /// Stages without a label fall back to the enum name.
    /// </summary>
    private static string StageName(TurnTestStage stage) => stage switch
    {
        TurnTestStage.UriValidation => "۱. اعتبار URI",
        TurnTestStage.DnsResolution => "۲. DNS",
        TurnTestStage.TransportOpen => "۳. باز کردن سوکت",
        TurnTestStage.StunBinding => "۴. Binding از STUN",
        TurnTestStage.Allocate => "۵. Allocate",
        TurnTestStage.RelayedAddress => "۶. آدرس رله",
        TurnTestStage.CreatePermission => "۷. CreatePermission",
        TurnTestStage.ChannelBind => "۸. ChannelBind",
        TurnTestStage.MediaRoundTrip => "۹. رفت و برگشت داده با اندازه Media",
        TurnTestStage.Latency => "۱۰. RTT",
        _ => stage.ToString(),
    };

    /// <summary>
    /// Per-server staging state: the working settings, the password typed but not yet stored, the
    /// stored-credential flag and the latest test report.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Working copy that Edit replaces wholesale on each change.
        /// </summary>
        public TurnServerSettings Server { get; set; } = new();
        /// <summary>
        /// Typed password held only in memory; empty means keep whatever is stored.
        /// </summary>
        public string Password { get; set; } = "";
        /// <summary>
        /// Honoured by Save only while HasStored is true.
        /// </summary>
        public bool ClearPassword { get; set; }
        /// <summary>
        /// Report from a test run in this panel; Reload discards it.
        /// </summary>
        public TurnTestReport? Report { get; set; }
        public bool Testing { get; set; }
        /// <summary>
        /// Whether TurnCredentialStore holds a password for this id, set by Reload and updated
        /// after a store call succeeds.
        /// </summary>
        public bool HasStored { get; set; }
        // The settings as last loaded from the file, which carry the stored test result.
        public TurnServerSettings? Saved { get; set; }
    }
}
