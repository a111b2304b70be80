/*
 * Maps machine-readable transport, relay, decode, host and session-state codes to fixed Persian
 * messages for display. It also exposes three fixed messages for P2P retry outcomes that have no
 * code of their own. The static class holds no state. Describe is a pure lookup whose result
 * depends only on its argument, and callers read the three constants directly, so there is no call
 * order and nothing to initialise. Any code it does not list, including null, the empty string and
 * different letter case, yields the same catch-all sentence instead of an exception or the raw
 * code.
 */
namespace Priretec.RD.App.Services;

/// <summary>
/// Translates canonical transport reason and transition codes into the
/// Persian sentence the user sees. Display-only: unknown codes fall back to a
/// general sentence, so raw codes never reach the UI.
/// </summary>
public static class TransportReasonText
{
    /// <summary>
    /// These three constants stand apart from Describe: no switch arm refers to them, so a caller
    /// must reference them by name to show them. Because they are const, C# copies their values
    /// into every assembly that uses them at compile time, and an edit to the text here reaches
    /// another assembly only after that assembly is rebuilt. Turning them into static readonly
    /// fields would remove that coupling, but it would also stop callers from using them in
    /// constant contexts.
    /// </summary>
    public const string P2PRestored = "اتصال مستقیم P2P دوباره برقرار شد — تصویر از مسیر مستقیم و با سرعت بهتر ارسال می‌شود";
    /// <summary>
    /// Like its neighbours, this is a finished sentence with no format placeholders. Callers show
    /// it as it is and cannot insert details such as a reason code or a peer name; that would need
    /// a new member that builds the string.
    /// </summary>
    public const string P2PRetryFailed = "مسیر مستقیم P2P در دسترس نیست — تصویر از مسیر رله‌ی سرور ادامه پیدا می‌کند";
    /// <summary>
    /// Ends with a single ellipsis character instead of a dash clause. This matches the in-progress
    /// arms of Describe, such as DIRECT_NEGOTIATION_STARTED, so pending states read the same
    /// wherever they come from.
    /// </summary>
    public const string P2PRetryInProgress = "در حال تلاش برای بازگشت به مسیر مستقیم P2P…";

    /// <summary>
    /// Matching is exact and ordinal: the switch compares the argument with each string constant by
    /// value, so case, spaces and prefixes must all match. For example,
    /// Describe("TURN_AUTH_FAILED") returns its own arm, while "turn_auth_failed",
    /// "TURN_AUTH_FAILED " with a trailing space, "" or null match no constant and drop to the
    /// final discard arm. The compiler rejects a repeated constant pattern, so each code has
    /// exactly one sentence, and neither the order of arms nor the grouping comments change any
    /// result. To support a new code, add an arm above the discard. A code left out still displays,
    /// but only as the general fallback sentence, which may not fit what actually happened.
    /// </summary>
    public static string Describe(string code) => code switch
    {
        // UDP facet.
        "PATH_UDP_ONE_WAY" => "اتصال برقرار است، اما شبکه‌ی شما جریان تصویر روی UDP را عبور نمی‌دهد — تصویر از مسیر رله‌ی سرور ادامه پیدا کرد",
        "PATH_UDP_BLACKHOLE" => "مسیر مستقیم قطع شد — تصویر از مسیر رله‌ی سرور ادامه پیدا کرد",
        "PROBE_FALSE_POSITIVE" => "شبکه‌ی شما اتصال آزمایشی را می‌پذیرد ولی داده‌ی تصویر را عبور نمی‌دهد — برای پایداری، مسیر رله انتخاب شد",
        "PEER_REQUESTED" => "طرف مقابل به مسیر رله برگشت — تصویر از طریق رله‌ی سرور ادامه پیدا می‌کند",
        "PATH_UDP_SWITCH_MISMATCH" => "دو طرف روی مسیرهای متفاوت بودند (یکی مستقیم و یکی رله) — تصویر از مسیر رله‌ی سرور یکسان‌سازی شد",
        "PATH_RELAY_STALL" => "ارتباط برقرار است، اما تصویر از رله‌ی سرور نمی‌رسد — در حال تلاش برای بازیابی جریان تصویر",
        "PATH_LOCAL_SEND_FAILURE" => "ارسال از سمت این سیستم روی سوکت UDP ممکن نشد (مشکل محلی، نه قطع شدن طرف مقابل) — تصویر از مسیر رله‌ی سرور ادامه پیدا کرد",
        "TURN_RELAY_FALLBACK" => "مسیر مستقیم UDP ناپایدار شد — تصویر از رله‌ی TURN عبور می‌کند و اتصال همچنان UDP است",
        // TURN relay facet.
        "TURN_DISABLED" => "TURN در تنظیمات خاموش است (یا حساب هیچ سروری نفرستاده) — رلهٔ TURN شماره‌گیری نشد",
        "TURN_URI_INVALID" => "نشانی TURN در تنظیمات معتبر نیست — مقدارش را در تنظیمات شبکه اصلاح کنید",
        "TURN_CREDENTIAL_MISSING" => "برای سرور TURN نام کاربری ثبت شده ولی رمز آن ذخیره نشده است — رمز را دوباره وارد کنید",
        "TURN_DNS_FAILED" => "نام سرور TURN resolve نشد — DNS یا دسترسی به اینترنت را بررسی کنید؛ مسیر مستقیم دست نخورده است",
        "TURN_AUTH_FAILED" => "سرور TURN نام کاربری/رمز را رد کرد — اعتبارنامه در تنظیمات شبکه باید اصلاح شود",
        "TURN_ALLOCATION_FAILED" => "سرور TURN اجارهٔ رله نداد (کد ۴xx/۵xx یا پورت آزاد نداشت) — مسیر رلهٔ سرور جایگزین شد",
        "TURN_PERMISSION_FAILED" => "سرور TURN اجازهٔ ارسال به طرف مقابل را نداد — پیکربندی رله یا آدرس طرف مقابل را بررسی کنید",
        "TURN_CHANNEL_BIND_FAILED" => "کانال TURN بسته نشد؛ رسانه از Send Indication ادامه می‌یابد (سرعت کمتر، مسیر همان رله)",
        "TURN_DATA_FAILED" => "داده از رلهٔ TURN عبور نکرد — مسیر جایگزین انتخاب می‌شود",
        "TURN_TRANSPORT_UNSUPPORTED" => "این نسخه فقط TURN روی UDP را برای رسانه استفاده می‌کند؛ ورودی tcp/tls نادیده گرفته می‌شود — برای این شبکه TURN روی UDP یا رلهٔ سرور را امتحان کنید",
        // Signaling/media wall-clock correlation.
        "SIGNALING_MEDIA_GRACE" => "تصویر روی همان سوکتی ارسال می‌شود که هماهنگی اتصال را هم حمل می‌کند و این سوکت لحظه‌ای قطع شد — اتصال بسته نشده و تا بازگشتِ سوکت صبر می‌کنیم؛ تصویر به‌محض رسیدن دوباره جریان پیدا می‌کند",
        "SIGNALING_MEDIA_GRACE_EXPIRED" => "سوکتی که تصویر را حمل می‌کرد تا پایان مهلت برنگشت — اتصال با دلیل بسته شد تا تصویر بی‌صدا معلق نماند",
        // Path / transport instability.
        "UDP_ONE_WAY_HOST_TO_VIEWER" => "نیمه‌ی رفت و برگشت مسیر UDP یک‌طرفه شد: تصویر از میزبان به بیننده نمی‌رسد در حالی که مسیر برگشت پاسخ می‌دهد — تصویر از مسیر بعدی بازیابی شد",
        "UDP_ONE_WAY_VIEWER_TO_HOST" => "نیمه‌ی برگشتی مسیر UDP قطع است: بیننده پاسخ نمی‌فرستد در حالی که تصویر از میزبان می‌رسد — اتصال روی مسیر بعدی ادامه پیدا کرد",
        "UDP_MEDIA_STALLED" => "جریان تصویر متوقف شده ولی مسیر کنترل هنوز پاسخ می‌دهد — توقف رسانه، نه قطعی اتصال",
        "PATH_UNSTABLE_RTT" => "زمان رفت‌وبرگشت مسیر مستقیم از آستانه‌ی پایداری گذشته است — تصویر با تأخیر محسوس ارسال می‌شود",
        "PATH_UNSTABLE_JITTER" => "نوسان زمان رسیدن بسته‌ها روی مسیر مستقیم از آستانه‌ی پایداری گذشته است — تصویر گسسته به نظر می‌رسد",
        "PATH_UNSTABLE_LOSS" => "سقوط بسته‌ها روی مسیر مستقیم از آستانه‌ی پایداری گذشته است — بخشی از تصویر دوباره ساخته می‌شود",
        "PATH_UNSTABLE_DELIVERY" => "نسبت تحویل فریم‌ها آن‌طور که طرف مقابل گزارش می‌کند از آستانه‌ی پایداری پایین‌تر است — تصویر می‌رسد ولی نه کامل",
        // Decode / frame reassembly / host.
        "DECODE_STALLED" => "فریم‌ها می‌رسند ولی روی این دستگاه رمزگشایی نمی‌شوند — رمزگشای تصویر گیر کرده است؛ مسیر شبکه سالم است و تغییر داده نمی‌شود",
        "FRAME_REASSEMBLY_FAILED" => "بسته‌ها می‌رسند ولی هیچ فریمی کامل ساخته نمی‌شود — بخشی از قطعات هر تصویر در مسیر گم می‌شود",
        "FRAME_DECODE_FAILED" => "یک فریم تصویر رمزگشایی نشد — با فریم کلیدی جدید بازسازی می‌شود",
        "RENDER_BACKPRESSURE" => "تصویر رمزگشایی می‌شود ولی صفحه به‌روز نمی‌شود — نمایشگر این دستگاه از نرخ فریم بازنمی‌ماند",
        "RENDERER_UNAVAILABLE" => "این دستگاه بستر نمایش تصویر را ندارد (WebView یا حافظه‌ی مشترک در دسترس نیست) — ارتباط سالم است",
        "HOST_CAPTURE_STALLED" => "میزبان دیگر فریم جدیدی از صفحه نمی‌گیرد — تصویر می‌ایستد بدون آنکه شبکه قطع شده باشد",
        "HOST_ENCODER_STALLED" => "رمزگردان میزبان در پردازش یک فریم گیر کرده است — تصویر می‌ایستد بدون آنکه شبکه قطع شده باشد",
        "HOST_ENCODER_FAILED" => "رمزگردان میزبان خطا می‌دهد و فریمی تحویل نمی‌دهد — سمت میزبان باید بررسی شود",
        // Establishment / path-switch / teardown.
        "SIGNALING_CONNECTED" => "هماهنگی برقرار است، ولی هنوز هیچ فریمی تایید نشده است",
        "DIRECT_NEGOTIATION_STARTED" => "در حال تلاش برای پیدا کردن مسیر مستقیم…",
        "DIRECT_PROBE_CONFIRMED" => "آزمایش مسیر مستقیم موفق شد؛ منتظر تایید اولین فریم واقعی هستیم (پروب بهتنهایی کافی نیست)",
        "TURN_PROBE_CONFIRMED" => "رله TURN آزمایش مسیر را پس داد؛ منتظر تایید اولین فریم واقعی هستیم (تخصیص TURN بهتنهایی کافی نیست)",
        "WEBSOCKET_RELAY_ACTIVATED" => "رله سرور برای رسانه انتخاب شد؛ منتظر تایید اولین فریم واقعی هستیم",
        "MEDIA_STARTUP_CONCURRENT" => "تصویر از همین ابتدا روی رله‌ی سرور شروع شد تا انتظار برای مسیر مستقیم نداشته باشید؛ جست‌وجوی مسیر مستقیم هم‌زمان ادامه دارد و اگر پیدا شود تصویر به آن منتقل می‌شود",
        "CONCURRENT_STARTUP_UNPROVEN" => "مسیر مستقیم P2P در زمان شروع پیدا نشد — تصویر از رله‌ی سرور ادامه پیدا می‌کند و تلاش برای مسیر مستقیم ادامه دارد",
        "WEBSOCKET_MEDIA_HELD_UNTIL_DIRECT_FAILURE" => "رله سرور فعلاً فقط هماهنگی را حمل میکند؛ تصویر تا شکست مسیر مستقیم و TURN روی آن فرستاده نمیشود",
        "FIRST_FRAME_ACK" => "اولین فریم واقعی توسط طرف مقابل کامل دریافت و تایید شد",
        "INVALID_FRAME_ACK" => "تایید فریم خارج از وضعیت مجاز رد شد — مسیر تاییدشده باقی ماند",
        "FRAME_ACK_PATH_MISMATCH" => "تایید فریم از مسیر دیگری آمد — مسیر فعلی تایید نشد",
        "FRAME_ACK_OUT_OF_RANGE" => "تایید فریم به فریمی اشاره میکند که ارسال نشده یا شمارش تحویل معتبری همراه ندارد",
        "DIRECT_FRAME_ACK_TIMEOUT" => "مسیر مستقیم پروب را پس داد ولی هیچ فریم واقعی تایید نشد — مسیر بعدی امتحان میشود",
        "TURN_FRAME_ACK_TIMEOUT" => "رله TURN پروب را پس داد ولی هیچ فریم واقعی تایید نشد — مسیر رله سرور امتحان میشود",
        "TURN_UNAVAILABLE" => "رله TURN در دسترس نبود؛ مسیر رله سرور امتحان میشود",
        "WEBSOCKET_RELAY_UNAVAILABLE" => "رله سرور در دسترس نیست و هیچ مسیر رسانهای باقی نمانده است",
        "RELAY_FALLBACK_DISABLED" => "افتادن خودکار به رله خاموش است و هیچ مسیر دیگری تایید نشد — اتصال رسانه متوقف شد",
        "RELAY_FRAME_ACK_TIMEOUT" => "رله سرور هیچ فریم واقعی تحویل نداد — اتصال با دلیل بسته شد",
        "NO_MEDIA_PATH" => "هیچ مسیر رسانهای نتوانست تصویر را تحویل دهد",
        "SIGNALING_LOST" => "هماهنگی قطع شد؛ وضعیت رسانه نمیتواند تاییدشده بماند",
        "SIGNALING_RECONNECTED" => "هماهنگی برگشت؛ قبل از نمایش «متصل» باید یک فریم واقعی تایید شود",
        "SESSION_ENDED" => "نشست پایان یافت",
        "TRANSITION_REJECTED" => "یک تغییر وضعیت رسانه نامعتبر رد شد (احتمالاً رویداد قدیمی) — وضعیت تاییدشده محفوظ ماند",
        _ => "مسیر مستقیم UDP پایدار نبود (رایج روی اینترنت همراه) — تصویر از طریق رله‌ی سرور بازیابی شد",
    };
}
