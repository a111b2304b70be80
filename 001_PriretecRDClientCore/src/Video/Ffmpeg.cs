using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Video;
/// <summary>
/// LibrariesPresent only checks that Missing is empty, so it can be true while Ok is false (e.g.
/// BAD_IMAGE or TIMEOUT). MissingImports defaults to null rather than an empty list.
/// </summary>
public sealed record FFmpegProbe(
    bool Ok,
    string Directory,
    IReadOnlyList<string> Missing,
    string FailureCode,
    string Failure,
    string Hint,
    IReadOnlyList<FFmpegLibraryInfo> Libraries,
    IReadOnlyList<string> MissingImports = null)
{
    /// <summary>
    /// همهٔ فایل‌های لازم برای دستگاه‌گیری وجود دارند یا نه.
    /// </summary>
    public bool LibrariesPresent => Missing.Count == 0;

    /// <summary>
    /// FailureCode is matched exactly and case-sensitively, so any other spelling, an empty code or
    /// null gets the generic failure message.
    /// </summary>
    public string PersianSummary => FailureCode switch
    {
        "MISSING" => "فایل‌های کتابخانهٔ ویدیو در پوشهٔ برنامه پیدا نشد.",
        "BAD_IMAGE" => "فایل کتابخانه آسیب دیده یا با معماری این سیستم سازگار نیست.",
        "VCRUNTIME" => "پیش‌نیاز ویندوز (Visual C++ Runtime) روی این سیستم کامل نیست.",
        "MISSING_DEPENDENCY" => "کتابخانهٔ وابستهٔ ویندوز روی این سیستم پیدا نشد.",
        "ACCESS" => "دسترسی به فایل کتابخانه ممکن نیست؛ احتمالاً آنتی‌ویروس یا مجوز فایل مانع است.",
        "TIMEOUT" => "بارگذاری کتابخانه بیش از حد طول کشید.",
        "DOWNLOAD" => "دریافت بستهٔ کتابخانه‌ها ناموفق بود.",
        "EXTRACT" => "بستهٔ دریافتی معتبر نبود یا فایل‌های لازم را نداشت.",
        _ => "راه‌اندازی کتابخانهٔ ویدیو ناموفق بود."
    };
}

/// <summary>
/// منبع دانلود و راه‌اندازی بستهٔ FFmpeg. URL و هش از پیکربندی می‌آیند تا لزوماً یک
/// میرور خاص سخت‌کد نشده باشد.
/// </summary>
public sealed record FFmpegPackageSource(
    string Url,
    string Sha256,
    string FallbackUrl,
    string VCRedistUrl = null)
{
    /// <summary>
    /// Values pass through unchanged; nothing here validates the URLs or the hash.
    /// </summary>
    public static FFmpegPackageSource FromConfig(string url, string sha256, string fallback, string vcRedistUrl = null)
        => new(url, sha256, fallback, vcRedistUrl);
}
