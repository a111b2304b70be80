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

/// <summary>One library the probe looked at; Error holds its failure code when it did not load.</summary>
public sealed record FFmpegLibraryInfo(string Name, bool Ok, long SizeBytes, string? Error);

/// <summary>
/// The setup steps in the order they run: the service compares them with &lt; and the installer
/// loops from Prerequisite to LoadTest. The service's names for the same steps are aliases.
/// </summary>
public enum FFmpegSetupStep
{
    Check,
    Prerequisite,
    Download,
    Verify,
    Install,
    LoadTest,
    Detect = Check,
    VCRedist = Prerequisite,
    Verify2 = LoadTest
}

/// <summary>Pending is the default; the service says Running where the installer says Active.</summary>
public enum FFmpegSetupState
{
    Pending,
    Active,
    Done,
    Skipped,
    Failed,
    Warning,
    Running = Active
}

public sealed record FFmpegSetupProgress(
    FFmpegSetupStep Step,
    FFmpegSetupState State,
    double Fraction,
    string Message,
    long BytesDone,
    long BytesTotal,
    string? Detail);

/// <summary>One row of the setup panel; the service updates it as progress arrives.</summary>
public sealed class FFmpegSetupStepView
{
    public FFmpegSetupStepView(FFmpegSetupStep step, string title)
    {
        Step = step;
        Title = title;
    }

    public FFmpegSetupStep Step { get; }
    public string Title { get; }
    public FFmpegSetupState State { get; set; }
    public string? Detail { get; set; }
    public bool Reported { get; set; }
}

/// <summary>
/// Repair of the Windows C runtime the libraries import. The installer reaches it only on
/// Windows; this build has no Visual C++ redistributable to run, so it reports that and hands
/// back the probe unchanged.
/// </summary>
public static class NativeDependencyRepair
{
    public static bool IsCrtModule(string moduleName)
    {
        var name = moduleName.ToLowerInvariant();
        return name.StartsWith("vcruntime") || name.StartsWith("msvcp")
            || name.StartsWith("api-ms-win-crt-") || name == "ucrtbase.dll";
    }

    public static Task<DependencyRepairResult> EnsureAsync(FFmpegProbe current, HttpClient http, string? vcRedistUrl,
        IProgress<FFmpegSetupProgress>? progress, ILogger? logger, CancellationToken ct)
    {
        logger?.LogWarning("VCREDIST_REPAIR_UNSUPPORTED url={Url}", vcRedistUrl);
        return Task.FromResult(new DependencyRepairResult(false, false, "not supported", current.Hint, current));
    }
}
