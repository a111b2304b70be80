/*
 * A Blazor component that draws a right-to-left strip of labeled chips. The chips come from a
 * snapshot of live link statistics taken from the injected diagnostic service, plus the state of
 * an optional TCP file channel passed in as a parameter. OnInitialized takes one snapshot at once
 * and then starts a one-second timer that runs Refresh on the renderer through InvokeAsync. Each
 * refresh swaps in a new snapshot and asks for a re-render. BuildRenderTree reads only that
 * snapshot and FileLink, and small helper methods turn each state into a text, a dot color class
 * and a tooltip. Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Shared
{
    // Read-only panel showing the live link measurements collected by the diagnostic
    // service; an unmeasured figure is shown as a dash, never a fake value.
    public class NetworkStatusBar : ComponentBase, IDisposable
    {
        /// <summary>
        /// Both services are filled in by injection before OnInitialized runs, so the default!
        /// placeholders are never read.
        /// </summary>
        [Inject] private ILogger<NetworkStatusBar> Logger { get; set; } = default!;
        [Inject] private NetworkDiagnosticService Diagnostics { get; set; } = default!;

        // The TCP file channel shown for this session.
        [Parameter] public TcpFileLinkCoordinator? FileLink { get; set; }

        /// <summary>
        /// Starts as an empty snapshot so _live is never null. Refresh replaces it as a whole
        /// object and this component never modifies it.
        /// </summary>
        private LiveLinkStats _live = new LiveLinkStats();
        /// <summary>
        /// Stays null until OnInitialized creates it; Dispose uses a null-conditional call so it
        /// can run before that.
        /// </summary>
        private Timer? _tick;

        /// <summary>
        /// Raw CSS added after the bar on every render. The class names here must match those
        /// written by AddChip and the *Class helpers: good is green, warn is orange, bad is red,
        /// and dim or no modifier is grey.
        /// </summary>
        private const string StatusBarStyle = @"<style>
    .net-status-bar {
        display: flex;
        flex-wrap: wrap;
        align-items: center;
        gap: .35rem .5rem;
        padding: .35rem .6rem;
        margin: .25rem 0;
        font-size: .72rem;
        line-height: 1.5;
        color: inherit;
        background: rgba(127, 127, 127, .10);
        border: 1px solid rgba(127, 127, 127, .22);
        border-radius: 8px;
    }

    .nsb-empty { opacity: .7; }

    .nsb-side {
        font-weight: 600;
        opacity: .85;
        padding-inline-end: .35rem;
        border-inline-end: 1px solid rgba(127, 127, 127, .3);
    }

    .nsb-chip {
        display: inline-flex;
        align-items: center;
        gap: .25rem;
        padding: .1rem .4rem;
        background: rgba(127, 127, 127, .10);
        border-radius: 6px;
        white-space: nowrap;
    }

    .nsb-label { opacity: .6; }
    .nsb-value { font-weight: 600; }
    .nsb-mono { font-family: ui-monospace, Consolas, monospace; direction: ltr; }
    .nsb-reason .nsb-value { font-weight: 500; max-width: 22rem; overflow: hidden; text-overflow: ellipsis; }

    .nsb-dot { width: .5rem; height: .5rem; border-radius: 50%; background: #9e9e9e; flex: none; }
    .nsb-dot.nsb-good { background: #4caf50; }
    .nsb-dot.nsb-warn { background: #ff9800; }
    .nsb-dot.nsb-bad { background: #f44336; }
    .nsb-dot.nsb-dim { background: #9e9e9e; }
</style>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diff can match nodes between
            // renders. The empty branch uses 3–5 and the chip branch uses 10 and up, so the two
            // branches never share numbers.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "net-status-bar");
            builder.AddAttribute(2, "dir", "rtl");
            // With no session, a single message replaces all chips.
            if (!_live.HasSession)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "nsb-empty");
                builder.AddContent(5, "وضعیت شبکه: نشست فعالی برای اندازه\u200Cگیری وجود ندارد.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "nsb-side");
                builder.AddContent(12, _live.Side);
                builder.CloseElement();

                // Each chip has its own outer sequence number (20–40). AddChip wraps its markup in
                // a region, so its inner numbering can restart at 0 for every chip.
                AddChip(builder, 20, MediaTooltip(), PhaseClass(), "رسانه", PhaseText());
                AddChip(builder, 21, "وضعیت هماهنگی/سیگنالینگ — بهتنهایی به معنای رسیدن تصویر نیست", ControlClass(), "هماهنگی", ControlText());
                AddChip(builder, 22, "نوع اتصال: مستقیم (مستقیم بین دو دستگاه، بدون عبور از رله) یا رله (سرور یا TURN)", ModeClass(), "نوع اتصال", ModeText());
                // Passing null as the dot class makes AddChip leave out the colored dot; the
                // transport value is shown as given.
                AddChip(builder, 23, "مسیر فعال انتقال تصویر", null, "مسیر", _live.Transport);
                AddChip(builder, 24, FileTooltip(), FileClass(), "فایل", FileText());
                AddChip(builder, 25, NatTooltip(), NatClass(), "NAT", NatText());
                AddChip(builder, 26, "RTT اندازه\u200Cگیری\u200Cشده روی مسیر فعال (روی رله\u200Cی سرور اندازه\u200Cگیری نمی\u200Cشود)", null, "RTT", FmtMs(_live.RttMs));
                AddChip(builder, 27, "نوسان تأخیر اندازه\u200Cگیری\u200Cشده", null, "نوسان", FmtMs(_live.JitterMs));
                AddChip(builder, 28, "نرخ فریم واقعی که این سمت بازسازی و نمایش داده است", null, "نرخ فریم", FmtFps(_live.VideoFps));
                AddChip(builder, 29, "سهم فریم\u200Cهایی که ساخته شدند و به نمایش رسیدند", null, "تحویل فریم", FmtPercent(_live.FrameDeliveryRatio));
                AddChip(builder, 30, "بیت\u200Cریت دریافتی اندازه\u200Cگیری\u200Cشده در پنجره\u200Cی یک ثانیه\u200Cی اخیر", null, "دریافت", FmtRate(_live.DownloadBps));
                AddChip(builder, 31, "بیت\u200Cریت ارسالی اندازه\u200Cگیری\u200Cشده در پنجره\u200Cی یک ثانیه\u200Cی اخیر", null, "ارسال", FmtRate(_live.UploadBps));
                // Joins cumulative relayed bytes and their share of all traffic; for example
                // 2,500,000 bytes and 0.25 show as "2.5 MB · 25.0٪".
                AddChip(builder, 32, "حجم تجمعی بایتهای عبورکرده از رله سرور در این جلسه و سهم آن از کل ترافیک", null, "رله",
                    FmtBytes(_live.RelayedBytes) + " · " + FmtPercent(_live.RelayedByteShare));
                // Success rate, then the raw count of direct attempts.
                AddChip(builder, 33, "نرخ موفقیت مسیر مستقیم در این جلسه و تعداد مذاکرههای انجامشده", null, "مستقیم",
                    $"{FmtPercent(_live.DirectSuccessRate)} · {_live.DirectAttempts}");
                AddChip(builder, 34, "افت بسته\u200Cی اندازه\u200Cگیری\u200Cشده", null, "افت", FmtPercent(_live.LossRate));
                // The sum of the two counters is passed as an int; AddContent turns it into text.
                AddChip(builder, 35, "جابه\u200Cجایی نشانی این دستگاه و نگاشت NAT در این نشست", null, "تغییر نشانی",
                    _live.EndpointChanges + _live.NatMappingChanges);
                // Any estimate of zero or less shows the not-measured text instead of a number.
                AddChip(builder, 36, "بزرگ\u200Cترین اندازه\u200Cی دیتاگرامی که این مسیر واقعاً رفت\u200Cوبرگشت داشته است (صفر = اندازه\u200Cگیری نشده)", null, "MTU",
                    _live.MtuEstimate > 0 ? _live.MtuEstimate.ToString() : "اندازه\u200Cگیری نشده");
                // A null reflexive address shows fallback text; the mono value class forces
                // left-to-right so the address reads correctly inside the RTL bar.
                AddChip(builder, 37, "نشانی عمومی که STUN گزارش کرده است", null, "STUN", _live.ReflexiveAddress ?? "پاسخی نرسیده",
                    valueClass: "nsb-value nsb-mono");
                AddChip(builder, 38, TurnTooltip(), null, "TURN", TurnText());
                // The same reason text is both tooltip and value, because the nsb-reason CSS cuts
                // the value off with an ellipsis and hovering shows the full text.
                AddChip(builder, 39, ReasonText(_live.LastFallbackReason), null, "دلیل افتادن", ReasonText(_live.LastFallbackReason),
                    chipClass: "nsb-chip nsb-reason");
                AddChip(builder, 40, MediaReasonText(_live.MediaReason), null, "دلیل رسانه", MediaReasonText(_live.MediaReason),
                    chipClass: "nsb-chip nsb-reason");
            }
            builder.CloseElement();
            // The style block is added after the bar's div closes, at its own sequence number.
            builder.AddMarkupContent(50, StatusBarStyle);
        }

        /// <summary>
        /// Writes one chip: a span with a tooltip, an optional dot, a label span and a value span.
        /// chipClass and valueClass let a caller swap in the mono or reason styling.
        /// </summary>
        private static void AddChip(RenderTreeBuilder builder, int sequence, string title, string? dotClass, string label, object? value,
            string chipClass = "nsb-chip", string valueClass = "nsb-value")
        {
            // The region gives this chip a private sequence space, so the inner numbers 0–10
            // repeat safely across chips. When dotClass is null, the dot at 3–4 is simply skipped.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", chipClass);
            builder.AddAttribute(2, "title", title);
            if (dotClass is not null)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "nsb-dot " + dotClass);
                builder.CloseElement();
            }
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "nsb-label");
            builder.AddContent(7, label);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", valueClass);
            // The value is an object so callers can pass a string or a number directly.
            builder.AddContent(10, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            // The first snapshot is taken right away, so the first render shows real figures
            // rather than the empty default.
            Refresh();
            // The timer first fires after one second and then every second on a thread-pool
            // thread. InvokeAsync moves Refresh onto the component's dispatcher. Errors are caught
            // and logged here because the async lambda has no caller to observe them.
            _tick = new Timer(async _ =>
            {
                try
                {
                    await InvokeAsync(Refresh);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "[NETUI] Network status bar refresh failed");
                }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        private void Refresh()
        {
            // A fresh snapshot replaces the old one, and StateHasChanged queues the re-render.
            _live = Diagnostics.CaptureLiveStats();
            StateHasChanged();
        }

        /// <summary>
        /// Worked out again on each access from the current snapshot's media state.
        /// </summary>
        private MediaDisplayPhase Phase => MediaPhaseMap.From(_live.MediaState);

        /// <summary>
        /// Only Active is green and only the two waiting phases are orange, so ControlConnected,
        /// Failed and any other phase show red.
        /// </summary>
        private string PhaseClass() => Phase switch
        {
            MediaDisplayPhase.Active => "nsb-good",
            MediaDisplayPhase.Negotiating or MediaDisplayPhase.FirstFrameWait => "nsb-warn",
            _ => "nsb-bad"
        };

        private string PhaseText() => Phase switch
        {
            MediaDisplayPhase.ControlConnected => "هماهنگی برقرار، تصویر تایید نشده",
            MediaDisplayPhase.Negotiating => "در حال مذاکره مسیر",
            MediaDisplayPhase.FirstFrameWait => "در انتظار تایید فریم واقعی",
            MediaDisplayPhase.Active => "متصل (تصویر تایید شد)",
            MediaDisplayPhase.Failed => "رسانه در دسترس نیست",
            _ => "قطع"
        };

        /// <summary>
        /// Confirmed states name the path, candidate states add an awaiting-confirmation note, and
        /// Direct or Turn mean negotiation is still running.
        /// </summary>
        private string ModeText() => _live.MediaState switch
        {
            MediaSessionState.DirectConfirmed => "مستقیم (P2P)",
            MediaSessionState.TurnConfirmed => "رله\u200Cی TURN",
            MediaSessionState.ServerConfirmed => "رله\u200Cی سرور",
            MediaSessionState.DirectCandidate => "مستقیم — در انتظار تأیید تصویر",
            MediaSessionState.TurnCandidate => "رله\u200Cی TURN — در انتظار تأیید",
            MediaSessionState.ServerCandidate => "رله\u200Cی سرور — در انتظار تأیید",
            MediaSessionState.Direct => "در حال مذاکره\u200Cی مسیر مستقیم",
            MediaSessionState.Turn => "در حال مذاکره\u200Cی رله\u200Cی TURN",
            MediaSessionState.Failed => "بدون مسیر رسانه",
            _ => "در حال تعیین"
        };

        /// <summary>
        /// Confirmed states are green, negotiating and candidate states orange, and Failed or any
        /// unlisted state red.
        /// </summary>
        private string ModeClass() => _live.MediaState switch
        {
            MediaSessionState.DirectConfirmed or MediaSessionState.TurnConfirmed or MediaSessionState.ServerConfirmed => "nsb-good",
            MediaSessionState.Direct or MediaSessionState.Turn or MediaSessionState.DirectCandidate
                or MediaSessionState.TurnCandidate or MediaSessionState.ServerCandidate => "nsb-warn",
            _ => "nsb-bad"
        };

        /// <summary>
        /// Needs a session and any transport state other than Disconnected.
        /// </summary>
        private bool ControlUp => _live.HasSession && _live.State != TransportState.Disconnected;
        private string ControlClass() => ControlUp ? "nsb-good" : "nsb-bad";
        private string ControlText() => ControlUp ? "برقرار" : "قطع";

        /// <summary>
        /// Tooltip for the media chip. All three candidate states share one message, since a path
        /// has been picked but no real frame has been acknowledged yet.
        /// </summary>
        private string MediaTooltip() => _live.MediaState switch
        {
            MediaSessionState.DirectConfirmed => "طرف مقابل یک فریم واقعی را کامل بازسازی و تایید کرده است — مسیر مستقیم",
            MediaSessionState.TurnConfirmed => "طرف مقابل یک فریم واقعی را کامل بازسازی و تایید کرده است — رله TURN",
            MediaSessionState.ServerConfirmed => "طرف مقابل یک فریم واقعی را کامل بازسازی و تایید کرده است — رله سرور",
            MediaSessionState.DirectCandidate or MediaSessionState.TurnCandidate or MediaSessionState.ServerCandidate
                => "پروب/TransportConfirmed فقط مسیر را انتخاب کرده است؛ تا رسیدن ACK فریم واقعی «متصل» نیستیم",
            MediaSessionState.Direct => "در حال جمعآوری و آزمایش کاندیداها",
            MediaSessionState.Turn => "مسیر مستقیم فریمی تایید نکرد؛ در حال امتحان رله TURN قبل از رله سرور",
            MediaSessionState.Failed => "هیچ مسیر رسانهای قابل استفاده نبود",
            _ => "وضعیت رسانه هنوز مشخص نشده است"
        };

        private string NatText() => _live.NatType switch
        {
            NatType.Open => "باز (بدون NAT)",
            NatType.FullCone => "Full Cone",
            NatType.Restricted => "Restricted",
            NatType.PortRestricted => "Port Restricted",
            NatType.Symmetric => "متقارن",
            NatType.Cgnat => "CGNAT (اپراتوری)",
            _ => "نامشخص"
        };

        /// <summary>
        /// Arms are checked in order. CGNAT is red only when its mapping is not
        /// endpoint-independent; otherwise it falls through to grey. Open and FullCone are green,
        /// and everything else is grey.
        /// </summary>
        private string NatClass() => _live.NatType switch
        {
            NatType.Symmetric => "nsb-bad",
            NatType.Cgnat when !_live.NatEndpointIndependent => "nsb-bad",
            NatType.Open or NatType.FullCone => "nsb-good",
            _ => "nsb-dim"
        };

        private string NatTooltip()
        {
            // An empty or null reason is replaced with a default text.
            var reason = string.IsNullOrEmpty(_live.NatReason) ? "شواهد کافی برای تعیین نوع NAT وجود ندارد." : _live.NatReason;
            // An endpoint-independent mapping appends a note that a P2P attempt is still worth
            // trying.
            return _live.NatEndpointIndependent ? reason + " (نگاشت مستقل از مقصد: تلاش برای P2P ارزش دارد)" : reason;
        }

        /// <summary>
        /// With no FileLink, the null-conditional gives null, which only the discard arm matches,
        /// so the dot is red.
        /// </summary>
        private string FileClass() => FileLink?.LinkState switch
        {
            TcpFileLinkState.Ready => "nsb-good",
            TcpFileLinkState.Connecting or TcpFileLinkState.Authenticating or TcpFileLinkState.Reconnecting => "nsb-warn",
            _ => "nsb-bad"
        };

        private string FileText()
        {
            var link = FileLink;
            if (link is null) return "بدون کانال";
            // Takes the first transfer that is transferring, paused or verifying.
            // SafeFileTransfers keeps a failing session from breaking the render.
            var active = SafeFileTransfers(link).FirstOrDefault(t =>
                t.Status is FileTransferStatus.Transferring or FileTransferStatus.Paused or FileTransferStatus.Verifying);
            // The percentage has no decimals; for example 42.7 shows as " · 43٪". It is empty when
            // no transfer is active.
            var progress = active is null ? "" : $" · {active.ProgressPercent:F0}٪";
            // Progress is appended only in the Ready, Reconnecting and fallback arms, not while
            // connecting, authenticating or failed.
            return link.LinkState switch
            {
                TcpFileLinkState.Ready => (link.LinkKind == TcpFileLinkKind.DirectTcp ? "متصل — مستقیم" : "متصل — رله") + progress,
                TcpFileLinkState.Reconnecting => "در حال اتصال مجدد — قابل ادامه" + progress,
                TcpFileLinkState.Connecting => "در حال اتصال…",
                TcpFileLinkState.Authenticating => "در حال احراز هویت…",
                TcpFileLinkState.Failed => "قطع — خطا",
                _ => "قطع" + progress
            };
        }

        private string FileTooltip()
        {
            var link = FileLink;
            if (link is null) return "این نشست کانال فایل مستقل ندارد (میزبان آگهی نداده یا نشست هنوز شروع نشده است).";
            return link.LinkState switch
            {
                TcpFileLinkState.Ready => link.LinkKind == TcpFileLinkKind.DirectTcp
                    ? "کانال فایل TCP مستقل است و از مسیر مستقیم عبور می‌کند — قطع رسانه، فایل را قطع نمی‌کند."
                    : "کانال فایل TCP مستقل است و از رلهٔ /ws-file عبور می‌کند (مسیر مستقیم در دسترس نبود).",
                TcpFileLinkState.Reconnecting => "سوکت فایل قطع شد؛ ژورنال و .part حفظ شده و پس از اتصال مجدد از آخرین بایت تأییدشده ادامه می‌دهد.",
                TcpFileLinkState.Failed => "کانال فایل خطا خورد. اگر انتقالی نیمه‌کاره بود، «در حال اتصال مجدد — قابل ادامه» نشان داده می‌شود.",
                _ => "کانال فایل هنوز به طرف مقابل وصل نشده است."
            };
        }

        /// <summary>
        /// Returns an empty list when the session is null or the call throws, so one bad read shows
        /// no progress instead of failing the render.
        /// </summary>
        private static IReadOnlyList<FileTransferState> SafeFileTransfers(TcpFileLinkCoordinator link)
        {
            try { return link.Session?.GetTransfersForDisplay() ?? Array.Empty<FileTransferState>(); }
            catch { return Array.Empty<FileTransferState>(); }
        }

        private string TurnText() => _live.TurnAllocated ? "فعال" : "غیرفعال";
        /// <summary>
        /// Shows the relay address, or a dash if it is missing. The relay RTT is added only when a
        /// value is present.
        /// </summary>
        private string TurnTooltip() => _live.TurnAllocated
            ? "رله\u200Cی TURN تخصیص یافته: " + (_live.TurnRelayAddress ?? "—") +
              (_live.TurnRelayRttMs is double r ? $" · RTT رله: {r:F0} ms" : "")
            : "این نشست تخصیص TURN ندارد.";

        /// <summary>
        /// The nullable formatters show a dash for null. Milliseconds have no decimals, so 23.6
        /// shows as "24 ms".
        /// </summary>
        private static string FmtMs(double? ms) => ms is double v ? $"{v:F0} ms" : "—";
        /// <summary>
        /// The ratio is scaled by 100 with one decimal; for example 0.0345 shows as "3.5٪".
        /// </summary>
        private static string FmtPercent(double? ratio) => ratio is double v ? $"{v * 100:F1}٪" : "—";
        private static string FmtFps(double? fps) => fps is double v ? $"{v:F1}" : "—";
        /// <summary>
        /// The thresholds apply to bytes, then the value is converted to bits. For example,
        /// 1,250,000 B/s gives "10.0 Mbps", 1,500 gives "12 kbps" and 100 gives "800 bps". Zero or
        /// negative shows a dash.
        /// </summary>
        private static string FmtRate(long bytesPerSecond) => bytesPerSecond switch
        {
            >= 1_000_000 => $"{bytesPerSecond * 8 / 1_000_000.0:F1} Mbps",
            >= 1_000 => $"{bytesPerSecond * 8 / 1_000.0:F0} kbps",
            > 0 => $"{bytesPerSecond * 8} bps",
            _ => "—"
        };
        /// <summary>
        /// Uses decimal (1000-based) units; for example 1,500 gives "1.5 KB". Anything under 1,000,
        /// including zero, prints as plain bytes.
        /// </summary>
        private static string FmtBytes(long bytes) => bytes switch
        {
            >= 1_000_000_000 => $"{bytes / 1_000_000_000.0:F1} GB",
            >= 1_000_000 => $"{bytes / 1_000_000.0:F1} MB",
            >= 1_000 => $"{bytes / 1_000.0:F1} KB",
            _ => $"{bytes} B"
        };
        /// <summary>
        /// Null or empty codes show a dash; any other code goes through
        /// TransportReasonText.Describe.
        /// </summary>
        private static string ReasonText(string? code) => string.IsNullOrEmpty(code) ? "—" : TransportReasonText.Describe(code);
        private static string MediaReasonText(string? code) => string.IsNullOrEmpty(code) ? "—" : TransportReasonText.Describe(code);

        /// <summary>
        /// Stops the refresh timer when the component is removed.
        /// </summary>
        public void Dispose() => _tick?.Dispose();
    }
}
