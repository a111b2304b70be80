/*
 * Makes sure the four linked FFmpeg DLLs are present, loadable and built for this process, and
 * installs a replacement package when they are not. EnsureAsync drives the flow: it first applies
 * any staged .new copies, then calls Probe, which checks file sizes, loads each DLL, reads one
 * avcodec export and classifies any failure with a code. Dependency failures go to
 * NativeDependencyRepair and access failures stop at once. Every other failure tries each
 * candidate URL in turn through DownloadAsync, VerifySha256 and InstallFromPackage, then probes
 * again. Files locked during install are left as .new copies for ApplyPendingReplacements to apply
 * on a later call, so the caller is told a restart is needed.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Installs and repairs the FFmpeg shared libraries the client decodes remote video with.
///
/// Sources (in order): primary package URL, secondary fallback URL, then <see cref="DefaultFallbackPackageUrl"/>.
/// Every download is verified against <see cref="FFmpegPackageSource.Sha256"/> when the source supplies it.
/// Do not mix mismatched avcodec/avutil/swscale/swresample.
/// </summary>
public sealed class FFmpegNativeInstaller
{
    /// <summary>Last-resort package used when the source gives no usable URL.</summary>
    public const string DefaultFallbackPackageUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl-shared.zip";

    /// <summary>A complete avcodec on Windows x64 is several MB; anything smaller is a stub or truncated copy.</summary>
    private const long MinimumLibraryBytes = 64 * 1024;

    private const string PendingListFileName = ".pending-install";

    /// <summary>
    /// Used as the name of a staging subdirectory inside the target directory, which keeps
    /// extracted files on the same volume as the live ones until File.Move puts them in place.
    /// </summary>
    private const string StagingSuffix = ".incoming";

    /// <summary>
    /// Shared client; DownloadAsync uses it for packages, and EnsureAsync passes it to
    /// NativeDependencyRepair for the runtime download.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger? _logger;

    public FFmpegNativeInstaller(HttpClient http, ILogger? logger = null)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// FFmpeg-family DLLs the client decodes remote video with. They are linked to each other,
    /// so they must come from the same build.
    /// </summary>
    public static readonly string[] WindowsLibraries =
    [
        "avcodec-62.dll",
        "avutil-60.dll",
        "swscale-9.dll",
        "swresample-6.dll",
    ];

    /// <summary>Companion DLLs shipped with the Windows shared builds; FFmpeg links them at load time.</summary>
    public static readonly string[] CompanionLibraries =
    [
        "libwinpthread-1.dll",
    ];

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below WindowsLibraries and
    /// CompanionLibraries or Concat would see null arrays.
    /// </summary>
    private static readonly string[] ExtractedLibraries =
        WindowsLibraries.Concat(CompanionLibraries).ToArray();

    /// <summary>
    /// Directory the libraries are installed into: the "ffmpeg" folder beside the executable.
    /// </summary>
    public static string LibraryDirectory =>
        Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    /// <summary>
    /// Empty on non-Windows, which matches Probe reporting success there without checking any file.
    /// </summary>
    public static IReadOnlyList<string> RequiredLibraries =>
        OperatingSystem.IsWindows() ? WindowsLibraries : Array.Empty<string>();

    /// <summary>
    /// Uses <see cref="LibraryDirectory"/> when it holds any of the libraries, then falls back to DLLs
    /// beside the executable; otherwise returns <see cref="LibraryDirectory"/>.
    /// </summary>
    public static string ResolveLibraryDirectory() =>
        ContainsAnyLibrary(LibraryDirectory) ? LibraryDirectory
        : ContainsAnyLibrary(AppContext.BaseDirectory) ? AppContext.BaseDirectory
        : LibraryDirectory;

    /// <summary>
    /// Only the four main libraries count; a folder holding just the companion DLL is treated as
    /// empty. Any file system exception yields false, so ResolveLibraryDirectory falls through to
    /// the next folder.
    /// </summary>
    private static bool ContainsAnyLibrary(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                && WindowsLibraries.Any(name =>
                    File.Exists(Path.Combine(directory, name)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Error is set only when Ok is false; Detail carries the user-facing restart message when some
    /// file had to be staged as .new.
    /// </summary>
    private sealed record InstallOutcome(bool Ok, bool NeedsRestart, string? Error, string? Detail);

    /// <summary>
    /// Moves staged ".new" copies over the live libraries. Such copies are left behind when a
    /// library was locked while a package was installed.
    /// </summary>
    public static void ApplyPendingReplacements(ILogger? logger = null)
    {
        // Staged copies are only ever created on Windows by InstallFromPackage, so there is
        // nothing to do elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Works on LibraryDirectory itself, not the folder ResolveLibraryDirectory might pick,
        // because InstallFromPackage always installs there.
        var directory = LibraryDirectory;
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Covers companion DLLs too, since InstallFromPackage stages any extracted library it
        // could not move.
        foreach (var name in ExtractedLibraries)
        {
            var incoming = Path.Combine(directory, name + ".new");
            if (!File.Exists(incoming))
            {
                continue;
            }

            try
            {
                // Each file is handled on its own: a failure is logged and the .new copy stays for
                // the next call, while the other files are still replaced.
                File.Move(incoming, Path.Combine(directory, name), overwrite: true);
                logger?.LogInformation("Applied pending FFmpeg library replacement: {Name}", name);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Could not apply pending FFmpeg library replacement for {Name}", name);
            }
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> is a Windows PE image built for the machine currently
    /// running the client.
    /// </summary>
    private static bool IsExpectedArchitecture(string path, out string reason)
    {
        // Reason stays empty on success; every false return sets it.
        reason = "";
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);

            // 64 bytes is the DOS header size, and the e_lfanew field read below sits at 0x3C,
            // inside those bytes.
            if (stream.Length < 64)
            {
                reason = "file is too small to be a PE image";
                return false;
            }

            // 'MZ' header
            if (reader.ReadUInt16() != 0x5A4D)
            {
                reason = "not a PE image";
                return false;
            }

            // offset of the 'PE\0\0' signature, stored in the DOS header
            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            // The +6 covers the 4-byte signature and the 2-byte machine field read next; zero or
            // negative offsets are rejected before seeking.
            if (peOffset <= 0 || peOffset + 6 > stream.Length)
            {
                reason = "PE header is out of range";
                return false;
            }

            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550)
            {
                reason = "PE signature missing";
                return false;
            }

            // The COFF machine field follows the signature directly.
            var machine = reader.ReadUInt16();
            // Every architecture other than X86 and Arm64 expects the AMD64 machine value.
            var expected = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => (ushort)0x014C, // IMAGE_FILE_MACHINE_I386
                Architecture.Arm64 => (ushort)0xAA64, // IMAGE_FILE_MACHINE_ARM64
                _ => (ushort)0x8664, // IMAGE_FILE_MACHINE_AMD64
            };

            if (machine != expected)
            {
                reason = $"built for machine 0x{machine:X4}, this process needs 0x{expected:X4}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any read or seek error becomes a false result carrying the exception message, so
            // InstallFromPackage reports it and aborts the install.
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Failures are swallowed, so a locked temp file just stays behind.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>Checks the FFmpeg libraries and, when they are unusable, repairs prerequisites or installs a package.</summary>
    /// <param name="source">
    /// Package descriptor. Its primary URL is tried first, then
    /// <see cref="FFmpegPackageSource.FallbackUrl"/>, then <see cref="DefaultFallbackPackageUrl"/>.
    /// </param>
    public async Task<(FFmpegProbe Probe, bool NeedsRestart)> EnsureAsync(
        FFmpegPackageSource source,
        IProgress<FFmpegSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Runs before probing, so a library replaced after an earlier locked install is checked in
        // its new form.
        ApplyPendingReplacements(_logger);
        // Progress fractions rise by stage: check 0.02, download 0.06–0.72, verify 0.76–0.82,
        // install 0.84–0.92, load test 0.94–1.
        progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Check, FFmpegSetupState.Active, 0.02, "بررسی کتابخانه‌های ویدیو", 0, 0, null));

        var current = Probe();
        if (current.Ok)
        {
            _logger?.LogInformation("FFmpeg native libraries ready in {Directory}", current.Directory);
            progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Check, FFmpegSetupState.Done, 1, "کتابخانه‌های ویدیو سالم‌اند", 0, 0, null));
            // Relies on the FFmpegSetupStep values from Prerequisite to LoadTest being contiguous,
            // so every later step is shown as skipped.
            for (var step = FFmpegSetupStep.Prerequisite; step <= FFmpegSetupStep.LoadTest; step++)
            {
                progress?.Report(new FFmpegSetupProgress(step, FFmpegSetupState.Skipped, 1, "نیازی نبود", 0, 0, null));
            }
            return (current, false);
        }

        _logger?.LogWarning("FFmpeg native libraries unusable ({Code}) in {Directory}: {Failure}. {Hint}",
            current.FailureCode, current.Directory, current.Failure, current.Hint);
        progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Check, FFmpegSetupState.Failed, 0.05, current.PersianSummary, 0, 0, current.Hint));

        if (!OperatingSystem.IsWindows())
        {
            return (current, false);
        }

        // A missing runtime or other dependency is repaired first, before any package download.
        if (current.FailureCode is "VCRUNTIME" or "MISSING_DEPENDENCY")
        {
            // The repair is given the source's VC redistributable URL and reports its own
            // Prerequisite progress, which is why only the download steps are skipped below on
            // success.
            var repaired = await NativeDependencyRepair.EnsureAsync(
                current, _http, source.VCRedistUrl, progress, _logger, cancellationToken).ConfigureAwait(false);

            if (repaired.Ok)
            {
                _logger?.LogInformation("FFmpeg prerequisite repaired: {Detail}", repaired.Detail);

                for (var step = FFmpegSetupStep.Download; step <= FFmpegSetupStep.LoadTest; step++)
                {
                    progress?.Report(new FFmpegSetupProgress(step, FFmpegSetupState.Skipped, 1, "نیازی نبود", 0, 0, null));
                }

                return (repaired.Probe, repaired.NeedsRestart);
            }

            // The prerequisite could not be fixed. Stop here rather than downloading a codec bundle
            // that will fail for the same reason.
            var imports = repaired.Probe.MissingImports ?? [];
            // Stops when every unresolved import is a CRT module, or when none are known. Example:
            // imports {A, B}, where only A is a CRT module, gives false here and a non-empty list,
            // so control falls through and a package download is tried.
            var prerequisiteBroken = imports.Count > 0 && imports.All(NativeDependencyRepair.IsCrtModule);
            if (prerequisiteBroken || imports.Count == 0)
            {
                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Prerequisite, FFmpegSetupState.Failed, 0.5,
                    repaired.Probe.PersianSummary, 0, 0, repaired.Hint));

                return (repaired.Probe, repaired.NeedsRestart);
            }

            // Repaired, but FFmpeg still will not load. Fall through to the lock and package paths,
            // judged by the current probe rather than the original one.
            current = repaired.Probe;
        }

        // Probe maps UnauthorizedAccessException to ACCESS; this case returns without trying any
        // package.
        if (current.FailureCode == "ACCESS")
        {
            progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Failed, 0.5, current.PersianSummary, 0, 0, current.Hint));
            return (current, false);
        }

        // Candidates in order: primary URL, fallback URL, built-in default.
        var candidates = new[]
            {
                source.Url,
                source.FallbackUrl,
                DefaultFallbackPackageUrl,
            }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Only the most recent candidate's failure is kept for the final message.
        string? lastError = null;
        foreach (var url in candidates)
        {
            // Cancellation is checked between candidates; a cancelled download inside
            // DownloadAsync is handled by the catch below.
            cancellationToken.ThrowIfCancellationRequested();

            // Unique per attempt, so a leftover or locked zip from an earlier attempt cannot
            // collide.
            var staging = Path.Combine(Path.GetTempPath(), "Priretec.RD", $"ffmpeg-{Guid.NewGuid():N}.zip");
            try
            {
                await DownloadAsync(url, staging, progress, cancellationToken).ConfigureAwait(false);

                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Verify, FFmpegSetupState.Active, 0.76, "بررسی صحت بسته", 0, 0, Path.GetFileName(staging)));

                // The same expected hash is applied to every candidate URL, so when a hash is set,
                // a fallback package with different contents fails here and the next URL is tried.
                if (!string.IsNullOrWhiteSpace(source.Sha256) && !VerifySha256(staging, source.Sha256))
                {
                    lastError = "SHA-256 mismatch";
                    progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Verify, FFmpegSetupState.Failed, 0.78, "بستهٔ دریافتی با اثر انگشت مورد انتظار هم‌خوان نیست", 0, 0, null));
                    TryDelete(staging);
                    continue;
                }

                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Verify, FFmpegSetupState.Done, 0.82, "بستهٔ دریافتی سالم است", 0, 0, null));

                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Install, FFmpegSetupState.Active, 0.84, "نصب کتابخانه‌ها در پوشهٔ برنامه", 0, 0, LibraryDirectory));

                // Always installs into LibraryDirectory, even when the libraries were resolved
                // beside the executable; once it holds any library, ResolveLibraryDirectory
                // prefers it.
                var install = InstallFromPackage(staging, LibraryDirectory);
                if (!install.Ok)
                {
                    lastError = install.Error;
                    progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Install, FFmpegSetupState.Failed, 0.88, "نصب بسته ناموفق بود", 0, 0, install.Error));
                    TryDelete(staging);
                    continue;
                }

                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Install, FFmpegSetupState.Done, 0.92, "کتابخانه‌ها نصب شدند", 0, 0, install.Detail));
                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.LoadTest, FFmpegSetupState.Active, 0.94, "آزمایش بارگذاری کتابخانه‌ها", 0, 0, null));

                // Re-probes the installed files. A failing probe is still returned, shown as a
                // Warning, and no further candidate is tried.
                var probe = Probe();
                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.LoadTest, probe.Ok ? FFmpegSetupState.Done : FFmpegSetupState.Warning,
                    probe.Ok ? 1 : 0.98,
                    probe.Ok ? "کتابخانه‌ها با موفقیت بارگذاری شدند" : probe.PersianSummary,
                    0, 0, probe.Ok ? null : probe.Hint));

                _logger?.LogInformation("FFmpeg install from {Url} finished: ok={Ok} restart={Restart}", url, probe.Ok, install.NeedsRestart);
                return (probe, install.NeedsRestart);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token is rethrown; any other
                // OperationCanceledException, such as an HttpClient timeout, reaches the general
                // catch and moves on to the next URL.
                TryDelete(staging);
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                _logger?.LogWarning(ex, "FFmpeg package download/install from {Url} failed", url);
                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Failed, 0.5, "دریافت بسته ناموفق بود", 0, 0, ex.Message));
                TryDelete(staging);
            }
        }

        // Builds the final failure from the last probe. Example: code BAD_IMAGE with lastError
        // "SHA-256 mismatch" keeps BAD_IMAGE and appends the download error to the existing
        // Failure; a null code becomes DOWNLOAD with lastError alone.
        var lastCode = current.FailureCode;
        var lastFailure = lastError ?? "no package could be downloaded";
        // The hint is picked from the probe's code, not the download error, so it still points at
        // the original local problem.
        var failed = current with
        {
            FailureCode = lastCode ?? "DOWNLOAD",
            Failure = lastCode is null
                ? lastFailure
                : current.Failure + " | دریافت بستهٔ جایگزین: " + lastFailure,
            Hint = lastCode switch
            {
                "BAD_IMAGE" => "فایل محلی کتابخانه آسیب دیده است و دریافت بستهٔ جایگزین هم ناموفق بود. پوشهٔ ffmpeg را از نسخهٔ سالم برنامه جایگزین کنید.",
                "EXTRACT" => "بستهٔ دریافتی معتبر نبود. اتصال شبکه را بررسی کنید یا پوشهٔ ffmpeg را دستی جایگزین کنید.",
                _ => "اتصال اینترنت را بررسی کنید یا بستهٔ کتابخانه‌ها را دستی در پوشهٔ ffmpeg قرار دهید.",
            },
        };

        progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Failed, 0.5, failed.PersianSummary, 0, 0, failed.Hint));
        return (failed, false);
    }

    public static FFmpegProbe Probe()
    {
        // The directory is resolved first so that even the non-Windows result reports where
        // libraries would be looked for.
        var dir = ResolveLibraryDirectory();

        if (!OperatingSystem.IsWindows())
        {
            return new FFmpegProbe(true, dir, [], null, null, null, [], null);
        }

        var files = new List<FFmpegLibraryInfo>(WindowsLibraries.Length);
        var missing = new List<string>(WindowsLibraries.Length);
        foreach (var name in WindowsLibraries)
        {
            var path = Path.Combine(dir, name);
            var info = new FileInfo(path);
            // A file under 65,536 bytes counts as missing, the same as an absent one.
            var ok = info.Exists && info.Length >= MinimumLibraryBytes;
            files.Add(new FFmpegLibraryInfo(name, ok, info.Exists ? info.Length : 0, null));
            if (!ok)
            {
                missing.Add(name);
            }
        }

        if (missing.Count > 0)
        {
            // When all four are missing, the message speaks of the folder; otherwise it lists just
            // the missing names.
            var persian = missing.Count == WindowsLibraries.Length
                ? "پوشهٔ «ffmpeg» کنار فایل اجرایی وجود ندارد یا خالی است."
                : "این فایل‌ها موجود نیستند یا ناقص‌اند: " + string.Join("، ", missing);
            return new FFmpegProbe(false, dir, missing, "MISSING", "required native libraries are absent", persian, files, null);
        }

        // Loads in WindowsLibraries order and stops at the first library that fails, so only one
        // failure is reported per probe.
        foreach (var name in WindowsLibraries)
        {
            var fullPath = Path.Combine(dir, name);
            try
            {
                // The handle is never freed, so a loaded DLL stays mapped in the process; this is
                // one way the File.Move in InstallFromPackage can later find a live file in use.
                var handle = NativeLibrary.Load(fullPath);
                if (handle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("loader returned a null handle");
                }
            }
            catch (BadImageFormatException ex)
            {
                return Fail(dir, files, name, "BAD_IMAGE", ex.Message,
                    "فایل با نسخهٔ ۶۴‑بیتی ویندوز سازگار نیست یا هنگام کپی آسیب دیده است." );
            }
            catch (DllNotFoundException ex)
            {
                // The message names one module with no context. Walk the import table and name
                // the dependencies the loader could not find.
                var imports = PeImports.FindUnresolvedImports(fullPath);
                // The code depends only on whether any CRT module is among the unresolved imports;
                // EnsureAsync routes both codes to NativeDependencyRepair.
                var crtMissing = imports.Where(NativeDependencyRepair.IsCrtModule).ToArray();

                var code = crtMissing.Length > 0 ? "VCRUNTIME" : "MISSING_DEPENDENCY";

                // When the import walk finds nothing, only the loader's message is kept.
                var failure = imports.Count > 0
                    ? $"{ex.Message} (missing: {string.Join(", ", imports)})"
                    : ex.Message;

                var persian = crtMissing.Length > 0
                    ? "پیش‌نیاز Visual C++ ناقص است (" + string.Join("، ", crtMissing) + "). دکمهٔ «تلاش دوباره» آن را خودکار نصب می‌کند."
                    : imports.Count > 0
                        ? "این فایل‌ها در مسیر جست‌وجوی ویندوز نیستند: " + string.Join("، ", imports)
                        : "کتابخانه بارگذاری نشد، اما وابستگی گم‌شده‌ای در فهرست imports آن نیست؛ فایل احتمالاً آسیب دیده است.";

                // MissingImports is attached so EnsureAsync can decide whether a package download
                // is still worth trying after a repair.
                return Fail(dir, files, name, code, failure, persian) with
                {
                    MissingImports = imports,
                };
            }
            catch (UnauthorizedAccessException ex)
            {
                return Fail(dir, files, name, "ACCESS", ex.Message,
                    "برنامه را از حالت مسدودسازی آنتی‌ویروس خارج کنید یا فایل‌ها را از حالت قفل دربیاورید.");
            }
            catch (Exception ex)
            {
                // Unclassified load errors get no hint; EnsureAsync still tries a package for
                // them.
                return Fail(dir, files, name, "OTHER", ex.Message, null);
            }
        }

        // Confirm that avcodec exposes the decoder lookup export.
        try
        {
            // Runs only after all four loads succeeded; a missing decoder lookup export means the
            // DLL does not match what the client calls.
            var handle = NativeLibrary.Load(Path.Combine(dir, "avcodec-62.dll"));
            if (NativeLibrary.GetExport(handle, "avcodec_find_decoder") == IntPtr.Zero)
            {
                return Fail(dir, files, "avcodec-62.dll", "OTHER", "avcodec_find_decoder export is missing", "نسخهٔ کتابخانه با برنامه هم‌خوان نیست.");
            }
        }
        catch (Exception ex)
        {
            return Fail(dir, files, "avcodec-62.dll", "OTHER", ex.Message, null);
        }

        return new FFmpegProbe(true, dir, [], null, null, null, files, null);
    }

    /// <summary>
    /// Marks only the named file's entry with the code as its error. The returned probe carries no
    /// missing list, and Failure is prefixed with the file name.
    /// </summary>
    private static FFmpegProbe Fail(string dir, List<FFmpegLibraryInfo> files, string file, string code, string failure, string? hint)
    {
        var enriched = files.Select(f => f.Name == file ? f with { Error = code } : f).ToList();
        return new FFmpegProbe(false, dir, [], code, $"{file}: {failure}", hint, enriched, null);
    }

    private async Task DownloadAsync(string url, string destinationPath, IProgress<FFmpegSetupProgress>? progress, CancellationToken cancellationToken)
    {
        // The temp subfolder may not exist yet on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Active, 0.06,
            "دریافت بستهٔ کتابخانه‌ها", 0, 0, url));

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Priretec.RD/1.0");

        // ResponseHeadersRead streams the body instead of buffering the whole package in memory.
        // EnsureSuccessStatusCode throws on non-success status, which EnsureAsync catches to move
        // on to the next URL.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // -1 marks an unknown length and switches the progress formula below.
        var total = response.Content.Headers.ContentLength ?? -1;

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 80 * 1024, useAsync: true);

        var buffer = new byte[80 * 1024];
        long read = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -1000 ms makes the first chunk report at once.
        var lastReport = -1_000L;

        while (true)
        {
            var count = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            read += count;

            // Reports at most once every 150 ms, however small the chunks.
            if (clock.ElapsedMilliseconds - lastReport >= 150)
            {
                lastReport = clock.ElapsedMilliseconds;
                // With a known length, half of it read gives 0.06 + 0.66 × 0.5 = 0.39. With an
                // unknown length the curve approaches 0.72 but never reaches it: 8,000,000 bytes
                // read gives 1 − 1/2 = 0.5, so 0.39 again.
                var fraction = total > 0
                    ? 0.06 + 0.66 * Math.Clamp(read / (double)total, 0, 1)
                    : 0.06 + 0.66 * (1 - 1 / (1 + read / 8_000_000d));

                progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Active, fraction,
                    "دریافت بستهٔ کتابخانه‌ها", read, total, total > 0 ? $"{read / 1_048_576.0:0.0} از {total / 1_048_576.0:0.0} مگابایت" : $"{read / 1_048_576.0:0.0} مگابایت"));
            }
        }

        // Flushes before the Done report so the zip on disk is complete before it is hashed and
        // opened.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new FFmpegSetupProgress(FFmpegSetupStep.Download, FFmpegSetupState.Done, 0.72, "دریافت کامل شد", read, total, $"{read / 1_048_576.0:0.0} مگابایت"));
    }

    /// <summary>
    /// Extracts the libraries from the package into a staging folder, checks that every required one
    /// is present and built for this process, then moves them into <paramref name="targetDirectory"/>.
    /// Copy all of them or none.
    /// </summary>
    private static InstallOutcome InstallFromPackage(string packagePath, string targetDirectory)
    {
        // Staging lives inside the target, so File.Move below is a rename on the same volume.
        var staging = Path.Combine(targetDirectory, StagingSuffix);
        try
        {
            Directory.CreateDirectory(targetDirectory);

            // Removes anything left by an earlier interrupted install so stale files cannot count
            // as found.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            Directory.CreateDirectory(staging);

            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var archive = ZipFile.OpenRead(packagePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only the file name is kept, so entries land directly in staging whatever
                    // their folder in the archive. When names repeat, the last entry overwrites
                    // earlier ones.
                    var name = Path.GetFileName(entry.FullName);
                    if (!ExtractedLibraries.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var destination = Path.Combine(staging, name);
                    entry.ExtractToFile(destination, overwrite: true);
                    found.Add(name);
                }
            }

            // Only the four main libraries are required; a package without the companion DLL still
            // installs.
            var required = WindowsLibraries;
            var missingRequired = required.Where(n => !found.Contains(n)).ToArray();
            if (missingRequired.Length > 0)
            {
                return new InstallOutcome(false, false, "package is missing " + string.Join(", ", missingRequired), null);
            }

            // Holds every extracted library, main and companion alike, in ExtractedLibraries
            // order.
            var companionsFound = ExtractedLibraries
                .Where(found.Contains)
                .ToArray();

            // Every file is checked before any is moved, so a wrong-architecture package leaves
            // the live libraries untouched.
            foreach (var name in companionsFound)
            {
                var path = Path.Combine(staging, name);
                if (!IsExpectedArchitecture(path, out var why))
                {
                    return new InstallOutcome(false, false, $"{name}: {why}", null);
                }
            }

            var restartNeeded = false;
            foreach (var name in companionsFound)
            {
                var extracted = Path.Combine(staging, name);
                var live = Path.Combine(targetDirectory, name);

                try
                {
                    // overwrite replaces the live DLL when it is not in use.
                    File.Move(extracted, live, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The live file is in use; stage a copy that ApplyPendingReplacements moves
                    // into place on the next start.
                    var incoming = live + ".new";
                    // Copied rather than moved; the staging folder is deleted right after, and
                    // ApplyPendingReplacements later renames the .new copy into place.
                    File.Copy(extracted, incoming, overwrite: true);
                    restartNeeded = true;
                }

                // Runs on the live path even when a .new copy was staged instead, which then
                // touches the old file.
                TryUnblock(live);
            }

            // Deleted here on success; the finally block repeats the delete for every early return
            // and exception path.
            Directory.Delete(staging, recursive: true);
            return new InstallOutcome(true, restartNeeded, null, restartNeeded ? "برای اعمال کامل، برنامه یک‌بار بسته و باز شود" : null);
        }
        catch (Exception ex)
        {
            return new InstallOutcome(false, false, ex.Message, null);
        }
        finally
        {
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes the Zone.Identifier alternate stream so Windows does not treat the DLL as downloaded
    /// from the internet. Failures are ignored.
    /// </summary>
    private static void TryUnblock(string path)
    {
        try
        {
            // NTFS alternate data stream syntax: this path names the Zone.Identifier stream of the
            // file, not a separate file.
            var stream = path + ":Zone.Identifier";
            if (File.Exists(stream))
            {
                File.Delete(stream);
            }
        }
        catch
        {
        }
    }

    private static bool VerifySha256(string path, string expected)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // ToHexString gives uppercase hex. Spaces and dashes are stripped from the expected
            // value and case is ignored, so "ab-cd …" matches "ABCD…". A read error returns false
            // and is treated as a mismatch.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, expected.Replace(" ", "").Replace("-", ""), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
