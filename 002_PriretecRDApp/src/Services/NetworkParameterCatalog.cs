/*
 * Holds one static register of user-adjustable network settings. Each entry pairs a key, a section
 * title, a label and description, and (for numbers and fractions) allowed bounds and a default,
 * with a getter and setter that read and write one field of a NetworkConfiguration. Entries are
 * split into lists by kind: whole numbers, fractions, switches, an enum choice, free text and a
 * URL. Conversions live in the setters: the text entry joins server lines with "\n" and splits
 * them back while dropping blank lines and surrounding spaces, and the enum entry falls back to
 * NetworkDiagnostics on an unparsable name. EffectiveMax narrows the one bound that depends on
 * another live value. Validate replays every numeric and fractional bound through CreateDefault
 * and Normalize, so a register that disagrees with the configuration is reported.
 */
using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services;

/// <summary>
/// The shell's register of every network parameter the end user may safely change.
/// </summary>
/// <remarks>
/// Why a register rather than sliders sprinkled per section:
/// <list type="number">
///   <item>a bound that lives only in the UI drifts out of sync with the engine the next time a default is
///         tuned — and then a "reset to default" silently clamps the value in use;</item>
///   <item>the Settings page and the in-call panel must show the SAME allowed range and the same wording, so
///         every slider reads from here instead of hard-coding its own.</item>
/// </list>
/// Descriptions say what the setting DOES, not what the DTO looks like.
/// </remarks>
public static class NetworkParameterCatalog
{
    /// <summary>
    /// Floor of the keep-alive RESPONSE window, applied to the live budget.
    /// </summary>
    public const string MinResponseTimeoutKey = "keepAlive.minResponseTimeoutMs";

    /// <summary>
    /// Sections in display order. Declared once so every group refers to a section by the same index.
    /// </summary>
    private static readonly string[] SectionOrder =
    [
        "نگه‌داشتن اتصال", "آزمون مسیر UDP", "سوکت UDP", "سوراخ‌زدن NAT (UDP Hole Punch)", "افتادن به رله",
        "بازگشت به P2P", "ویدئو", "ثبت وقایع", "سرور شناسایی", "کشف نشانی عمومی (STUN)",
        "تصمیم‌های خودکار (Auto)"
    ];

    /// <summary>
    /// Every entry below names its section through this index instead of retyping the title.
    /// ForSection and the other filters match entries by comparing the title string, so one
    /// mistyped copy would leave an entry in no section at all. Indices 0 to 10 are used, and the
    /// array holds 11 titles. An index outside that range throws IndexOutOfRangeException while the
    /// static lists are built, which fails the type initializer and with it every use of the class.
    /// SectionOrder must stay declared above Numeric and the other lists: static initializers run
    /// in textual order, so a list placed first would call this while SectionOrder is still null.
    /// </summary>
    private static string Section(int index) => SectionOrder[index];

    /// <summary>Every numeric parameter, in display order.</summary>
    public static readonly IReadOnlyList<NetworkParam> Numeric =
    [
        new("keepAlive.intervalMs", Section(0),
            "فاصله‌ی KeepAlive",
            "هر چند millisecond یک پیام زنده‌به‌ماندن ارسال می‌شود. روی NAT های همراه خیلی کوتاه باشد ترافیک بی‌مورد، خیلی بلند باشد نگاشت NAT می‌پد.",
            500, 15_000, 2_000, "ms",
            c => c.KeepAlive.IntervalMs, (c, v) => c.KeepAlive.IntervalMs = (int)v),

        new("keepAlive.responseTimeoutMs", Section(0),
            "مهلت پاسخ KeepAlive",
            "بعد از این مقدار، پاسخ‌نیامده «از دست رفتن» شمرده نمی‌شود؛ تا سه برابر فاصله‌ی ارسال کم باشد، یک پاسخ دیررس مسیر سالم را می‌اندازد.",
            4_000, 60_000, 8_000, "ms",
            c => c.KeepAlive.ResponseTimeoutMs, (c, v) => c.KeepAlive.ResponseTimeoutMs = (int)v),

        new(MinResponseTimeoutKey, Section(0),
            "کف مهلت پاسخ KeepAlive",
            "بودجه‌ی پاسخ با RTT اندازه‌گیری‌شده تنظیم می‌شود (RTT + jitter ضرب در ضریب)؛ این عدد کف آن است تا مسیر با RTT کوچک به مهلتی کوتاه‌تر از جیتر و رزولوشن تایمر خودش محکوم نشود. «مهلت پاسخ» سقف است و کف هرگز از آن بالا نمی‌رود: بیشترین مقدار قابل‌ذخیره همین سقف است، نه 60000.",
            200, 60_000, 1_500, "ms",
            c => c.KeepAlive.MinResponseTimeoutMs, (c, v) => c.KeepAlive.MinResponseTimeoutMs = (int)v),

        new("keepAlive.responseTimeoutRttFactor", Section(0),
            "ضریب RTT در مهلت پاسخ",
            "هر پاسخ چند round-trip (به‌عالوه‌ی jitter) فرصت دارد. چهار یعنی یک صف روی RTT ثابت مسیر؛ مسیر کند همچنان پاسخ می‌دهد، مسیر بی‌پاسخ مهلت را از دست می‌دهد. بزرگ‌تر کردنش یعنی تحمل بیشتر و تشخیص دیرتر مسیر مرده.",
            1, 20, 4, "RTT",
            c => c.KeepAlive.ResponseTimeoutRttFactor, (c, v) => c.KeepAlive.ResponseTimeoutRttFactor = (int)v),

        new("keepAlive.maxConsecutiveSendFailures", Section(0),
            "حداکثر خطای ارسال پیاپی",
            "چند خطای پشت‌سرهم در فرستادن پیام، پیش از آن‌که مسیر مرده اعلام شود، تحمل می‌شود.",
            1, 20, 3, "بار",
            c => c.KeepAlive.MaxConsecutiveSendFailures, (c, v) => c.KeepAlive.MaxConsecutiveSendFailures = (int)v),

        new("keepAlive.maxConsecutiveMissedResponses", Section(0),
            "حداکثر پاسخ نیامده‌ی پیاپی",
            "تعداد پینگ‌هایی که بی‌پاسخ می‌مانند تا واچ‌داگ مسیر را شکسته بداند.",
            1, 20, 3, "بار",
            c => c.KeepAlive.MaxConsecutiveMissedResponses, (c, v) => c.KeepAlive.MaxConsecutiveMissedResponses = (int)v),

        new("probe.candidateTimeoutMs", Section(1),
            "مهلت بررسی هر کاندید",
            "چقدر برای پاسخ هر کاندید UDP صبر می‌شود. کم کردن آن روی لینک‌های شلوغ یعنی از دست دادن مسیرهای سالم.",
            300, 10_000, 1_500, "ms",
            c => c.Probe.CandidateTimeoutMs, (c, v) => c.Probe.CandidateTimeoutMs = (int)v),

        new("probe.capacityProbeRungTimeoutMs", Section(1),
            "مهلت هر پله‌ی سنجش ظرفیت",
            "هر پله‌ی نردبان ظرفیت (۱۵۰۰ تا ۱۲۸۰ بایت) این‌قدر منتظر بازتاب می‌ماند. پیش از این ۴۱۰ میلی‌ثانیه بود که در خود کد نوشته شده بود، در حالی که پاسخ‌های واقعیِ یک لینک شلوغ ۳۰۲ تا ۱۳۹۶ میلی‌ثانیه رسیده‌اند: پله‌ای که بعد از مهلت جواب بدهد «بی‌پاسخ» خوانده می‌شود و ظرفیت باریک‌تر ثبت می‌شود. سقف ۱۵۰۰ است چون پله‌ای که تا آن‌جا جواب نداده کند نیست، و هر پله‌ای که منتظر بماند پله‌ای است که هنوز آزموده نشده.",
            150, 1500, 410, "ms",
            c => c.Probe.CapacityProbeRungTimeoutMs, (c, v) => c.Probe.CapacityProbeRungTimeoutMs = (int)v),

        new("probe.burstPacketSize", Section(1),
            "اندازه‌ی بسته‌ی آزمون",
            "بسته‌های آزمون باید به اندازه‌ی بسته‌های واقعی ویدئو باشند؛ با اندازه‌ی کوچک، مسیر MTU کوچک تست می‌شود.",
            64, 1_100, 900, "بایت",
            c => c.Probe.BurstPacketSize, (c, v) => c.Probe.BurstPacketSize = (int)v),

        new("probe.burstPacketCount", Section(1),
            "تعداد بسته‌ی آزمون",
            "تعداد بسته‌هایی که در یک آزمون رسانه‌ای شلیک می‌شود.",
            1, 32, 8, "بسته",
            c => c.Probe.BurstPacketCount, (c, v) => c.Probe.BurstPacketCount = (int)v),

        new("probe.burstRequiredEchoes", Section(1),
            "حداقل بازتاب موردنیاز",
            "از این چند بسته‌ی آزمون چندتا باید برگردد تا مسیر تأیید شود. زیاد کردن آن روی اینترنت همراه تقریباً همیشه «رد» می‌گیرد.",
            1, 8, 6, "بازتاب",
            c => c.Probe.BurstRequiredEchoes, (c, v) => c.Probe.BurstRequiredEchoes = (int)v),

        new("probe.requiredSuccessSamples", Section(1),
            "تعداد نمونه‌ی موفق پیاپی",
            "چند آزمون موفق پیاپی لازم است تا UDP به‌عنوان مسیر اصلی پذیرفته شود — محافظ در برابر یک نمونه‌ی شانس‌آور.",
            1, 10, 2, "نمونه",
            c => c.Probe.RequiredSuccessSamples, (c, v) => c.Probe.RequiredSuccessSamples = (int)v),

        new("udp.maxFragmentPayload", Section(2),
            "بیشترین بار هر قطعه",
            "اندازه‌ی بار UDP بدون سرایت از MTU. بزرگ‌تر از حدود ۱۲۰۰ بایت روی بیشتر شبکه‌ها خطر قطعه‌قطعه شدن یا دور ریخته شدن دارد.",
            256, 1300, 1_100, "بایت",
            c => c.Udp.MaxFragmentPayload, (c, v) => c.Udp.MaxFragmentPayload = (int)v),

        new("udp.receiveBufferBytes", Section(2),
            "بافر دریافت سوکت",
            "فضای آماده‌ی دریافت سوکت. کوچک باشد بسته‌های لحظه‌های شلوغ پیش از رسیدن به برنامه دور ریخته می‌شوند.",
            65_536, 16_777_216, 2_097_152, "بایت",
            c => c.Udp.ReceiveBufferBytes, (c, v) => c.Udp.ReceiveBufferBytes = (int)v),

        new("udp.endpointDriftGraceMs", Section(2),
            "مهلت تحمل جابه‌جایی نشانی",
            "چقدر جابه‌جایی نشانی پن‌رو باند در مدت کوتاه، نشانه‌ی NAT ناپایدار شمرده می‌شود. NAT های همراه معمولاً چند بار پورت را عوض می‌کنند.",
            500, 60_000, 5_000, "ms",
            c => c.Udp.EndpointDriftGraceMs, (c, v) => c.Udp.EndpointDriftGraceMs = (int)v),

        new("udp.fecMinFragments", Section(2),
            "حداقل قطعه برای FEC",
            "کوچک‌ترین پیامی که حداقل یک بسته parity می‌گیرد. تا پیش از این ۱۰ بود و به همین سبب فریم‌های ۴ و ۷ قطعه‌ای ویدیو در نخستین نشست واقعی شبکه هیچ parity نمی‌گرفتند: با گم شدن یک دیتاگرام کل فریم دور ریخته می‌شد و پشت سر آن درخواست IDR. کف جدید از خودِ سقف سربار می‌آید، نه از حدس — یک بسته parity روی ۳ قطعه ۳۳٪ می‌شود و روی ۲ قطعه ۵۰٪، یعنی بیشتر از fecMaxOverheadRatio. بالا بردنش فریم‌های کوچک را بی‌محافظ می‌کند و پایین آوردنش تنها جایی است که سقف سربار خودش اجازه می‌دهد.",
            1,
            64,
            3, "قطعه",
            c => c.Udp.FecMinFragments, (c, v) => c.Udp.FecMinFragments = (int)v),

        new("udp.reassemblyMinTimeoutMs", Section(2),
            "کف مهلت جمع‌آوری قطعه‌ها",
            "کمترین زمانی که یک پیام نیمه‌تمام نگه داشته می‌شود. همین عدد ۲۰۰۰ پیش‌تر تنها مهلت بود و بی‌اهمیت از اندازه‌ی فریم استفاده می‌شد؛ حالا فقط کف است و مسیرِ کند بر پایه‌ی تعداد قطعه‌های نرسیده، نرخ واقعی دریافت و RTT از آن بیشتر می‌گیرد. پایین آوردنش فریم‌هایی را که هنوز در راه‌اند دور می‌ریزد و همان نرخ loss را بالا می‌برد که FEC و انکودر به آن واکنش نشان می‌دهند.",
            500, 10_000, 2_000, "ms",
            c => c.Udp.ReassemblyMinTimeoutMs, (c, v) => c.Udp.ReassemblyMinTimeoutMs = (int)v),

        new("udp.reassemblyMaxTimeoutMs", Section(2),
            "سقف مهلت جمع‌آوری قطعه‌ها",
            "هر اندازه که اندازه‌گیری‌ها بگویند این فریم دیرتر می‌رسد، تا این عدد صبر می‌شود. این «صبر» است نه «تازگی»: فریمی که شش ثانیه بعد کامل شود از تصویر زنده عقب‌تر است، و فایده‌اش این است که یک مسیرِ کندِ سالم دیگر فریم‌های خودش را گم‌شده گزارش نکند. بالا بردنش حافظه‌ی درگیر و تأخیر گزارش loss را زیاد می‌کند، و پایین‌تر از دو برابرِ کف معنا ندارد چون کف را می‌بلعد.",
            4_000,
            30_000, 6_000, "ms",
            c => c.Udp.ReassemblyMaxTimeoutMs, (c, v) => c.Udp.ReassemblyMaxTimeoutMs = (int)v),

        new("udp.reassemblyMaxBuffers", Section(2),
            "حداکثر پیام نیمه‌تمام هم‌زمان",
            "چند پیام منتظر قطعه می‌تواند هم‌زمان در حافظه باشد. ۵۱۲ از بدترین حالتِ خودِ همین تنظیمات ساخته شده: ۶۰ فریم بر ثانیه (سقف video.targetFps) ضربدر ۶ ثانیه (سقف مهلت) ≈ ۳۶۰ — تا این سقف هیچ‌گاه دلیل رها شدن یک فریمِ سالم نباشد. پایین‌تر از آن یعنی در شلوغی، قطعه‌های در راه را خودمان دور می‌ریزیم. وقتی به سقف بخورد قدیمی‌ترین پیام با دلیل رها می‌شود، چون تازه‌ترین فریم ارزش تمام کردن دارد.",
            16, 4096, 512, "پیام",
            c => c.Udp.ReassemblyMaxBuffers, (c, v) => c.Udp.ReassemblyMaxBuffers = (int)v),

        new("udp.reassemblyMaxBufferedBytes", Section(2),
            "حداکثر حافظه‌ی قطعه‌های نیمه‌تمام",
            "سقف بایتِ واقعاً نگه‌داشته‌شده. محدود کردن تعداد به‌تنهایی حافظه را تضمین نمی‌کند، چون اندازه‌ی هر پیام از سیم می‌آید و یک هدر می‌تواند هزاران قطعه اعلام کند. وقتی این سقف پر شود قدیمی‌ترین پیام رها می‌شود و لاگ می‌گوید دلیلش سقف حافظه‌ی این ماشین بوده، نه قطعه‌ای که از شبکه نیامده — دو تشخیص متفاوت با یک عدد مشترک.",
            4_194_304,
            268_435_456, 67_108_864, "بایت",
            c => c.Udp.ReassemblyMaxBufferedBytes, (c, v) => c.Udp.ReassemblyMaxBufferedBytes = v),

        new("holePunch.packetsPerRound", Section(3),
            "بسته در هر دور پانچ",
            "در هر دور، چند دیتاگرام به سمت نشانی طرف مقابل فرستاده می‌شود. هر بسته‌ی خروجی یک سوراخ NAT باز می‌کند؛ یک بسته روی شبکه‌ی شلوغ یعنی پنجره‌ی از دست رفته.",
            1, 16, 3, "بسته",
            c => c.HolePunch.PacketsPerRound, (c, v) => c.HolePunch.PacketsPerRound = (int)v),

        new("holePunch.packetSpacingMs", Section(3),
            "فاصله‌ی بین بسته‌های پانچ",
            "فاصله‌ی nominal بین دو بسته‌ی پانچ که یک‌سومش jitter می‌شود؛ هم‌زمانی کامل باعث می‌شود بسته‌های دو طرف پیش از تشکیل نگاشت NAT برسند.",
            5, 500, 15, "ms",
            c => c.HolePunch.PacketSpacingMs, (c, v) => c.HolePunch.PacketSpacingMs = (int)v),

        new("holePunch.localPortBase", Section(3),
            "پورت محلی سوکت UDP",
            "شماره‌ی پورتی که سوکت پانچ روی آن bind می‌شود. صفر یعنی انتخاب ویندوز. پورت ثابت وقتی لازم است که روی مودم port forward بسته‌اید؛ اگر پورت اشغال باشد، برنامه پورت تصادفی برمی‌دارد و اتصال نمی‌شکند.",
            0, 65_535, 0, "شماره",
            c => c.HolePunch.LocalPortBase, (c, v) => c.HolePunch.LocalPortBase = (int)v),

        new("fallback.inboundSilenceGraceMs", Section(4),
            "مهلت سکوت دریافت",
            "چطور بی‌صدایی ورودی فقط «ظن» است؛ تشخیص نهایی با شواهد فریم انجام می‌شود.",
            2_000, 120_000, 8_000, "ms",
            c => c.Fallback.InboundSilenceGraceMs, (c, v) => c.Fallback.InboundSilenceGraceMs = (int)v),

        new("fallback.mediaStallMs", Section(4),
            "آستانه‌ی توقف تصویر",
            "بعد از این مقدار بی‌فریمی، مسیر تصویر شکسته شمرده می‌شود و درخواست جابه‌جایی به رله ثبت می‌گردد.",
            2_000, 60_000, 7_000, "ms",
            c => c.Fallback.MediaStallMs, (c, v) => c.Fallback.MediaStallMs = (int)v),

        new("fallback.stallNoticeMs", Section(4),
            "زمان نمایش هشدار توقف",
            "بعد از این مدت بی‌تصویری، به کاربر دلیل نشان داده می‌شود. هرگز از آستانه‌ی توقف تصویر بیشتر نمی‌شود.",
            1_000, 7_000, 2_000, "ms",
            c => c.Fallback.StallNoticeMs, (c, v) => c.Fallback.StallNoticeMs = (int)v),

        new("fallback.relayStallNoticeMs", Section(4),
            "هشدار توقف روی رله",
            "وقتی مسیر جایگزینی وجود ندارد، این مهلت طولانی‌تر است تا کاربر با هر مکث کوتاه صفحه‌ی هشدار نگیرد.",
            7_000, 120_000, 12_000, "ms",
            c => c.Fallback.RelayStallNoticeMs, (c, v) => c.Fallback.RelayStallNoticeMs = (int)v),

        new("fallback.mediaRecoveryGraceMs", Section(4),
            "مهلت بازگشت حاملِ تصویر",
            "وقتی تصویر روی همان سوکت Signaling می‌رود (رله‌ی WebSocket)، قطعِ Signaling قطعِ تصویر هم هست. تا این مهلت سشن زنده می‌ماند و منتظر برگشت سوکت است؛ بعد از آن سشن با دلیل بسته می‌شود. کوتاه‌کردنش یعنی یک نوسانِ کوتاه، اتصال را می‌کُشد.",
            5_000, 300_000, 30_000, "ms",
            c => c.Fallback.MediaRecoveryGraceMs, (c, v) => c.Fallback.MediaRecoveryGraceMs = (int)v),

        new("fallback.ackIntervalMs", Section(4),
            "فاصله‌ی ACK فریم",
            "هر چند millisecond بیننده گزارش تحویل می‌فرستد. کوتاه‌تر یعنی تشخیص سریع‌تر و ترافیک بیشتر؛ بلندتر یعنی پنجره‌ی کوری بیشتر.",
            1_000, 60_000, 5_000, "ms",
            c => c.Fallback.AckIntervalMs, (c, v) => c.Fallback.AckIntervalMs = (int)v),

        new("fallback.firstFrameAckTimeoutMs", Section(4),
            "مهلت تایید اولین فریم واقعی",
            "پروب یا TransportConfirmed فقط مسیر را انتخاب میکند. تا پایان این مهلت اگر فریم واقعی تایید نشد، همان مسیر شکستخورده حساب میشود و نوبت لایه بعدی (TURN سپس رله سرور) میرسد.",
            1_000, 30_000, 5_000, "ms",
            c => c.Fallback.FirstFrameAckTimeoutMs, (c, v) => c.Fallback.FirstFrameAckTimeoutMs = (int)v),

        new("fallback.ackRttFactor", Section(4),
            "سقف تعداد RTT برای هر ACK",
            "ACKها با RTT اندازه‌گیری‌شده تنظیم می‌شوند: فاصله = RTT × همین عدد، بین یک ثانیه (کفِ همه‌ی مصرف‌کننده‌ها) و «فاصله‌ی ACK فریم». روی مسیر ۲۵۰ms با عدد ۸، هر دو ثانیه یک بازخورد می‌رسد؛ عدد بزرگ‌تر یعنی ACK کمتر و پنجره‌ی کورتر، کوچک‌تر یعنی بازخورد بیشتر و ترافیک کنترلی بیشتر روی لینک باریک.",
            1, 32, 8, "RTT",
            c => c.Fallback.AckRttFactor, (c, v) => c.Fallback.AckRttFactor = (int)v),

        new("fallback.stallNoticeRepeatMs", Section(4),
            "حداقل فاصله‌ی تکرار هشدار",
            "برای یک توقف طولانی چند بار می‌توان به کاربر اطلاع داد — محافظ در برابر بمباران هشدار.",
            5_000, 600_000, 30_000, "ms",
            c => c.Fallback.StallNoticeRepeatMs, (c, v) => c.Fallback.StallNoticeRepeatMs = (int)v),

        new("fallback.failureToSwitchBudgetMs", Section(4),
            "بودجه‌ی زمان تعویض مسیر",
            "چقدر طول کشیدنِ «تشخیص خطا تا رسیدن به رله» قابل قبول است؛ بیشتر از این در لاگ به‌عنوان کندی جابه‌جایی ثبت می‌شود.",
            1_000, 30_000, 5_000, "ms",
            c => c.Fallback.FailureToSwitchBudgetMs, (c, v) => c.Fallback.FailureToSwitchBudgetMs = (int)v),

        new("fallback.requiredConsecutiveFailures", Section(4),
            "حداقل خطاهای پیاپی برای افتادن",
            "چند شکست پیاپی لازم است تا اتصال به رله بیفتد. یک خطا نباید یک اتصال سالم را خراب کند.",
            1, 10, 2, "بار",
            c => c.Fallback.RequiredConsecutiveFailures, (c, v) => c.Fallback.RequiredConsecutiveFailures = (int)v),

        new("fallback.relayStandbyKeepMs", Section(4),
            "نگه‌داشتن رله‌ی آماده",
            "رله‌ی سرور چطور زنده نگه داشته شود تا اگر UDP مرد، بلافاصله مسیر آماده باشد.",
            10_000, 3_600_000, 120_000, "ms",
            c => c.Fallback.RelayStandbyKeepMs, (c, v) => c.Fallback.RelayStandbyKeepMs = (int)v),

        new("fallback.requiredConsecutiveUnstableWindows", Section(4),
            "پنجره‌های پیاپی برای ناپایداری",
            "چند پنجره‌ی پیاپی باید از خط رد شوند تا مسیر «ناپایدار» شمرده شود. یک اندازه‌گیری، حکم نیست؛ ترافیکِ لحظه‌ایِ شلوغی با قطع مسیر فرق دارد.",
            1, 20, 3, "پنجره",
            c => c.Fallback.RequiredConsecutiveUnstableWindows, (c, v) => c.Fallback.RequiredConsecutiveUnstableWindows = (int)v),

        new("fallback.minimumActiveDurationMs", Section(4),
            "کمترین مدت ماندن روی هر مسیر",
            "هر لایه باید حداقل این مقدار سشن را حمل کند تا بعد از آن، «بد حمل کردن» اجازه‌ی جابه‌جایی بدهد. همین عدد هم cooldown جابه‌جایی است، چون یک سوئیچ موفق است که ساعت را از نو پر می‌کند. مسیرِ مرده (تصویر اصلاً نمی‌رسد) هرگز منتظر این مهلت نمی‌ماند؛ صفر یعنی بدون نگهبان.",
            0, 120_000, 15_000, "ms",
            c => c.Fallback.MinimumActiveDurationMs, (c, v) => c.Fallback.MinimumActiveDurationMs = (int)v),

        new("fallback.unstableRttMs", Section(4),
            "آستانه‌ی ناپایداری تأخیر",
            "RTT صاف‌شده (رفت‌وبرگشت KeepAlive) از این مقدار به بعد، پنجره را ناپایدار می‌کند. طبق §5 H3 نتیجه‌اش فقط گزارش و کاهش کیفیت تصویر است، نه جابه‌جایی مسیر: تأخیر به‌خودی‌خود یعنی تصویر دیر می‌رسد، نه اینکه نمی‌رسد.",
            50, 5_000, 250, "ms",
            c => c.Fallback.UnstableRttMs, (c, v) => c.Fallback.UnstableRttMs = (int)v),

        new("fallback.unstableJitterMs", Section(4),
            "آستانه‌ی ناپایداری نوسان",
            "مقدار تغییر RTT که تصویر را لگ‌لگ می‌کند؛ بالای این مقدار در چند پنجره‌ی پیاپی، وضعیت گزارش می‌شود و bitrate/FPS پایین می‌آید. یک spike کوتاه هرگز مسیر را عوض نمی‌کند، چون تصمیم روی مقدار صاف‌شده گرفته می‌شود و ناپایداریِ تنها با نوسان، دلیلِ ترکِ UDP نیست.",
            10, 1_000, 80, "ms",
            c => c.Fallback.UnstableJitterMs, (c, v) => c.Fallback.UnstableJitterMs = (int)v),

        new("recovery.checkIntervalMs", Section(5),
            "فاصله‌ی بررسی بازگشت",
            "هر چند millisecond یک بار شانس بازگشت به مسیر مستقیم بررسی می‌شود.",
            5_000, 600_000, 20_000, "ms",
            c => c.Recovery.CheckIntervalMs, (c, v) => c.Recovery.CheckIntervalMs = (int)v),

        new("recovery.minStablePeriodMs", Section(5),
            "کمترین دوره‌ی پایدار",
            "اتصال باید حداقل اینقدر پایدار بماند تا برای بازگشت به P2P واجد شرایط شود؛ مسیری که زود می‌میرد دوباره آزموده نمی‌شود.",
            3_000, 300_000, 15_000, "ms",
            c => c.Recovery.MinStablePeriodMs, (c, v) => c.Recovery.MinStablePeriodMs = (int)v),

        new("recovery.backoffBaseMs", Section(5),
            "مبنای Backoff",
            "فاصله‌ی اولین تلاش دوباره. هر تلاش ناموفق، فاصله را دو برابر می‌کند.",
            1_000, 60_000, 5_000, "ms",
            c => c.Recovery.BackoffBaseMs, (c, v) => c.Recovery.BackoffBaseMs = (int)v),

        new("recovery.backoffMaxMs", Section(5),
            "سقف Backoff",
            "بیشترین فاصله‌ی بین دو تلاش بازگشت، تا یک شبکه‌ی خراب بی‌پایان آزموده نشود.",
            5_000, 1_800_000, 180_000, "ms",
            c => c.Recovery.BackoffMaxMs, (c, v) => c.Recovery.BackoffMaxMs = (int)v),

        new("recovery.maxAttemptsPerWindow", Section(5),
            "حداکثر تلاش در هر پنجره",
            "سقف تلاش‌های بازگشت در یک پنجره‌ی زمانی؛ از سوزاندن بودجه روی یک نوسان جلوی تلاش بی‌مورد می‌گیرد.",
            1, 30, 6, "تلاش",
            c => c.Recovery.MaxAttemptsPerWindow, (c, v) => c.Recovery.MaxAttemptsPerWindow = (int)v),

        new("video.maxBitrateBps", Section(6),
            "سقف بیت‌ریت",
            "بیشترین نرخ بیت کد‌گذار. Auto این سقف را بر پایه‌ی بازده اندازه‌گیری‌شده پایین می‌آورد.",
            800_000, 100_000_000, 20_000_000, "bps",
            c => c.Video.MaxBitrateBps, (c, v) => c.Video.MaxBitrateBps = v),

        new("video.minBitrateBps", Section(6),
            "کف بیت‌ریت",
            "کمترین نرخ بیتی که کد‌گذار هرگز پایین‌تر از آن نمی‌رود؛ زیر این مقدار تصویر به‌شدت شیشه‌ای می‌شود.",
            100_000, 50_000_000, 800_000, "bps",
            c => c.Video.MinBitrateBps, (c, v) => c.Video.MinBitrateBps = v),

        new("video.targetFps", Section(6),
            "نرخ فریم هدف",
            "چند فریم در ثانیه ارسال شود. روی لینک‌های ضعیف، فریم کمتر با کیفیت بهتر از فریم بیشتر و مسدود شده است.",
            5, 60, 30, "fps",
            c => c.Video.TargetFps, (c, v) => c.Video.TargetFps = (int)v),

        new("video.minFps", Section(6),
            "کمترین نرخ فریم",
            "کف تطبیق کیفیت؛ پایین‌تر از این، تصویر دیگر تعاملی نیست.",
            1, 30, 5, "fps",
            c => c.Video.MinFps, (c, v) => c.Video.MinFps = (int)v),

        new("video.maxWidth", Section(6),
            "بیشترین عرض",
            "سقف رزولوشن ارسالی. بزرگ‌ترین صفحه‌ای که کد‌گذار هرگز از آن بزرگ‌تر نمی‌شود.",
            640, 7_680, 3_840, "پیکسل",
            c => c.Video.MaxWidth, (c, v) => c.Video.MaxWidth = (int)v),

        new("video.maxHeight", Section(6),
            "بیشترین ارتفاع",
            "سقف رزولوشن عمودی.",
            480, 4_320, 2_160, "پیکسل",
            c => c.Video.MaxHeight, (c, v) => c.Video.MaxHeight = (int)v),

        new("video.congestedWidthCap", Section(6),
            "سقف عرض در شلوغی",
            "وقتی لینک شلوغ است، تصویر تا این عرض کوچک می‌شود.",
            640, 3_840, 1_280, "پیکسل",
            c => c.Video.CongestedWidthCap, (c, v) => c.Video.CongestedWidthCap = (int)v),

        new("video.congestedHeightCap", Section(6),
            "سقف ارتفاع در شلوغی",
            "وقتی لینک شلوغ است، تصویر تا این ارتفاع کوچک می‌شود.",
            480, 2_160, 720, "پیکسل",
            c => c.Video.CongestedHeightCap, (c, v) => c.Video.CongestedHeightCap = (int)v),

        new("video.keyframeRequestIntervalMs", Section(6),
            "فاصله‌ی درخواست Keyframe",
            "کمترین فاصله‌ی بین دو درخواست فریم کلیدی از فرستنده، بعد از افتادن بسته یا تغییر مسیر. این عدد از فاز ۳ هر دو طرف را واقعاً کنترل می‌کند: درِ سمت میزبان (HostVideoPipeline.RequestKeyframe) و دیرِ سمت بیننده (ViewerSession.TryRequestKeyframe). قبل از آن فقط در فهرست و dump خوانده می‌شد و دیرِ واقعی بیننده max(3000, 2×StallNoticeMs) بود. توجه: schedule خودِ انکودر IDR های خودسر دارد و این عدد به آن‌ها کاری ندارد.",
            500, 60_000, 5_000, "ms",
            c => c.Video.KeyframeRequestIntervalMs, (c, v) => c.Video.KeyframeRequestIntervalMs = (int)v),

        new("signaling.connectTimeoutMs", Section(8),
            "مهلت دست‌یابی به سرور شناسایی",
            "این مهلت حل نام میزبان را هم در بر می‌گیرد، و همان مرحله روی این سیستم هر بار حدود ۱۱ ثانیه هزینه دارد: پنج اندازه‌گیری بین ۱۱٫۰۲ تا ۱۱٫۰۵ ثانیه، در دو پروسه‌ی جدا و در تلاش‌های پیاپیِ یک پروسه — یعنی قیمتِ ثابتِ resolver است، نه کشِ سرد. کل دست‌یابی با TLS و ارتقای WebSocket بین ۱۱٫۹ تا ۱۳٫۳ ثانیه اندازه‌گیری شده است. عددی که کوتاه‌تر از این قیمت باشد هر تلاش را می‌کُشد، نه فقط تلاش اول را، و شناسه آنلاین نمی‌شود.",
            1_000, 60_000, 20_000, "ms",
            c => c.Signaling.ConnectTimeoutMs, (c, v) => c.Signaling.ConnectTimeoutMs = (int)v),

        new("stun.dnsTimeoutMs", Section(9),
            "مهلت حل نام سرویس STUN",
            "هر نام قبل از پرسیدن باید به IP برسد. اندازه‌گیری‌شده: یک حل موفقیت‌آمیز سرد ۴۶ تا ۲۲۵ میلی‌ثانیه و یک نامِ نبود ۱۰۹ تا ۲۲۵۱ میلی‌ثانیه کشید؛ تا پیش از این مرحله هیچ مهلتی نداشت، پس یک resolver خاموش یعنی شروع نشست بی‌پایان بماند.",
            200, 10_000, 1_500, "ms",
            c => c.Stun.DnsTimeoutMs, (c, v) => c.Stun.DnsTimeoutMs = (int)v),

        new("stun.askTimeoutMs", Section(9),
            "مهلت پاسخ هر پرسش STUN",
            "چقدر برای Binding Response یک سرویس صبر می‌شود. روی همین لینک پاسخ‌های موفق ۱۱۷ تا ۳۰۴ میلی‌ثانیه و دو سرویس پشتیبان تا ۸۳۵ تا ۱۰۹۰ میلی‌ثانیه طول کشیدند؛ کوتاه‌تر از این، سرویسی که فقط کند است با سرویسی که وجود ندارد یکی شمرده می‌شود.",
            200, 10_000, 2_000, "ms",
            c => c.Stun.AskTimeoutMs, (c, v) => c.Stun.AskTimeoutMs = (int)v),

        new("stun.attemptsPerServer", Section(9),
            "تلاش دوباره برای هر سرویس",
            "هر سرویس چند بار آزموده می‌شود. یک گم‌شدن روی UDP معمول است و بازخواستن همان سرویس نشانی تازه‌ای به برنامه نمی‌دهد، فقط شانس دوم برای همان پاسخ است؛ برای همین با «تأیید با دو پرسش» قاطی نشود.",
            1, 5, 2, "بار",
            c => c.Stun.AttemptsPerServer, (c, v) => c.Stun.AttemptsPerServer = (int)v),

        new("stun.retryBackoffMs", Section(9),
            "فاصله‌ی بین تلاش‌های یک سرویس",
            "فاصله‌ی nominal بین دو پرسش از یک سرویس که یک‌سومش jitter می‌شود. صفر یعنی دو دیتاگرام پشت هم، روی همان نگاشت NAT که هنوز پاسخ اول را ندیده — همان چیزی که پاسخ دوم را هم گم می‌کند.",
            0, 5_000, 200, "ms",
            c => c.Stun.RetryBackoffMs, (c, v) => c.Stun.RetryBackoffMs = (int)v),

        new("stun.verificationAsks", Section(9),
            "پرسش‌های تأیید برای یک سرویس",
            "یک نشانی وقتی باور می‌شود که چند پرسش از یک سوکت به یک جواب رسیده باشند. عدد ۱ همان چیزی بود که نشانی اشتباه را به طرف مقابل اعلام می‌کرد: سرویسی که نشانی را با کلید اشتباه (بدون Transaction ID) رمزگشایی می‌کند، هر بار یک IP تازه می‌دهد و فقط دو پرسشِ پشت سر هم آن را لو می‌دهد. کمتر از ۲ تنظیم را از حالت «اثبات» به «حدس» برمی‌گرداند.",
            1, 4, 2, "پرسش",
            c => c.Stun.VerificationAsks, (c, v) => c.Stun.VerificationAsks = (int)v),

        new("stun.totalBudgetMs", Section(9),
            "سقف زمانی کل کشف نشانی",
            "همه‌ی سرویس‌ها با هم این قدر وقت دارند؛ بعد از آن کشف بسته می‌شود و نشست بدون نشانی عمومی (یا با همان نشانی که یک رله جواب داده) ادامه می‌یابد. هرگز کمتر از دو برابر مهلت یک پرسش نمی‌شود، وگرنه سقف تضمین می‌کند که هیچ سرویسی نتواند جواب بدهد.",
            4_000, 30_000, 6_000, "ms",
            c => c.Stun.TotalBudgetMs, (c, v) => c.Stun.TotalBudgetMs = (int)v),

        new("optimizer.rttHighMs", Section(10),
            "آستانه‌ی RTTِ بالا برای KeepAlive",
            "اگر میانگین نرم‌شده‌ی تأخیر از این عدد بگذرد، فاصله‌ی پیام زنده‌به‌ماندن به «بند پایین» (فاصله‌ی کندترین) می‌رود. پایین آوردنش یعنی روی لینک‌های متوسط هم پینگ کم می‌شود؛ بالا بردنش یعنی یک مسیرِ واقعاً کند تا دو آستانه‌ی بعدی همان‌قدر صبر نکند که نگاشت NAT اش بپد.",
            50, 2_000, 250, "ms",
            c => c.Optimizer.RttHighMs, (c, v) => c.Optimizer.RttHighMs = (int)v),

        new("optimizer.rttMidMs", Section(10),
            "آستانه‌ی RTTِ میانه برای KeepAlive",
            "از این تأخیر به بالا فاصله‌ی KeepAlive به «بند میانه» می‌رود. سقفِ همین اسلایدر آستانه‌ی بالا (پیش‌فرض ۲۵۰) است، چون بند میانه هیچ‌وقت از آن عبور نمی‌کند؛ عدد بزرگ‌تر از آن clamp می‌خورد. هر دو آستانه روی همان میانگینِ نرم‌شده خوانده می‌شوند، پس یک نمونه‌ی بد به‌تنهایی مسیر را جابه‌جا نمی‌کند.",
            20, 250, 120, "ms",
            c => c.Optimizer.RttMidMs, (c, v) => c.Optimizer.RttMidMs = (int)v),

        new("optimizer.intervalBaseRttMs", Section(10),
            "فاصله‌ی KeepAlive در مسیر سریع",
            "پینگِ هر چند میلی‌ثانیه وقتی تأخیرِ اندازه‌گیری‌شده زیر هر دو آستانه است. این همان عددی است که اسلایدر «فاصله‌ی KeepAlive» نشان می‌دهد و موتور خودکار جایش می‌گذارد؛ کف و سقفش با همان بازه‌ی اسلایدر یکی است تا تنظیمی که اینجا می‌نویسید هیچ‌وقت غیرممکن نباشد.",
            500, 15_000, 2_000, "ms",
            c => c.Optimizer.IntervalBaseRttMs, (c, v) => c.Optimizer.IntervalBaseRttMs = (int)v),

        new("optimizer.intervalMidRttMs", Section(10),
            "فاصله‌ی KeepAlive در مسیر میانه",
            "بند میانه‌ی همان پلکان. کفِ این اسلایدر «فاصله در مسیر سریع» (پیش‌فرض ۲۰۰۰) است — از آن کوتاه‌تر شدن ممکن نیست و clamp می‌خورد.",
            2_000, 15_000, 3_000, "ms",
            c => c.Optimizer.IntervalMidRttMs, (c, v) => c.Optimizer.IntervalMidRttMs = (int)v),

        new("optimizer.intervalHighRttMs", Section(10),
            "فاصله‌ی KeepAlive در مسیر کند",
            "بند پایینِ پلکان: وقتی تأخیر از آستانه‌ی بالا بیشتر است. کفِ این اسلایدر «فاصله در مسیر میانه» (پیش‌فرض ۳۰۰۰) است. طولانی‌تر یعنی ترافیکِ نگه‌داشتنِ کمتر روی یک لینکِ شلوغ؛ کوتاه‌تر یعنی روی همان لینک، همان کاری که نمی‌خواستید بکنید.",
            3_000, 15_000, 4_000, "ms",
            c => c.Optimizer.IntervalHighRttMs, (c, v) => c.Optimizer.IntervalHighRttMs = (int)v),

        new("optimizer.minIntervalStepMs", Section(10),
            "کمترین تغییرِ فاصله‌ی KeepAlive",
            "موتور تا وقتی اختلاف فاصله‌ی می‌خواهد با فاصله‌ی فعلی به این اندازه نرسیده، سوکت را دوباره‌پیکرنگی نمی‌کند. صفر یعنی هر نوسانِ چند میلی‌ثانیه‌ی jitter یک بازنویستی می‌گیرد؛ بزرگ یعنی موتور دیرتر از واقعیتِ مسیر به measurement واکنش نشان می‌دهد.",
            0, 10_000, 1_000, "ms",
            c => c.Optimizer.MinIntervalStepMs, (c, v) => c.Optimizer.MinIntervalStepMs = (int)v),

        new("optimizer.responseTimeoutFactor", Section(10),
            "ضریب مهلت پاسخ KeepAlive",
            "اگر فاصله‌ی KeepAlive بالا برود، مهلتِ پاسخ هم حداقل به «این چند برابر» می‌رسد. با ۲، یک پینگِ تازه‌کند ممکن است مهلتش را قبل از رسیدن جواب تمام کند و یک مسیر سالم به‌خاطر سه پاسخِ «نیامده» شکسته بشمارد.",
            2, 10, 3, "برابر",
            c => c.Optimizer.ResponseTimeoutFactor, (c, v) => c.Optimizer.ResponseTimeoutFactor = (int)v),

        new("optimizer.failuresLowLoss", Section(10),
            "خطاهای پیاپی در مسیر پاک",
            "وقتی افتِ نرم‌شده زیر آستانه‌ی میانه است، این تعداد پینگِ بی‌پاسخ مسیر را شکسته می‌کند. روی لینکِ پاک سکوت واقعاً یعنی خرابی، پس عدد کوچک درست است؛ ۱ یعنی یک بسته‌ی گم‌شده نشست را می‌اندازد و به رله می‌افتد.",
            1, 10, 2, "بار",
            c => c.Optimizer.FailuresLowLoss, (c, v) => c.Optimizer.FailuresLowLoss = (int)v),

        new("optimizer.failuresMidLoss", Section(10),
            "خطاهای پیاپی در افت میانه",
            "بند میانه‌ی همان پلکان؛ از افتِ «آستانه‌ی میانه» به بالا خوانده می‌شود. کفِ این اسلایدر بندِ مسیرِ پاک (پیش‌فرض ۲) است — روی لینکِ بدتر، تحملِ کمتر معنا ندارد.",
            2, 10, 3, "بار",
            c => c.Optimizer.FailuresMidLoss, (c, v) => c.Optimizer.FailuresMidLoss = (int)v),

        new("optimizer.failuresHighLoss", Section(10),
            "خطاهای پیاپی در افت زیاد",
            "بند سخت‌گیرانه‌تر: روی لینکی که افتِ بالا دارد، چند بی‌پاسخِ پشت‌سرهم معمولی‌ست و نباید نشست را پایین بیندازد. کفِ این اسلایدر بندِ میانه (پیش‌فرض ۳) است. زیاد کردنش زمانِ تشخیصِ خرابیِ واقعی را به همان نسبت طولانی می‌کند (مهلتِ سکوت از همین عدد ساخته می‌شود).",
            3, 10, 4, "بار",
            c => c.Optimizer.FailuresHighLoss, (c, v) => c.Optimizer.FailuresHighLoss = (int)v),

        new("optimizer.silenceGraceFloorMs", Section(10),
            "کفِ مهلتِ سکوت دریافت",
            "هرچه فرمولِ «خطاهای پیاپی × فاصله × ضریب» بگوید، مهلتِ سکوت دریافت از این عدد کمتر نمی‌شود. زیر این کف، همتایی که فقط پشت یک NATِ کند است، بی‌دلیل قطع می‌شود.",
            2_000, 120_000, 8_000, "ms",
            c => c.Optimizer.SilenceGraceFloorMs, (c, v) => c.Optimizer.SilenceGraceFloorMs = (int)v),

        new("optimizer.silenceGraceFactor", Section(10),
            "ضریبِ مهلتِ سکوت",
            "مهلتِ سکوت برابر است با «تعداد خطای پیاپی × فاصله‌ی KeepAlive × این ضریب»، هرچقدر بیشتر از کفِ بالا. reason هم از همین عدد می‌آید: تنظیمش یعنی تغییر اینکه چند ثانیه بی‌صداییِ واقعی تحمل می‌شود.",
            1, 8, 2, "برابر",
            c => c.Optimizer.SilenceGraceFactor, (c, v) => c.Optimizer.SilenceGraceFactor = (int)v),

        new("optimizer.mtuMinChangeBytes", Section(10),
            "کمترین تغییرِ اندازه‌ی قطعه",
            "وقتی ظرفیتِ اندازه‌گیری‌شده‌یِ مسیر بارِ امنِ تازه‌ای می‌دهد، موتور آن را فقط اعمال می‌کند اگر اختلافشان به این عدد برسد. صفر یعنی هر یک بایتِ تفاوت اندازه‌ی قطعه‌ی روی سیم را عوض می‌کند؛ بزرگ یعنی یک مسیرِ واقعاً باریک دیرتر باریک دیده می‌شود.",
            0, 500, 100, "بایت",
            c => c.Optimizer.MtuMinChangeBytes, (c, v) => c.Optimizer.MtuMinChangeBytes = (int)v),

        new("optimizer.mtuRefusalStepBytes", Section(10),
            "گامِ کاهش پس از ردِ سوکت",
            "هر بار که سوکت به‌خاطر اندازه دیتاگرام را رد می‌کند (UDP_MTU_FAILURE)، اندازه‌ی بار از همین مقدار پایین می‌آید؛ تا کفِ ۲۵۶ بایت. گامِ بزرگ یعنی چند دورِ از دست رفتن تا رسیدن به اندازه‌ی درست، گامِ کوچک یعنی تعدادِ زیادِ این دورها.",
            1, 500, 100, "بایت",
            c => c.Optimizer.MtuRefusalStepBytes, (c, v) => c.Optimizer.MtuRefusalStepBytes = (int)v),

        new("optimizer.minProbeSuccessSamples", Section(10),
            "کمترین نمونه‌های موفقِ آزمون",
            "وقتی خودِ نگاشت NAT جابه‌جا شده، موتور آزمون را سخت‌گیر می‌کند: «نمونه‌ی موفقِ پیاپی» هرگز از این عدد کمتر نمی‌شود. پایین آوردنش یعنی یک مسیرِ بی‌ثبات با یک جفت نمونه‌ی خوش‌شانس پذیرفته می‌شود.",
            1, 10, 3, "نمونه",
            c => c.Optimizer.MinProbeSuccessSamples, (c, v) => c.Optimizer.MinProbeSuccessSamples = (int)v),

        new("optimizer.climbProofWindows", Section(10),
            "پنجره‌های اثبات پیش از اولین پله",
            "چند پنجره‌ی پی‌درپیِ «واقعاً تحویل می‌دهد» لازم است تا کیفیت یک پله بالا برود؛ بعد از اولین پله، هر پنجره‌ی اثبات‌شده یکی. ۱ یعنی یک نمونه‌ی شانس‌آور کل تصویر را بالا می‌برد؛ بزرگ یعنی کیفیت دیرتر بالا می‌آید، روی لینکی که همان حالا سالم است.",
            1, 10, 2, "پنجره",
            c => c.Optimizer.ClimbProofWindows, (c, v) => c.Optimizer.ClimbProofWindows = (int)v),

        new("optimizer.congestionHighBitrateBps", Section(10),
            "سقفِ بیت‌ریت در افتِ زیاد",
            "وقتی افتِ نرم‌شده از «آستانه‌ی افتِ زیاد» می‌گذرد، سقفِ انکودر کمترینِ همین عدد و سقفِ دلخواهِ شماست. هرگز بالاتر از سقفِ خودِ شما نمی‌رود و در افتِ خیلی زیاد، جای این عدد، کفِ بیت‌ریت شماست.",
            100_000, 50_000_000, 6_000_000, "bps",
            c => c.Optimizer.CongestionHighBitrateBps, (c, v) => c.Optimizer.CongestionHighBitrateBps = v),

        new("optimizer.congestionMediumBitrateBps", Section(10),
            "سقفِ بیت‌ریت در افتِ میانه",
            "بند نرم‌ترِ همان پلکان؛ از «آستانه‌ی افتِ کم» تا «آستانه‌ی افتِ زیاد». کفِ این اسلایدر سقفِ سخت‌گیرانه (پیش‌فرض ۶٫۰ مگابیت) است. توجه: این‌ها واکنش‌اند نه حدس — یک خرابیِ مسیر هیچ‌وقت بیت‌ریت را پایین نمی‌آورد (§۶).",
            6_000_000, 50_000_000, 12_000_000, "bps",
            c => c.Optimizer.CongestionMediumBitrateBps, (c, v) => c.Optimizer.CongestionMediumBitrateBps = v),

        new("optimizer.fpsCapHighRttMs", Section(10),
            "آستانه‌ی تأخیرِ برای کمترین fps",
            "از این RTTِ نرم‌شده به بالا، نرخ فریم هدف به «کمترین fpsِ این بند» محدود می‌شود. روی لینکِ کند، فریمِ بیشتر یعنی صفِ طولانی‌تر و ورودیِ بیشتر به همان تأخیر.",
            50, 2_000, 300, "ms",
            c => c.Optimizer.FpsCapHighRttMs, (c, v) => c.Optimizer.FpsCapHighRttMs = (int)v),

        new("optimizer.fpsCapMidRttMs", Section(10),
            "آستانه‌ی تأخیرِ برای fpsِ میانه",
            "بند میانه؛ سقفِ این اسلایدر آستانه‌ی بالا (پیش‌فرض ۳۰۰) است، چون پله‌ی میانه نمی‌تواند از پله‌ی سخت‌گیرانه بالاتر برود. زیر هر دو آستانه، fpsِ هدفِ خودِ شما بدون تغییر اعمال می‌شود.",
            20, 300, 150, "ms",
            c => c.Optimizer.FpsCapMidRttMs, (c, v) => c.Optimizer.FpsCapMidRttMs = (int)v),

        new("optimizer.fpsCapHighFps", Section(10),
            "سقفِ fps در تأخیرِ زیاد",
            "عددِ محدودکننده وقتی RTT از آستانه‌ی بالا بیشتر است. کفِ fpsِ خودتان همیشه محترم می‌ماند: این عدد هرگز زیر «کمترین نرخ فریم»ِ شما نمی‌آید.",
            1, 60, 10, "fps",
            c => c.Optimizer.FpsCapHighFps, (c, v) => c.Optimizer.FpsCapHighFps = (int)v),

        new("optimizer.fpsCapMidFps", Section(10),
            "سقفِ fps در تأخیرِ میانه",
            "بند میانه‌ی همان محدودیت، از آستانه‌ی میانه تا آستانه‌ی بالا. کفِ این اسلایدر سقفِ سخت‌گیرانه (پیش‌فرض ۱۰) است.",
            10, 60, 20, "fps",
            c => c.Optimizer.FpsCapMidFps, (c, v) => c.Optimizer.FpsCapMidFps = (int)v),

        new("optimizer.measurementIntervalMs", Section(10),
            "فاصله‌ی نمونه‌برداریِ خودکار",
            "هر چند میلی‌ثانیه یک‌بار اندازه‌گیری‌های مسیر خوانده و تصمیم گرفته می‌شود. قبلاً همین عدد در کدِ پمپ ثابت بود، در حالی که کارِ پمپ نوشتنِ روی اعدادِ همین صفحه است؛ پس «چقدر زود» هم مثل «چقدر» تصمیمِ شماست. کوتاه‌تر یعنی واکنشِ سریع‌تر و نمونه‌برداریِ بیشتر روی همان شمارنده‌ها؛ بلندتر یعنی یک پنجره‌ی شلوغیِ واقعی مدتِ بیشتری بی‌پاسخ می‌ماند. کف ۱۰۰۰: میانگین‌گیریِ نرم‌شده زیر این مقدار، دو بار یک اندازه‌گیری را منتشر می‌کند.",
            1_000, 60_000, 5_000, "ms",
            c => c.Optimizer.MeasurementIntervalMs, (c, v) => c.Optimizer.MeasurementIntervalMs = (int)v),

        new("optimizer.weakLinkRttMs", Section(10),
            "آستانه‌ی RTT برای «لینک ضعیف»",
            "وقتی افتِ نرم‌شده بالای «آستانه‌ی افتِ بحرانی» است و تأخیر هم از این عدد بیشتر، موتور لینک را «ضعیف» می‌شناسد و پروفایلِ ضعیف را فعال می‌کند — پله‌ای زیر کفِ خودِ شما. افتِ تنها یعنی شلوغی و تأخیرِ تنها یعنی مسیرِ کند؛ فقط جفتِ آن‌هاست که قطعه‌ها را در بازسازی می‌کُشد و FEC را کم می‌آورد.",
            50, 5_000, 400, "ms",
            c => c.Optimizer.WeakLinkRttMs, (c, v) => c.Optimizer.WeakLinkRttMs = (int)v),

        new("optimizer.weakLinkBitrateBps", Section(10),
            "سقفِ بیت‌ریت در لینک ضعیف",
            "تنها سقفی که مجاز است زیر «کفِ بیت‌ریت»ِ شما برود، چون ۸۰۰ کیلوبیت روی آپ‌لینکی که ۵۰ کیلوبیت می‌دهد صفی است که هرگز خالی نمی‌شود و ۳۰۰ کیلوبیت هنوز تصویر است. به محض خروج از باندهای ضعیف، سقفِ خودِ شما برمی‌گردد.",
            100_000, 50_000_000, 300_000, "bps",
            c => c.Optimizer.WeakLinkBitrateBps, (c, v) => c.Optimizer.WeakLinkBitrateBps = v),

        new("optimizer.weakLinkFps", Section(10),
            "نرخ فریم در لینک ضعیف",
            "عمداً زیر «کمترین نرخ فریم»ِ شما: روی تأخیر ۹۰۰ میلی‌ثانیه‌ای، ۱۰ فریم بر ثانیه یعنی صفِ ایستاده‌ی داده‌ی فریم، و ۳ فریم یعنی یک اسلایدشوِ کند ولی زنده.",
            1, 30, 3, "fps",
            c => c.Optimizer.WeakLinkFps, (c, v) => c.Optimizer.WeakLinkFps = (int)v),

        new("optimizer.weakLinkFragmentPayloadB", Section(10),
            "سقفِ اندازه‌ی قطعه در لینک ضعیف",
            "قطعه‌ی کوچک‌تر یعنی هر بسته‌ی گم‌شده سهمِ کمتری از فریم را می‌بُرد و بازسازی از قطعه‌های باقی‌مانده کامل می‌شود. این پروفایل فقط پایین می‌آورد؛ بالا بردنِ دوباره کارِ رصدِ MTU است که هر بار باید دوباره ثابتش کند.",
            256, 1_300, 600, "بایت",
            c => c.Optimizer.WeakLinkFragmentPayloadB, (c, v) => c.Optimizer.WeakLinkFragmentPayloadB = (int)v),

        new("optimizer.weakLinkReassemblyMaxMs", Section(10),
            "سقفِ مهلت بازسازی در لینک ضعیف",
            "روی لینک ضعیف، فریم‌ها اغلب درست چند میلی‌ثانیه بعد از مهلتِ پیش‌فرض ۶۰۰۰ میلی‌ثانیه‌ای کامل می‌شوند (در لاگ ۲۷ نوامبر: ۹۴ میلی‌ثانیه دیرتر). مهلتِ بلندتر یعنی NACK دیرتر؛ FECِ کاملِ همین پروفایل آن دیرکرد را جبران می‌کند.",
            2_000, 30_000, 10_000, "ms",
            c => c.Optimizer.WeakLinkReassemblyMaxMs, (c, v) => c.Optimizer.WeakLinkReassemblyMaxMs = (int)v)
    ];

    /// <summary>Every fractional parameter, in display order.</summary>
    public static readonly IReadOnlyList<NetworkDoubleParam> Fractional =
    [
        new("udp.fecScaleFactor", Section(2),
            "سقف ضریب FEC",
            "بیشترین parity‌ای که مسیر می‌تواند بگیرد. عدد واقعی از افت اندازه‌گیری‌شده و گزارش تحویل طرف مقابل می‌آید؛ این مقدار سقف آن است و صفر یعنی FEC برای این نشست خاموش. محدوده‌ی مؤثر ۰ تا ۱٫۶ است: بودجه‌ی ماتریس روی ۱٫۶ اشباع می‌شود و بالاتر از آن هیچ parity اضافه‌ای روی سیم نمی‌رود (اندازه‌گیری: سقف ۱٫۶/۲٫۰/۲٫۵ هر سه ۴۰٪ سربار و تحویل یکسان دادند).",
            0.0, 2.5,
            1.3,
            c => c.Udp.FecScaleFactor, (c, v) => c.Udp.FecScaleFactor = v),

        new("udp.fecHeavyLossRate", Section(2),
            "آستانه‌ی افت برای FEC کامل",
            "اگر افت پنجره به این نسبت برسد، ماتریس تا سقف بالا می‌رود؛ همچنین اگر طرف مقابل کمتر از «آستانه‌ی تحویل برای FEC کامل» فریم تحویل داده باشد.",
            0.01, 0.9, 0.1,
            c => c.Udp.FecHeavyLossRate, (c, v) => c.Udp.FecHeavyLossRate = v),

        new("udp.fecMediumLossRate", Section(2),
            "آستانه‌ی افت برای FEC میانه",
            "افت از این نسبت به بعد، ماتریس را تا میانه‌ی بازه بالا می‌برد. زیر آن، فقط حداقل parity فرستاده می‌شود: یک بسته‌ی parity برای کل فریم، روی سیم اندازه‌گیری‌شده ۷٪ یک فریم ۱۵قطعه‌ای.",
            0.001, 0.9, 0.025,
            c => c.Udp.FecMediumLossRate, (c, v) => c.Udp.FecMediumLossRate = v),

        new("udp.fecHeavyDeliveryRatio", Section(2),
            "آستانه‌ی تحویل برای FEC کامل",
            "سهم فریم‌هایی که طرف مقابل تأیید کرده. زیر این مقدار، افت واقعی جدی است و ماتریس تا سقف بالا می‌رود.",
            0.05, 0.95, 0.5,
            c => c.Udp.FecHeavyDeliveryRatio, (c, v) => c.Udp.FecHeavyDeliveryRatio = v),

        new("udp.fecMediumDeliveryRatio", Section(2),
            "آستانه‌ی تحویل برای FEC میانه",
            "زیر این نسبت تحویل، ماتریس به باند میانه می‌رود؛ بالای آن مسیر سالم حساب می‌شود.",
            0.05, 0.99, 0.9,
            c => c.Udp.FecMediumDeliveryRatio, (c, v) => c.Udp.FecMediumDeliveryRatio = v),

        new("udp.fecMaxOverheadRatio", Section(2),
            "سقف هزینه‌ی FEC (باند سنگین)",
            "بیشترین سهم parity از قطعه‌های یک فریم در بدترین باند. ماتریس دوبعدی حداقل ۲√n بسته اضافه می‌کند (۵۳٪ روی ۱۵ قطعه)؛ بالاتر از سقف، فقط یک محور parity می‌رود. مسیر سالم فقط یک‌چهارم این سقف را می‌پردازد (اندازه‌گیری: ۱۰٪ در برابر ۴۰٪ روی ۱۵ قطعه).",
            0.02, 1.0, 0.4,
            c => c.Udp.FecMaxOverheadRatio, (c, v) => c.Udp.FecMaxOverheadRatio = v),

        new("fallback.unstableLossRate", Section(4),
            "آستانه‌ی ناپایداری افت",
            "سهم افت پنجره‌ی بازسازی (۰.۱ یعنی ۱۰٪) که از این مقدار بالاتر، پنجره ناپایدار شمرده می‌شود. افتِ زیاد روی لینک شلوغ با بسته‌هایی که اصلاً نمی‌رسند فرق دارد؛ این عدد اولی را مقایسه می‌کند و دومی را قضاوت نمی‌کند.",
            0.01, 0.9, 0.1,
            c => c.Fallback.UnstableLossRate, (c, v) => c.Fallback.UnstableLossRate = v),

        new("fallback.unstableDeliveryRatio", Section(4),
            "آستانه‌ی ناپایداری تحویل فریم",
            "سهم فریم‌هایی که طرف مقابل کامل بازسازی کرده. زیر این مقدار چند پنجره‌ی پیاپی، مسیر برای مقایسه با TURN ضعیف است — و زیر ۵٪ دیگر شکسته شمرده می‌شود، نه ناپایدار.",
            0.05, 0.95, 0.5,
            c => c.Fallback.UnstableDeliveryRatio, (c, v) => c.Fallback.UnstableDeliveryRatio = v),

        new("optimizer.lossMidRate", Section(10),
            "آستانه‌ی افتِ میانه",
            "از این افتِ نرم‌شده به بالا، «خطاهای پیاپیِ مسیرِ افتِ میانه» خوانده می‌شود. سقفِ این اسلایدر آستانه‌ی زیاد (پیش‌فرض ۸٪) است؛ بالاتر از آن clamp می‌خورد. این عدد با آستانه‌های شلوغیِ انکودر فرق دارد: آن‌ها کیفیت را پایین می‌آورند، این فقط درِ قطعِ مسیر را سخت‌گیر می‌کند.",
            0.001, 0.08, 0.03,
            c => c.Optimizer.LossMidRate, (c, v) => c.Optimizer.LossMidRate = v),

        new("optimizer.lossHighRate", Section(10),
            "آستانه‌ی افتِ زیاد",
            "افتی که مسیر را «شلوغ ولی زنده» می‌کند: چند بی‌پاسخِ پشت‌سرهم دیگر دلیلِ قطع نیست. بالا بردنش یعنی قطعِ سریع‌تر روی لینکِ بد — و همان‌جا که تشخیصِ خرابیِ واقعی هم سخت‌تر می‌شود.",
            0.01, 0.9, 0.08,
            c => c.Optimizer.LossHighRate, (c, v) => c.Optimizer.LossHighRate = v),

        new("optimizer.climbDirectHoldSeconds", Section(10),
            "مدتِ پایداریِ لازم برای پله (مستقیم)",
            "چند ثانیه باید مسیرِ مستقیمِ UDP بالا رفته باشد تا کیفیت اجازه‌ی بالا رفتن بگیرد. P2P زودتر باور می‌شود چون همین هدفِ سیستم است؛ کوتاه‌تر یعنی ریسکِ پله‌رفتن روی سوراخی که هنوز تثبیت نشده.",
            0.0, 120.0, 5.0,
            c => c.Optimizer.ClimbDirectHoldSeconds, (c, v) => c.Optimizer.ClimbDirectHoldSeconds = v),

        new("optimizer.climbRelayHoldSeconds", Section(10),
            "مدتِ پایداریِ لازم برای پله (رله)",
            "همان مدت روی مسیرِ رله، که عمداً بلندتر است: پهنای باندی که به رله داده می‌شود پهنای باندی‌ست که سوراخ‌زدنِ P2P هم می‌توانست مصرفش کند. کفِ این اسلایدر مدتِ مسیرِ مستقیم (پیش‌فرض ۵ ثانیه) است.",
            5.0, 120.0, 20.0,
            c => c.Optimizer.ClimbRelayHoldSeconds, (c, v) => c.Optimizer.ClimbRelayHoldSeconds = v),

        new("optimizer.climbDeliveryRatio", Section(10),
            "حداقلِ تحویل برای اثباتِ پنجره",
            "سهمِ فریم‌هایی که طرف مقابل واقعاً تحویل گرفته تا یک پنجره «تحویل‌دهنده» شمرده شود. ۰.۹ یعنی ۱۰٪ جای خطا دارد؛ ۰.۹۹ یعنی روی لینکِ همراه تقریباً همیشه رد.",
            0.05, 0.99, 0.9,
            c => c.Optimizer.ClimbDeliveryRatio, (c, v) => c.Optimizer.ClimbDeliveryRatio = v),

        new("optimizer.climbLossCeiling", Section(10),
            "حداکثرِ افتِ قابلِ‌قبول برای پله",
            "بالای این افتِ نرم‌شده، هیچ پنجره‌ای اثباتِ چیزی نیست — هرچقدر هم خوب تحویل شده باشد. پایین نگه‌داشتنش یعنی کیفیت فقط روی لینکِ تمیز بالا می‌رود.",
            0.001, 0.9, 0.02,
            c => c.Optimizer.ClimbLossCeiling, (c, v) => c.Optimizer.ClimbLossCeiling = v),

        new("optimizer.congestionMediumLossRate", Section(10),
            "آستانه‌ی افتِ کمِ شلوغی",
            "از این افتِ نرم‌شده به بالا، سقفِ بیت‌ریت به «سقفِ میانه» محدود می‌شود. کوچک‌ترین پله‌ی این نردبان است و دو آستانه‌ی بالاتر هرگز زیر آن نمی‌آیند.",
            0.001, 0.9, 0.02,
            c => c.Optimizer.CongestionMediumLossRate, (c, v) => c.Optimizer.CongestionMediumLossRate = v),

        new("optimizer.congestionHighLossRate", Section(10),
            "آستانه‌ی افتِ زیادِ شلوغی",
            "از این افت به بالا، بیت‌ریت روی «سقفِ سخت‌گیرانه» می‌نشیند. کفِ این اسلایدر آستانه‌ی کم (پیش‌فرض ۲٪) است. این‌ها واکنش‌های اندازه‌گیری‌شده‌اند: خطای حمل‌ونقل هیچ‌وقت اینجا نمی‌آید، چون مسیرِ شکسته پیکسلی برای کم کردن ندارد.",
            0.02, 0.9, 0.05,
            c => c.Optimizer.CongestionHighLossRate, (c, v) => c.Optimizer.CongestionHighLossRate = v),

        new("optimizer.congestionSevereLossRate", Section(10),
            "آستانه‌ی افتِ بحرانی",
            "افتی که بیت‌ریت را تا کفِ شما می‌اندازد و (اگر رزولوشن تطبیقی روشن باشد) تصویر را یک‌باره به سقفِ شلوغی برمی‌گرداند. کفِ این اسلایدر آستانه‌ی زیاد (پیش‌فرض ۵٪) است. پایین آوردنش یعنی واکنشِ زودتر و افتِ بیشترِ کیفیت روی نوسان‌های کوتاه.",
            0.05, 0.9, 0.1,
            c => c.Optimizer.CongestionSevereLossRate, (c, v) => c.Optimizer.CongestionSevereLossRate = v),

        new("optimizer.recoveryStepRatio", Section(10),
            "گامِ بازگشتِ بیت‌ریت پس از افت",
            "افت فوراً اعمال می‌شود، ولی بازگشت پله‌پله است: هر پنجره حداکثر سقفِ قبلی ضرب در همین عدد. یک یعنی بدون پله (رفتار قدیم که هر افت را به یک جهشِ بازگشتی تبدیل می‌کرد) و عدد بزرگ‌تر یعنی بازگشت تندتر و ریسکِ افتِ بعدی.",
            1.0, 4.0, 1.5,
            c => c.Optimizer.RecoveryStepRatio, (c, v) => c.Optimizer.RecoveryStepRatio = v),

        new("optimizer.resolutionCutDeliveryRatio", Section(10),
            "آستانه‌ی تحویل برای افتِ رزولوشن",
            "در افتِ بحرانی، اگر تحویلِ فریمِ طرف مقابل هم از این نسبت پایین‌تر باشد، اندازه‌ی تصویر فوراً به سقفِ شلوغی می‌آید. بالا بردنش یعنی رزولوشن زودتر می‌افتد؛ پایین‌تر از آن یعنی فقط وقتی تقریباً چیزی نمی‌رسد.",
            0.05, 0.95, 0.5,
            c => c.Optimizer.ResolutionCutDeliveryRatio, (c, v) => c.Optimizer.ResolutionCutDeliveryRatio = v),

        new("optimizer.weakLinkFecScale", Section(10),
            "سقف FEC در لینک ضعیف",
            "پروفایلِ ضعیف سقفِ FEC را تا این عدد بالا می‌برد. ۱٫۶ نقطه‌ی اشباعِ ماتریس است: بالاتر از آن هیچ parity اضافه‌ای روی سیم نمی‌رود، پس این صادقانه‌ترین بیشینه است نه یک عدد امیدوارانه. کفِ اسلایدر سقفِ خودِ شماست (پیش‌فرض ۱٫۳) تا پروفایل هرگز FEC را پایین نیاورد.",
            1.0, 2.5, 1.6,
            c => c.Optimizer.WeakLinkFecScale, (c, v) => c.Optimizer.WeakLinkFecScale = v),

        new("optimizer.weakLinkFecHeavyLossRate", Section(10),
            "آستانه‌ی افت برای FEC کامل (لینک ضعیف)",
            "در لینک ضعیف ماتریس از افتِ کمتری تا سقف بالا می‌رود: روی مسیری که قطعه‌ها می‌میرند، صبر کردن تا ۱۰٪ افت یعنی چند فریمِ از دست رفته پیش از واکنش.",
            0.01, 0.9, 0.06,
            c => c.Optimizer.WeakLinkFecHeavyLossRate, (c, v) => c.Optimizer.WeakLinkFecHeavyLossRate = v)
    ];

    /// <summary>Every boolean switch, in display order.</summary>
    public static readonly IReadOnlyList<NetworkBoolParam> Flags =
    [
        new("probe.bidirectionalValidation", Section(1),
            "اعتبارسنجی دوطرفه",
            "مسیر UDP فقط وقتی تأیید می‌شود که ترافیک از هر دو جهت رسیده باشد. خاموش کردنش، همان حفره‌ی یک‌طرفه‌ی اینترنت همراه را باز می‌گذارد.",
            true, c => c.Probe.BidirectionalValidation, (c, v) => c.Probe.BidirectionalValidation = v),

        new("probe.mediaBasedValidation", Section(1),
            "اعتبارسنجی با ترافیک واقعی",
            "به‌جای پینگ خالی، با بسته‌هایی هم‌اندازه‌ی فریم ویدئو مسیر آزموده می‌شود.",
            true, c => c.Probe.MediaBasedValidation, (c, v) => c.Probe.MediaBasedValidation = v),

        new("holePunch.enabled", Section(3),
            "سوراخ‌زدن NAT روی UDP",
            "هر دو طرف هم‌زمان دیتاگرام کوچک به نشانی عمومی یکدیگر می‌فرستند تا سوراخ NAT باز شود و ویدئو مستقیم برود. خاموش کردنش یعنی فقط TURN یا رله‌ی سرور؛ روی لینکی که پانچ آن را می‌شکند، همین کار را می‌کند.",
            true, c => c.HolePunch.Enabled, (c, v) => c.HolePunch.Enabled = v),

        new("holePunch.simultaneousPunch", Section(3),
            "پانچ هم‌زمانِ همه‌ی نشانی‌ها",
            "پیش از هر پاسخ‌شنیدن، به همه‌ی کاندیداهای مستقیم در یک پنجره شلیک می‌شود تا هر دو طرف سوراخشان باز شود. خاموش: یکی‌یکی، که روی NAT تقارنی صبر طرف مقابل را روی کاندیدای اول تمام می‌کند.",
            true, c => c.HolePunch.SimultaneousPunch, (c, v) => c.HolePunch.SimultaneousPunch = v),

        new("fallback.automaticRelayFallback", Section(4),
            "افتادن خودکار به رله",
            "اگر مسیر مستقیم مرد، ترافیک روی رله‌ی سرور ادامه می‌یابد. اتصال رله‌ی پایدار بهتر از اتصال ناپایدار P2P است.",
            true, c => c.Fallback.AutomaticRelayFallback, (c, v) => c.Fallback.AutomaticRelayFallback = v),

        new("recovery.automaticP2PRecovery", Section(5),
            "بازگشت خودکار به P2P",
            "بعد از آرام شدن شبکه، تلاش مجدد برای مسیر مستقیم با فاصله‌های رو به رشد انجام می‌شود.",
            true, c => c.Recovery.AutomaticP2PRecovery, (c, v) => c.Recovery.AutomaticP2PRecovery = v),

        new("video.adaptiveBitrate", Section(6),
            "بیت‌ریت تطبیقی",
            "سقف بیت‌ریت با توجه به اندازه‌گیری‌های لینک خودکار تغییر می‌کند.",
            true, c => c.Video.AdaptiveBitrate, (c, v) => c.Video.AdaptiveBitrate = v),

        new("video.adaptiveResolution", Section(6),
            "رزولوشن تطبیقی",
            "در شلوغی، ابعاد تصویر کم می‌شود تا نرخ فریم زنده بماند.",
            true, c => c.Video.AdaptiveResolution, (c, v) => c.Video.AdaptiveResolution = v),

        new("video.removeBackground", Section(6),
            "حذف پس\u200Cزمینه\u200Cی دسکتاپ",
            "پس\u200Cزمینه و آیکون\u200Cهای دسکتاپ با یک رنگ تخت جایگزین می\u200Cشوند و فقط پنجره\u200Cهای باز استریم می\u200Cشوند. ناحیه\u200Cی تخت تقریباً هیچ بیتی نمی\u200Cگیرد، پس لینک ضعیف بودجه\u200Cاش را خرج پنجره\u200Cها می\u200Cکند نه والپیپر. نشانگر ماوس و نوار وظیفه سر جایشان می\u200Cمانند. روی «دسکتاپ امن» (صفحه\u200Cی UAC) قابل اعمال نیست.",
            false, c => c.Video.RemoveBackground, (c, v) => c.Video.RemoveBackground = v),

        new("video.throttleOnTransportFailure", Section(6),
            "کم کردن کیفیت هنگام خطای مسیر",
            "این گزینه همیشه خاموش می‌ماند: خطای حمل‌ونقل شلوغی نیست و کم کردن بیت‌ریت روی مسیری که فریم نمی‌رساند، فقط تصویر را تارتر می‌کند.",
            false, c => c.Video.ThrottleOnTransportFailure, (c, v) => c.Video.ThrottleOnTransportFailure = v),
    ];

    /// <summary>Every enumerated choice, in display order.</summary>
    public static readonly IReadOnlyList<NetworkEnumParam> Choices =
    [
        new("diagnostics.level", Section(7),
            "سطح ثبت وقایع",
            "چقدر از جزئیات شبکه در فایل لاگ نوشته شود. «تشخیص شبکه» همان چیزی است که برای عیب‌یابی اتصال لازم است و رمزها هرگز نوشته نمی‌شوند.",
            new[] { "ErrorsOnly", "Warnings", "NetworkDiagnostics", "Verbose" },
            c => c.Diagnostics.Level.ToString(), (c, v) => c.Diagnostics.Level =
                Enum.TryParse<DiagnosticLevel>(v, out var level) ? level : DiagnosticLevel.NetworkDiagnostics),
    ];

    /// <summary>Every free-text parameter. Lives on the Network page, not on the in-call panel.</summary>
    public static readonly IReadOnlyList<NetworkTextParam> Texts =
    [
        new("stun.servers", Section(9),
            "سرویس‌های STUN (هر خط یکی)",
            "ترتیب پرسش در کشف نشانی عمومی؛ هر خط یک سرویس به شکل host:port یا stun:host:port (پورت اختیاری، پیش‌فرض ۳۴۷۸). خط نامعتبر، تکراری یا بیشتر از ۸ سرویس ذخیره نمی‌شود و خطا نشان داده می‌شود. لیست خالی یعنی «هیچ نپرس»: کاندیدای عمومی اعلام نمی‌شود و کار به نشانی‌های محلی و رله می‌افتد. سرور شناسایی هم می‌تواند STUN خودش را جلوی همین لیست اضافه کند (فیلد stunUrls در /api/turn-config). تغییر، کشف بعدیِ نشانی در نشست جاری را هدف می‌گیرد.",
            c => string.Join("\n", c.Stun.Servers ?? []),
            (c, v) => c.Stun.Servers = (v ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()),
    ];

    /// <summary>Every URL-shaped parameter (a location, not running behaviour). Lives on the Network page.</summary>
    public static readonly IReadOnlyList<NetworkUrlParam> Urls =
    [
        new("signaling.serverUrl", Section(8),
            "آدرس سرور شناسایی",
            "نشانی WebSocket سروری که دو طرف را به هم معرفی می‌کند (همان مسیر /ws). از فهرست کنار کادر یکی را انتخاب کنید یا هر نشانی تازه‌ای را دستی بنویسید؛ فهرست فقط میان‌بُر است و سروری که در آن نیست هم پذیرفته می‌شود. خالی گذاشتنش یعنی «همان چیزی که متغیر محیطی Priretec.RD_SERVER یا appsettings.json می‌گوید»؛ هر مقداری که اینجا ذخیره شود بر آن دو مقدم است و همه‌ی مصرف‌کننده‌ها (اتصال، TURN، اعتبارنامه‌ی اتصال دوباره، سشن بعد از ری‌استارت) همان را می‌خوانند. آدرسی که با http:// یا https:// نوشته شود به ws:// و wss:// تبدیل می‌شود و اگر مسیر نداشته باشد /ws اضافه می‌گردد. سوکتِ باز فعلی را نمی‌شکند: تغییر از اتصال بعدی (یا اجرای بعدی برنامه) اعمال می‌شود.",
            c => c.Signaling.ServerUrl ?? "",
            (c, v) => c.Signaling.ServerUrl = v),
    ];

    /// <summary>Section titles, in display order.</summary>
    public static IReadOnlyList<string> Sections => SectionOrder;

    /// <summary>
    /// The highest value a parameter may actually take: the keep-alive response floor can never be offered
    /// above the current response ceiling.
    /// </summary>
    public static long EffectiveMax(NetworkParam p, NetworkConfiguration config) =>
        p.Key == MinResponseTimeoutKey
            ? Math.Min(p.Max, Math.Max((long)config.KeepAlive.ResponseTimeoutMs, p.Min))
            : p.Max;

    /// <summary>Numeric parameters of one section, in display order.</summary>
    public static IReadOnlyList<NetworkParam> ForSection(string section) =>
        Numeric.Where(p => p.Section == section).ToList();

    /// <summary>Boolean switches of one section, in display order.</summary>
    public static IReadOnlyList<NetworkBoolParam> FlagsForSection(string section) =>
        Flags.Where(p => p.Section == section).ToList();

    /// <summary>Free-text parameters of one section.</summary>
    public static IReadOnlyList<NetworkTextParam> TextsForSection(string section) =>
        Texts.Where(p => p.Section == section).ToList();

    /// <summary>URL parameters of one section.</summary>
    public static IReadOnlyList<NetworkUrlParam> UrlsForSection(string section) =>
        Urls.Where(p => p.Section == section).ToList();

    /// <summary>The numeric parameter with the given key, or null.</summary>
    public static NetworkParam? Find(string key) =>
        Numeric.FirstOrDefault(p => p.Key == key);

    /// <summary>
    /// Checks the register against its own contract: every default must be what a fresh
    /// <see cref="NetworkConfiguration"/> holds, and applying the minimum or the maximum and then
    /// normalizing must not move the value. Returns the problems found, so a broken register shows up in a
    /// test or a log instead of as mysteriously changing settings.
    /// </summary>
    public static IReadOnlyList<string> Validate()
    {
        // Problems are collected rather than thrown, so one run reports every broken entry at once
        // instead of stopping at the first. Every check below builds its own configuration from
        // NetworkConfiguration.CreateDefault, so a value written for one check can never leak into
        // another check or into a later entry.
        var problems = new List<string>();
        // Each numeric entry goes through three checks: its declared default, its minimum and its
        // effective maximum. Only the entry under test is changed in each copy, and every other
        // field keeps its default. A bound tied to another parameter is therefore only proven
        // against that parameter's default. For example, optimizer.rttMidMs offers 250 as its top,
        // which equals the default of optimizer.rttHighMs. Likewise, optimizer.intervalMidRttMs
        // offers 2,000 as its floor, which equals the default of optimizer.intervalBaseRttMs.
        foreach (var param in Numeric)
        {
            // Reads the field through the entry's own getter from an untouched default
            // configuration and compares it with the default the entry declares. A default tuned
            // in NetworkConfiguration but not here, or the reverse, is reported. No Normalize runs
            // in this check, so it compares against exactly what CreateDefault produces. A getter
            // wired to the wrong field also surfaces here whenever the two fields hold different
            // defaults.
            if (param.Get(NetworkConfiguration.CreateDefault()) != param.Default)
                problems.Add($"{param.Key}: the UI claims default {param.Default} but a fresh configuration holds another value.");

            // A fresh copy for the lower bound, kept apart from the copy used for the upper bound.
            // Whatever Normalize changes while handling one bound therefore cannot affect the
            // other check.
            var low = NetworkConfiguration.CreateDefault();
            // Writes the offered minimum through the entry's own setter, so the same conversion
            // the real write path uses is part of what is tested. Most entries cast to int here.
            // The bitrate entries and udp.reassemblyMaxBufferedBytes store the value without a
            // cast.
            param.Set(low, param.Min);
            // Normalize runs after the write because it is the step that may adjust the stored
            // value. The offered minimum only counts as usable if it comes through this call
            // unchanged.
            low.Normalize();
            // The comparison is exact. If Normalize moves the minimum by any amount, the lower end
            // of the offered range is a value that normalization replaces. The message records
            // both the offered number and the one left after Normalize, read through the same
            // getter.
            if (param.Get(low) != param.Min)
                problems.Add($"{param.Key}: {param.Min} is offered as the minimum but normalization moves it to {param.Get(low)}.");

            // A separate default copy for the upper bound. It is built before EffectiveMax is
            // called, so the dependent ceiling is worked out from default values and not from
            // anything the lower-bound check wrote.
            var high = NetworkConfiguration.CreateDefault();
            // For every key except the keep-alive response floor, this is simply the entry's Max.
            // For the floor it is Max capped by the current response ceiling, but never below the
            // floor's own Min. With the response timeout at the 8,000 the catalog declares as its
            // default, Math.Max(8000, 200) gives 8,000 and Math.Min(60000, 8000) gives 8,000. So
            // 8,000 is what gets tested, not 60,000. If the ceiling were below 200, Math.Max would
            // lift the offered top back to 200.
            var ceiling = EffectiveMax(param, high);
            // Writes that ceiling through the entry's setter, the same path a value picked at the
            // top of the range takes. For the floor entry this is the narrowed value, not the raw
            // 60,000.
            param.Set(high, ceiling);
            // Normalize again has the final word. If the raw 60,000 were written for the floor,
            // this check could only pass if Normalize let the floor sit above the ceiling. The
            // separate check further down treats that outcome as a problem, which is why the
            // narrowed ceiling is passed in.
            high.Normalize();
            // The comparison is exact again. A mismatch means the top of the offered range is a
            // value that normalization replaces, and the message reports both the offered ceiling
            // and the number actually kept.
            if (param.Get(high) != ceiling)
                problems.Add($"{param.Key}: {ceiling} is offered as the maximum but normalization moves it to {param.Get(high)}.");
        }

        // The floor is applied to the BUDGET, so it must be refused at the configuration boundary: a value
        // above the ceiling is dead setting.
        var floor = NetworkConfiguration.CreateDefault();
        // Writes the keep-alive floor directly, one millisecond above the ceiling, bypassing the
        // catalog setter and EffectiveMax, which would never offer such a value. With the defaults
        // that is 8,001 against 8,000. This exercises Normalize itself rather than the catalog's
        // narrowed range.
        floor.KeepAlive.MinResponseTimeoutMs = floor.KeepAlive.ResponseTimeoutMs + 1;
        // Normalize is the only step between the out-of-range write and the comparison, so any
        // guard that keeps the floor at or under the ceiling has to be inside it.
        floor.Normalize();
        // Both values are read after Normalize, and the check only asks that floor ≤ ceiling
        // afterwards. It does not care which side moved: lowering the floor to 8,000 and raising
        // the ceiling to 8,001 both pass. The message prints the normalized pair, not the 8,001
        // that was written.
        if (floor.KeepAlive.MinResponseTimeoutMs > floor.KeepAlive.ResponseTimeoutMs)
            problems.Add($"{MinResponseTimeoutKey}: the floor can be stored above its ceiling "
                         + $"({floor.KeepAlive.MinResponseTimeoutMs} > {floor.KeepAlive.ResponseTimeoutMs}); the live budget "
                         + $"is clamped to [floor, ceiling], so that value could never be used.");

        // Fractional entries get only the two bound checks. Their declared defaults are not
        // compared with CreateDefault, and there is no counterpart of EffectiveMax, so every
        // fractional Max is tested as written. Dependent bounds are again proven only against the
        // other setting's default. Two examples: optimizer.lossMidRate tops out at 0.08, the
        // default of optimizer.lossHighRate, and optimizer.congestionHighLossRate starts at 0.02,
        // the default of optimizer.congestionMediumLossRate.
        foreach (var param in Fractional)
        {
            // A fresh default copy per bound, as in the numeric loop, so the minimum and maximum
            // checks stay independent of each other and of earlier entries.
            var low = NetworkConfiguration.CreateDefault();
            // Every setter in this list stores the double as given, with no cast. Normalize
            // therefore sees exactly the offered minimum, for example 0.0 for udp.fecScaleFactor
            // or 5.0 for optimizer.climbRelayHoldSeconds.
            param.Set(low, param.Min);
            // Normalize decides whether the offered minimum survives; the check below reads
            // whatever it left behind.
            low.Normalize();
            // Doubles are compared with an absolute tolerance of 0.001 rather than exactly.
            // Because the tolerance is absolute, it is as wide as the smallest bounds themselves.
            // With a minimum of 0.001, any normalized result from 0.0 to 0.002 passes. With a
            // minimum of 1.0, only 0.999 to 1.001 passes.
            if (Math.Abs(param.Get(low) - param.Min) > 0.001)
                problems.Add($"{param.Key}: {param.Min} is offered as the minimum but normalization moves it to {param.Get(low)}.");

            // The upper bound uses the entry's Max as declared, since fractional entries have no
            // dependent ceiling computed at run time.
            var high = NetworkConfiguration.CreateDefault();
            // Writes the declared Max, for example 2.5 for udp.fecScaleFactor or 120.0 for both
            // climb hold durations.
            param.Set(high, param.Max);
            // Normalize again. If it pulls the fraction below the offered Max, the top of that
            // range is a value the configuration does not keep.
            high.Normalize();
            // Same tolerance as the minimum check. With a Max of 2.5, a normalized 2.4995 still
            // passes, while 2.498 is reported.
            if (Math.Abs(param.Get(high) - param.Max) > 0.001)
                problems.Add($"{param.Key}: {param.Max} is offered as the maximum but normalization moves it to {param.Get(high)}.");
        }

        // Hands back the list built above as a read-only view; an empty result means every check
        // passed. The switch, choice, text and URL entries are not covered by any of these checks.
        return problems;
    }
}
