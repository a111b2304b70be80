using System.Collections.Generic;
using System.Linq;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// رابط کاربری سراسری برای نمایش کیفیت لینک و تشخیص گلوگاه است:
/// هدف اینجا «کم کردن تصویر به هر قیمتی» نیست، بلکه نمایش دقیق
/// وضعیت لینک و محل گلوگاه است تا کاربر بداند موقتاً نرخ فریم کم شده یا اتصال از دست رفته.
/// این کلاس صرفاً ورودی رابط کاربری را از روی آمار شبکه می‌سازد و تصمیم کدکی ندارد.
/// </summary>
public static class ConnectionDiagnostics
{
    // آستانه‌های نمایش افت/تأخیر/رمزگشایی/نرخ
    const double LossWarn = 0.01;       // 1%
    const double LossCritical = 0.03;   // 3%
    const double RttWarn = 100;         // ms
    const double RttCritical = 300;     // ms
    const double DecodeWarnMs = 30;
    const double EncodeWarnMs = 33;     // بیشتر از 30fps
    const double FpsWarn = 18;
    /// <summary>
    /// Also gates the low-fps warning, so a stream at or below this bitrate never reports low fps.
    /// </summary>
    const double IdleBitrateMbps = 0.2; // زیر این، بیننده لایو تصویر دریافت نکرده
    // نسبت تحویل فریم.
    const double DeliveryWarn = 0.97;
    const double DeliveryCritical = 0.5;
    // کانال کنترل: بعد از این مدت بدون هیچ پاسخی، لنگر «تحویل» از دست رفته است.
    const double PeerAckStaleSeconds = 30;
    // درخواست رزولوشن/فریم کلیدی که بیش از این مدت بی‌پاسخ بماند همان
    // «میزبان از پس بودجه عمل برنمی‌آید» است — کاربر باید این را ببیند.
    const double ControlPendingStaleSeconds = 10;
    // نرخ فریم سازگار است ولی هیچ فریمی روی صفحه نمی‌رسد و این شکاف رشد
    // می‌کند: گلوگاه «رنگ نشدن» است و ربطی به شبکه ندارد — کاربر باید
    // بلافاصله بداند تصویر سالم است و فقط داخل سیستم متوقف شده.
    const long RenderLagFrames = 30;

    public static IReadOnlyList<DiagIssue> Analyze(DiagSnapshot s)
    {
        // Entries are appended in evaluation order, and that is the order the caller receives them
        // in.
        var list = new List<DiagIssue>();

        // Loss is a fraction, not a percentage. Null or zero adds nothing, 0.02 shows "2.0%" as a
        // Warning, and exactly 0.03 is already Critical because the bounds are inclusive.
        if (s.LossRate is { } loss && loss > 0)
        {
            if (loss >= LossCritical)
                list.Add(new DiagIssue(DiagSeverity.Critical,
                    $"افت بسته {loss * 100:F1}% — شبکه داده‌های تصویر را دور می‌ریزد (وای‌فای ضعیف، ازدحام یا مشکل سرویس‌دهنده). کیفیت به‌طور خودکار کم می‌شود تا اتصال پایدار بماند."));
            else if (loss >= LossWarn)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"افت بسته {loss * 100:F1}% — بخشی از داده‌های تصویر در مسیر گم می‌شود و لگ‌های پراکنده ایجاد می‌کند."));
        }
        // Null, zero or negative RTT is treated as unmeasured and adds nothing. 100 ms warns and
        // 300 ms is critical, both bounds inclusive.
        if (s.RttMs is { } rtt && rtt > 0)
        {
            if (rtt >= RttCritical)
                list.Add(new DiagIssue(DiagSeverity.Critical,
                    $"تأخیر بسیار زیاد ({rtt:F0} میلی‌ثانیه رفت‌وبرگشت) — مسیر شبکه کند است؛ تصویر و ورودی تأخیر محسوسی دارند."));
            else if (rtt >= RttWarn)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"تأخیر بالا ({rtt:F0} میلی‌ثانیه رفت‌وبرگشت) — پاسخ‌ها کند به نظر می‌رسند."));
        }
        // Runs after the loss and RTT checks on purpose: it only looks at entries added so far, so
        // a specific critical loss or latency message suppresses this generic one, but a later
        // critical entry does not.
        if (s.Quality == ConnectionQuality.Poor &&
            list.All(i => i.Severity != DiagSeverity.Critical))
            list.Add(new DiagIssue(DiagSeverity.Critical,
                "کیفیت اتصال پایین است — این لینک با تنظیمات فعلی نمی‌تواند جریان تصویر روان را حمل کند."));

        // جدول تحویل فریم سمت بیننده: میزبان فریم می‌فرستد ولی گزارشی از این
        // نمی‌رسد — مسیر تصویر یک‌طرفه است (رایج روی اینترنت همراه/CGNAT).
        if (s.ReceiverReportsDeadPath)
        {
            // When the receiver reports a dead path, the delivery ratio is not reported as well,
            // even if it is below DeliveryWarn.
            list.Add(new DiagIssue(DiagSeverity.Critical,
                "میزبان فریم می‌فرستد ولی طرف مقابل هیچ فریمی را کامل نمی‌کند — مسیر تصویر یک‌طرفه است (رایج روی اینترنت همراه/CGNAT). کیفیت تصویر عمداً کم نمی‌شود، چون مشکل از رسیدن بسته‌هاست نه از شلوغی شبکه."));
        }
        else if (s.DeliveryRatio is { } delivery && delivery < DeliveryWarn)
        {
            // For example, a ratio of 0.6 shows "60%" as a Warning, 0.4 is Critical, and 0.97 or
            // above adds nothing.
            bool critical = delivery < DeliveryCritical;
            list.Add(new DiagIssue(
                critical ? DiagSeverity.Critical : DiagSeverity.Warning,
                critical
                    ? $"تنها {delivery * 100:F0}% از فریم‌های ارسالی به طرف مقابل می‌رسند — مسیر تصویر بخش بیشتر داده را دور می‌اندازد (reason=PATH_UDP_ONE_WAY)."
                    : $"تحویل فریم {delivery * 100:F0}% — بخشی از فریم‌های ارسالی به‌طور کامل بازسازی نمی‌شوند."));
        }

        // تشخیص از قبل سمت بیننده محاسبه شده و کد رسمی دارد: همان reason که
        // لاگ و خلاصه پشتیبانی هم به کار می‌رود. رابط فقط همان را نشان می‌دهد
        // و دوباره حدس نمی‌زند.
        if (s.ViewerStallCode is null)
        {
            // فریم وصل است ولی هیچ بسته‌ای رمزگشایی نمی‌شود: بیشتر وقت‌ها مشکل نه
            // شبکه بلکه یک فریم کلیدی (IDR) گم‌شده و سپس توقف رمزگشاست که
            // بدون درخواست IDR جدید گیر می‌کند.
            if (s.ReceiverReconstructedFrames > 0 && s.ReceiverDecodedFrames == 0)
                list.Add(new DiagIssue(DiagSeverity.Critical,
                    "فریم‌ها به طرف مقابل می‌رسند ولی هیچ‌کدام رمزگشایی نمی‌شوند — فریم کلیدی (IDR) گم شده یا رمزگشا گیر کرده است؛ درخواست فریم کلیدی جدید یا قطع و وصل مجدد مشکل را حل می‌کند (reason=DECODE_STALLED)."));
            // رمزگشایی می‌شود ولی چیزی روی صفحه نیست: بستر نمایش در دسترس
            // نیست و شبکه نمی‌تواند راه‌حل باشد.
            else if (s.ReceiverDecodedFrames > 5 && s.ReceiverRenderedFrames == 0)
                list.Add(new DiagIssue(DiagSeverity.Critical,
                    "تصویر رمزگشایی می‌شود ولی تا این لحظه هیچ فریمی روی صفحه‌ی بیننده نیامده است — بستر نمایش (WebView یا SharedBuffer) در دسترس نیست؛ شبکه سالم است و تغییر مسیر تصویر چیزی را نشان نمی‌دهد (reason=RENDERER_UNAVAILABLE)."));
            // رمزگشایی و نمایش هر دو هستند ولی شکاف بین آن‌ها رشد می‌کند:
            // فریم‌ها عقب مانده‌اند. این هم داخل سیستم است و ربطی به شبکه ندارد.
            else if (s.ReceiverDecodedFrames - s.ReceiverRenderedFrames >= RenderLagFrames)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"تصویر رمزگشایی می‌شود ولی {s.ReceiverDecodedFrames - s.ReceiverRenderedFrames} فریم در صف نمایش مانده است — نمایشگر/WebView سمت بیننده از پس نرخ فریم برنمی‌آید، نه شبکه (reason=RENDER_BACKPRESSURE)."));
        }

        // Host and viewer stall codes are independent and can both appear. An unknown code still
        // yields a critical entry that carries the raw code.
        if (s.HostStallCode is { } hostStall)
        {
            // کد میزبان مشخص می‌کند دقیقاً کدام مرحله از خط تولید تصویر ایستاده
            // است — نه این که «تصویر متوقف شده» کلی.
            var unit =
                hostStall switch
                {
                    "HOST_CAPTURE_STALLED" =>
                        "صفحه‌ی میزبان دیگر فریم جدیدی تولید نمی‌کند — منبع Capture قطع شده یا دسکتاپ در دسترس نیست؛ مسیر شبکه سالم است و تغییر مسیر تصویر کمکی نمی‌کند (reason=HOST_CAPTURE_STALLED).",
                    "HOST_ENCODER_STALLED" =>
                        "رمزگردان میزبان در پردازش یک فریم گیر کرده است — تصویر می‌ایستد بدون آنکه شبکه قطع شده باشد (reason=HOST_ENCODER_STALLED).",
                    "HOST_ENCODER_FAILED" =>
                        "رمزگردان میزبان خطا می‌دهد و فریمی تحویل نمی‌دهد (reason=HOST_ENCODER_FAILED).",
                    _ => $"تولید تصویر در سمت میزبان متوقف شده است (reason={hostStall})."
                };
            var severity = DiagSeverity.Critical;
            var text = unit;
            // Stages are appended only when non-null and non-empty, so no bare "evidence:" suffix
            // is produced.
            if (s.HostPipelineStages is { Length: > 0 } hostStages)
                text += " شواهد: " + hostStages + ".";
            list.Add(new DiagIssue(severity, text));
        }

        // The heuristic decode and render checks above run only when ViewerStallCode is null, so
        // an official viewer code always wins and each reason is shown once.
        if (s.ViewerStallCode is { } viewerStall)
        {
            var unit = viewerStall switch
            {
                "DECODE_STALLED" =>
                    "فریم‌ها به سمت بیننده می‌رسند و بازسازی می‌شوند ولی رمزگشایی متوقف شده است — اشکال از رمزگشای دستگاه بیننده است نه از شبکه؛ مسیر تصویر سالم است و تغییر آن مشکل را حل نمی‌کند (reason=DECODE_STALLED).",
                "FRAME_REASSEMBLY_FAILED" =>
                    "بسته‌های تصویر می‌رسند ولی فریم کامل ساخته نمی‌شود — بخشی از قطعات هر فریم در مسیر گم می‌شود (reason=FRAME_REASSEMBLY_FAILED).",
                "RENDER_BACKPRESSURE" =>
                    "تصویر در سمت بیننده رمزگشایی می‌شود ولی به صفحه نمی‌رسد — نمایشگر/WebView دستگاه بیننده از پس نرخ فریم برنمی‌آید (reason=RENDER_BACKPRESSURE).",
                "RENDERER_UNAVAILABLE" =>
                    "دستگاه بیننده هیچ بستر نمایشی ندارد (WebView یا SharedBuffer در دسترس نیست) — تصویر حتی اگر سالم برسد روی صفحه نمی‌آید (reason=RENDERER_UNAVAILABLE).",
                _ => $"پردازش تصویر در سمت بیننده متوقف شده است (reason={viewerStall})."
            };
            var severity = DiagSeverity.Critical;
            var text = unit;
            // خط تولید سمت بیننده مرحله به مرحله گزارش می‌شود: کاربر می‌بیند
            // دقیقاً کدام حلقه عقب مانده، و رابط با لاگ هم‌زبان می‌شود.
            if (s.ViewerPipelineStages is { Length: > 0 } viewerStages)
                text += " شواهد: " + viewerStages + ".";
            list.Add(new DiagIssue(severity, text));
        }

        // The comparison is strict, so exactly 30 seconds of silence adds nothing.
        if (s.AckAgeSeconds is { } silence && silence > PeerAckStaleSeconds)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                $"{silence:F0} ثانیه است گزارش تحویل از طرف مقابل نمی‌رسد — کانال کنترل قطع شده و وضعیت مسیر تصویر تأیید نشده است (reason=NO_PEER_ACK)."));

        // وضعیت رسمی کانال کنترل روی صفحه هم نمایش داده می‌شود، با همان
        // کدهایی که در خلاصه‌ی پشتیبانی و لاگ ثبت می‌شوند.
        var cp = s.ControlPlane;
        // A null ControlPlane or one without evidence adds no control-channel entries at all, even
        // if some counters are non-zero.
        if (cp is { HasEvidence: true })
        {
            // Unconfirmed messages are critical whatever their age. The pending warning that
            // follows also needs SecondsSinceLastAck strictly above 10 seconds.
            if (cp.Unconfirmed > 0)
                list.Add(new DiagIssue(DiagSeverity.Critical,
                    $"{cp.Unconfirmed} پیام مهم کنترل تا آخر بودجه‌ی تلاش تأیید نشد (در حال حاضر {cp.Pending} در انتظار) — رزولوشن، فریم کلیدی یا فرمان نشست ممکن است هرگز به آن طرف نرسیده باشد؛ علت در گزارش مسیر با کد CONTROL_UNACKNOWLEDGED ثبت شده است."));
            // درخواست بی‌پاسخ مانده: این هشدار جلوی آن را می‌گیرد که کاربر
            // فکر کند هیچ اتفاقی نیفتاده است.
            if (cp.Pending > 0 && cp.SecondsSinceLastAck is { } pendingAge
                     && pendingAge > ControlPendingStaleSeconds)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"{cp.Pending} پیام کنترل {pendingAge:F0} ثانیه است بی‌پاسخ مانده — طرف مقابل به کانال کنترل پاسخ نمی‌دهد (reason=CONTROL_UNACKNOWLEDGED)."));
            // ارسالی که به مهلت خودش رسید نه بسته‌ی جاافتاده است و نه
            // نتیجه‌ی شلوغی، پس جداگانه گزارش می‌شود.
            if (cp.HasStalledSend)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"{cp.SendStalled} ارسال کنترل به وقت محدود خودش رسید و کانال از پشت آن رد شد — یک ارسال گیرکرده بقیه‌ی فرمان‌ها را متوقف نمی‌کند، ولی آن پیام رسیدنی نبوده است (reason=RELAY_SEND_TIMEOUT)."));
            if (cp.Rejected > 0)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"{cp.Rejected} پیام کنترل به دلیل پر بودن صف ارسال نشد (reason=CONTROL_QUEUE_FULL)."));
            if (cp.MissingMessages > 0)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"{cp.MissingMessages} پیام کنترل از طرف مقابل هرگز نرسید (شماره‌ی متوالی جاافتاده) — ترتیب فرمان‌ها در این نشست تضمین‌شده نیست (reason=CONTROL_SEQUENCE_GAP)."));
            if (cp.SendFailures > 0)
                list.Add(new DiagIssue(DiagSeverity.Warning,
                    $"{cp.SendFailures} تلاش ارسال روی کانال کنترل خطا داد و دوباره امتحان شد."));
            // Duplicates are reported as Ok, so they never raise the severity that Worst returns.
            if (cp.Duplicates > 0)
                list.Add(new DiagIssue(DiagSeverity.Ok,
                    $"{cp.Duplicates} تکرار پیام کنترل حذف شد تا یک فرمان دو بار اجرا نشود (رفتار طبیعی است)."));
        }

        // A fallback takes precedence, so at most one transport message is added.
        if (s.UdpFellBack)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                "مسیر مستقیم UDP پایدار نبود (رایج روی اینترنت همراه/CGNAT: اتصال برقرار می‌ماند ولی بسته‌های تصویر می‌افتند) — تصویر اکنون از رله سرور عبور می‌کند؛ پهنای باند کمتر ولی جریان پایدار."));
        else if (!s.IsDirectUdp)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                "حالت رله — تصویر از طریق سرور عبور می‌کند (پهناي باند محدود) چون مسیر مستقیم UDP برقرار نشد (فایروال یا NAT متقارن)."));

        // اتصال برقرار است ولی تصویر نمی‌رسد: مستقیم می‌گوییم شبکه
        // تصویر را می‌اندازد یا مسیر رله چیزی تحویل نمی‌دهد.
        if (s.VideoStalledSeconds is { } vstall && vstall >= 8)
        {
            // The 8-second threshold is inclusive. The text depends only on IsDirectUdp, so it
            // describes the current path, not the path the stall began on.
            list.Add(new DiagIssue(DiagSeverity.Critical,
                s.IsDirectUdp
                    ? $"اتصال برقرار است ولی {vstall:F0} ثانیه است هیچ فریمی نمی‌رسد — شبکه (معمولاً اینترنت همراه/CGNAT) بسته‌های تصویر را روی مسیر UDP دور می‌اندازد؛ در حال بازگشت خودکار به رله سرور برای بازیابی تصویر."
                    : $"اتصال برقرار است ولی {vstall:F0} ثانیه است هیچ فریمی نمی‌رسد — میزبان فریم ارسال می‌کند ولی مسیر رله سرور چیزی تحویل نمی‌دهد؛ اتصال را قطع و دوباره وصل کنید."));
        }

        // The bitrate guard keeps an idle stream, at or below 0.2 Mbps, from reading as a slow
        // one. For example, 15 fps at 1 Mbps warns, while 15 fps at 0.1 Mbps or 0 fps adds
        // nothing.
        if (s.BitrateMbps is { } br && br > IdleBitrateMbps && s.Fps is { } fps && fps > 0 && fps < FpsWarn)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                $"نرخ فریم پایین ({fps:F0} فریم بر ثانیه) — شبکه یا پردازنده کشش ندارد؛ کیفیت به‌طور خودکار کم شد."));
        // Unlike loss and RTT, the decode and encode bounds are strict, so exactly 30 or 33 ms
        // adds nothing.
        if (s.DecodeMs is { } dec && dec > DecodeWarnMs)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                $"رمزگشایی تصویر روی این دستگاه کند است ({dec:F0} میلی‌ثانیه بر فریم) — پردازنده یا گرافیک بیننده مشغول است."));
        if (s.EncodeMs is { } enc && enc > EncodeWarnMs)
            list.Add(new DiagIssue(DiagSeverity.Warning,
                $"رمزگذاری تصویر روی میزبان کند است ({enc:F0} میلی‌ثانیه بر فریم) — پردازنده‌ی میزبان مشغول است."));
        if (s.FrameSkipping)
            list.Add(new DiagIssue(DiagSeverity.Ok,
                "میزبان برای عبور از شبکه‌ی ضعیف، فریم‌ها را رد و رزولوشن را محدود می‌کند (رفتار طبیعی است)."));

        // Any entry, including the Ok-severity ones for duplicates and frame skipping, keeps out
        // the healthy message. The list returned is therefore never empty.
        if (list.Count == 0)
            list.Add(new DiagIssue(DiagSeverity.Ok, "اتصال سالم است — گلوگاهی پیدا نشد."));
        return list;
    }

    /// <summary>
    /// Max compares the enum's underlying values, so this picks the worst entry only while
    /// DiagSeverity is declared in ascending order of severity. The empty check is needed because
    /// Max throws on an empty sequence.
    /// </summary>
    public static DiagSeverity Worst(IReadOnlyList<DiagIssue> issues)
        => issues.Count == 0 ? DiagSeverity.Ok : issues.Max(i => i.Severity);
}

/// <summary>نگاشت کاربریِ مرحله‌ی اتصال.</summary>
public static class ConnectionPhaseMap
{
    /// <summary>
    /// Unlisted states fall to Disconnected, the same as the explicit Disconnected arm.
    /// RelayFallback counts as Switching, while RelayActiveAfterFallback counts as Connected.
    /// </summary>
    public static ConnectionPhase From(TransportState state) => state switch
    {
        TransportState.RelayActive or TransportState.UdpActive or TransportState.UdpDegraded
            or TransportState.RelayActiveAfterFallback or TransportState.UdpActiveAfterRecovery
            or TransportState.TurnRelayActive
                => ConnectionPhase.Connected,
        TransportState.UdpRecovering => ConnectionPhase.Recovering,
        TransportState.Initializing or TransportState.UdpProbing or TransportState.UdpValidating
            or TransportState.RelayFallback => ConnectionPhase.Switching,
        TransportState.Disconnected => ConnectionPhase.Disconnected,
        _ => ConnectionPhase.Disconnected,
    };
}

/// <summary>ورودی handler کیفیت اتصال.</summary>
public sealed record QualityInput
{
    public double? LossRate { get; init; }
    public int MessageCount { get; init; }
    public double? RttMs { get; init; }
    public double? JitterMs { get; init; }
    public double? FrameDeliveryRatio { get; init; }
    public bool? TransportHealthy { get; init; }

    /// <summary>مجموع بایت دریافتی خام.</summary>
    public long? BytesReceivedTotal { get; init; }

    /// <summary>میلی‌ثانیه از آخرین بسته خام دریافتی.</summary>
    public int? InboundSilenceMs { get; init; }

    /// <summary>منبعی که QualityInput از روی آن ساخته شده.</summary>
    public string? Source { get; init; }
}
