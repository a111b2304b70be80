using Priretec.RD.Client.Core.Video;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Services;

/// <summary>
/// Runs the FFmpeg auto-setup once per app session, exposes its progress for the
/// launcher's setup panel, and reports whether a relaunch is required after a first-run
/// install. A later caller reuses the current result instead of starting a second download.
/// </summary>
public sealed class FFmpegSetupService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<FFmpegSetupService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The long timeout covers the package download. One client serves every run for the service's
    /// lifetime.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>
    /// Order must follow FFmpegSetupStep's numeric order, because OnProgress uses &lt; on step
    /// values to finish the steps before the reported one.
    /// </summary>
    private readonly List<FFmpegSetupStepView> _steps = new()
    {
        new FFmpegSetupStepView(FFmpegSetupStep.Detect, "بررسی کتابخانه‌های ویدیو"),
        new FFmpegSetupStepView(FFmpegSetupStep.VCRedist, "نصب پیش‌نیاز ویندوز (Visual C++)"),
        new FFmpegSetupStepView(FFmpegSetupStep.Download, "دریافت بستهٔ کتابخانه‌ها"),
        new FFmpegSetupStepView(FFmpegSetupStep.Verify, "بررسی صحت بستهٔ دریافتی"),
        new FFmpegSetupStepView(FFmpegSetupStep.Install, "نصب در پوشهٔ برنامه"),
        new FFmpegSetupStepView(FFmpegSetupStep.Verify2, "آزمایش بارگذاری")
    };

    private FFmpegProbe? _result;
    private bool _dismissed;

    public FFmpegSetupService(IConfiguration configuration, ILogger<FFmpegSetupService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>Raised after any visible change, possibly from a background thread.</summary>
    public event Action? Changed;

    public bool IsRunning { get; private set; }

    public bool HasFailed => _result is { Ok: false };

    /// <summary>The panel appears while running, and after a failure or a restart-requiring
    /// install until dismissed. A dismissed panel can be shown again through
    /// <see cref="Reveal"/>.</summary>
    public bool IsVisible => IsRunning || (!_dismissed && (HasFailed || NeedsRestart));

    public string Status { get; private set; } = "در حال آماده‌سازی کتابخانه‌های ویدیو…";

    public double Fraction { get; private set; }

    public string? Detail { get; private set; }

    /// <summary>True once a first-run install succeeded: the app-local copy works but the
    /// running process cannot use it, so the user must reopen the launcher.</summary>
    public bool NeedsRestart { get; private set; }

    /// <summary>Bumped on every run so a retry can replay the animation from the top even
    /// when the result is identical.</summary>
    public int Attempt { get; private set; }

    public IReadOnlyList<FFmpegSetupStepView> Steps => _steps;

    public string LibraryDirectory => FFmpegNativeInstaller.LibraryDirectory;

    public string? ErrorTitle => HasFailed ? "کتابخانه‌های ویدیو آماده نیستند" : null;

    public string? ErrorMessage => HasFailed ? _result!.PersianSummary : null;

    public string? ErrorHint => HasFailed ? _result!.Hint : null;

    /// <summary>The English failure line with its stable code, for the log and bug reports.</summary>
    public string? ErrorDetail => HasFailed ? $"{_result!.FailureCode} — {_result.Failure}" : null;

    /// <summary>Idempotent: concurrent callers share one setup, and a later caller reuses the
    /// current result instead of starting another download.</summary>
    public async Task<FFmpegProbe> EnsureAsync(bool force = false)
    {
        // Lock-free fast path. Once any run has stored a result, non-forced callers return it
        // without waiting on the gate.
        if (!force && _result is not null) return _result;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the gate: a caller that waited here gets the result of the run
            // that just finished instead of starting another.
            if (!force && _result is not null) return _result;
            _dismissed = false;
            NeedsRestart = false;
            // Clearing the result hides HasFailed while running, so the panel shows progress
            // rather than the previous error.
            _result = null;
            IsRunning = true;
            Attempt++;
            Fraction = 0;
            Status = Attempt > 1
                ? $"تلاش دوباره برای آماده‌سازی کتابخانه‌ها (تلاش {Attempt})…"
                : "در حال آماده‌سازی کتابخانه‌های ویدیو…";
            Detail = null;
            ResetSteps();
            Raise();

            var source = FFmpegPackageSource.FromConfig(
                _configuration["FFmpeg:PackageUrl"],
                _configuration["FFmpeg:PackageSha256"],
                _configuration["FFmpeg:FallbackUrl"],
                _configuration["FFmpeg:VCRedistUrl"]);
            var installer = new FFmpegNativeInstaller(_http, _logger);

            FFmpegProbe probe;
            try
            {
                (probe, NeedsRestart) = await installer.EnsureAsync(source, new SynchronousProgress(OnProgress), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FFmpeg setup failed unexpectedly");
                // Failures become a result instead of propagating, so every caller and the panel
                // always receive a probe.
                probe = FFmpegNativeInstaller.Probe() with
                {
                    FailureCode = "OTHER",
                    Failure = ex.Message,
                    Hint = "برنامه را دوباره اجرا کنید؛ اگر تکرار شد فایل‌های پوشهٔ ffmpeg را دستی جایگزین کنید."
                };
            }

            // Stored before IsRunning drops, so IsVisible can stay true throughout for a failed or
            // restart-requiring result.
            _result = probe;
            IsRunning = false;
            Fraction = 1;
            Status = probe.Ok ? "آماده است" : probe.PersianSummary;
            Detail = probe.Ok ? probe.Directory : probe.Hint;
            if (probe.Ok) _logger.LogInformation("FFmpeg setup complete (restart needed: {Restart})", NeedsRestart);
            else _logger.LogWarning("FFmpeg setup failed: {Code} — {Failure} ({Directory})",
                probe.FailureCode, probe.Failure, probe.Directory);
            Raise();
            return probe;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Clears the last failure and starts a fresh attempt: the panel shows animated
    /// progress again from the first step instead of lingering in the error state.</summary>
    public void PrepareRetry()
    {
        // Returns without change while a run is in progress. It only resets the panel; it neither
        // starts a run nor bumps Attempt.
        if (IsRunning) return;
        _dismissed = false;
        _result = null;
        NeedsRestart = false;
        IsRunning = true;
        Fraction = 0;
        Status = "شروع دوبارهٔ بررسی کتابخانه‌ها…";
        Detail = null;
        ResetSteps();
        Raise();
    }

    public void Reveal()
    {
        _dismissed = false;
        Raise();
    }

    public void Dismiss()
    {
        _dismissed = true;
        Raise();
    }

    private void OnProgress(FFmpegSetupProgress progress)
    {
        // A report outside 0–1 is pinned to the range, e.g. 1.2 becomes 1.
        Fraction = Math.Clamp(progress.Fraction, 0, 1);

        // Every step strictly before the reported one is necessarily finished, so the
        // checklist advances even when an earlier step sent no report of its own.
        foreach (var step in _steps)
        {
            if (step.Step == progress.Step)
            {
                step.State = progress.State;
                step.Detail = progress.Detail;
                step.Reported = true;
            }
            else if (step.Step < progress.Step && step.State is FFmpegSetupState.Pending or FFmpegSetupState.Running)
            {
                step.State = step.Reported ? FFmpegSetupState.Done : FFmpegSetupState.Skipped;
                if (!step.Reported) step.Detail = "نیازی نبود";
            }
        }

        Status = progress.Message;
        // Replaced even when null, so a previous step's detail does not linger.
        Detail = progress.Detail;
        Raise();
    }

    private void ResetSteps()
    {
        foreach (var step in _steps)
        {
            step.State = FFmpegSetupState.Pending;
            step.Detail = null;
            step.Reported = false;
        }
    }

    private void Raise()
    {
        // A throwing subscriber would otherwise escape from EnsureAsync mid-run and leave
        // IsRunning set.
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "FFmpeg setup listener threw");
        }
    }

    /// <summary>Invokes the handler directly on the reporting thread instead of
    /// scheduling (and possibly reordering) one task per report.</summary>
    private sealed class SynchronousProgress : IProgress<FFmpegSetupProgress>
    {
        private readonly Action<FFmpegSetupProgress> _handler;
        public SynchronousProgress(Action<FFmpegSetupProgress> handler) => _handler = handler;
        /// <summary>
        /// Runs on the installer's thread, so OnProgress and Changed fire there, in report order.
        /// </summary>
        public void Report(FFmpegSetupProgress value) => _handler(value);
    }
}
