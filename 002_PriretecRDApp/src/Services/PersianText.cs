/*
 * Turns English error and status messages into Persian text for display. Empty input yields an
 * empty string, text that already has Persian letters is returned untouched, two regex patterns
 * handle timeout and connect-failure messages, and otherwise the first substring rule that matches
 * the lowercased message wins. Unmatched messages are returned trimmed but otherwise unchanged.
 */
using System.Text.RegularExpressions;

namespace Priretec.RD.App.Services;

public static class PersianText
{
    /// <summary>
    /// Order matters because the first key found wins; for example "signaling server not connected"
    /// matches "not connected" before "signaling server". All keys are lowercase to match the
    /// lowercased message.
    /// </summary>
    private static readonly (string Key, string Fa)[] Rules =
    {
        ("invalid password", "رمز عبور اشتباه است. رمز نمایش‌داده‌شده روی صفحه‌ی میزبان را بررسی کنید."),
        ("not online", "این شناسه آنلاین نیست. مطمئن شوید برنامه‌ی میزبان اجرا و به سرور متصل است."),
        ("failed to contact target", "سرور به میزبان رسید اما پاسخی نگرفت. ممکن است میزبان مشغول، خواب یا پشت فایروال باشد."),
        ("host declined", "میزبان این درخواست اتصال را رد کرد."),
        ("rejected", "میزبان این درخواست اتصال را رد کرد."),
        ("client id already registered", "ثبت شناسه رد شد. رمز عبور را بررسی کنید یا با پشتیبان تماس بگیرید."),
        ("active session", "این شناسه هم‌اکنون یک نشست فعال دارد. کمی صبر کنید یا نسخه‌ی دیگر برنامه را ببندید."),
        ("not registered", "هنوز روی سرور سیگنالینگ ثبت نشده‌اید. کمی صبر کنید و دوباره تلاش کنید."),
        ("not connected", "ارتباط با سرور سیگنالینگ قطع است. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید."),
        ("signaling server", "ارتباط با سرور سیگنالینگ برقرار نشد. اتصال اینترنت را بررسی کنید."),
        ("websocket", "ارتباط با سرور سیگنالینگ برقرار نشد (خطای WebSocket). اتصال اینترنت را بررسی کنید."),
        ("timed out", "زمان انتظار به پایان رسید. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید."),
        ("timeout", "زمان انتظار به پایان رسید. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید."),
        ("maximum", "بیشترین تعداد نشست‌های مجاز باز است. یکی از تب‌ها را ببندید."),
        ("session code not found", "نشستی با این کد پیدا نشد. کد نشست را بررسی کنید."),
        ("failed to create session", "ایجاد نشست ناموفق بود. دوباره تلاش کنید."),
        ("unhandled error", "خطای پیش‌بینی‌نشده‌ای رخ داد."),
        ("unknown error", "خطای نامشخصی رخ داد."),
        ("connection failed", "اتصال ناموفق بود."),
        ("viewer_closed", "مهمان اتصال را بست — ارسال تصویر متوقف شد."),
        ("host_closed", "میزبان اتصال را قطع کرد — تلاش دوباره تا زمانی که میزبان وارد نشده بی‌فایده است."),
        ("peer disconnected", "طرف مقابل اتصال را بست."),
        ("transport disconnected", "ارتباط با طرف مقابل قطع شد — در انتظار بازگشت مسیر."),
        ("signaling disconnected", "ارتباط با سرور سیگنالینگ قطع شد — تصویر ممکن است برای لحظاتی ادامه یابد."),
    };

    public static string T(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        var m = message.Trim();
        if (ContainsPersian(m)) return m;

        // Any message containing "no response from" gets the offline text, whatever follows.
        var offline = Regex.Match(m, @"no response from .*", RegexOptions.IgnoreCase);
        if (offline.Success)
            return "میزبان در زمان مقرر پاسخ نداد. ممکن است آفلاین باشد، درخواست را نپذیرفته باشد یا فایروال مانع شده باشد.";

        // Captures the target id up to a quote or colon and the remainder; for 'could not connect
        // to "123456": timed out' the id is 123456 and the rest is "timed out".
        var couldNotConnect = Regex.Match(m, "could not connect to \"?([^\":]+)\"?\\s*:?\\s*(.*)", RegexOptions.IgnoreCase);
        if (couldNotConnect.Success)
        {
            var id = couldNotConnect.Groups[1].Value.Trim();
            // The remainder is translated recursively, so "timed out" becomes the timeout text; an
            // empty remainder gives "" and the short form below.
            var rest = T(couldNotConnect.Groups[2].Value);
            return string.IsNullOrEmpty(rest) ? $"اتصال به «{id}» برقرار نشد." : $"اتصال به «{id}» برقرار نشد: {rest}";
        }

        var low = m.ToLowerInvariant();
        foreach (var (key, fa) in Rules)
        {
            if (low.Contains(key)) return fa;
        }
        return m;
    }

    /// <summary>
    /// Checks for any character in U+0600 to U+06FF, the Arabic script block that Persian letters
    /// use.
    /// </summary>
    private static bool ContainsPersian(string text)
    {
        foreach (var c in text)
            if (c >= '؀' && c <= 'ۿ') return true;
        return false;
    }
}
