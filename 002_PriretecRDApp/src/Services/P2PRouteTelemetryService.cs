/*
 * Samples live link statistics once a minute from a timer, or on demand through Sample, and folds
 * them into a shared P2PRouteTelemetry aggregate. Each successful sample logs the aggregate's
 * description and appends a CSV row to a history file in the temp directory. Sampling and disposal
 * are coordinated with interlocked flags, so a timer tick and a manual call never run a sample at
 * the same time.
 */
using System.Globalization;
using System.Text;
using Priretec.RD.Client.Core.Network;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Services;

public sealed class P2PRouteTelemetryService : IDisposable
{
    public const int SampleIntervalMs = 60_000;

    private readonly NetworkDiagnosticService _diagnostics;
    private readonly ILogger<P2PRouteTelemetryService> _logger;
    private readonly P2PRouteTelemetry _telemetry = new();
    private readonly Timer _timer;
    /// <summary>
    /// Set to 1 while a sample is running, so an overlapping caller returns false instead of
    /// waiting.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// Set to 1 once by Dispose; any later Sample call returns false.
    /// </summary>
    private int _disposed;

    public P2PRouteTelemetryService(
        NetworkDiagnosticService diagnostics,
        ILogger<P2PRouteTelemetryService> logger)
    {
        _diagnostics = diagnostics;
        _logger = logger;
        // The first tick comes one full interval after construction, not immediately.
        _timer = new Timer(_ => Sample(), null, SampleIntervalMs, SampleIntervalMs);
    }

    public P2PRouteTelemetry Telemetry => _telemetry;

    public static string HistoryPath
    {
        get
        {
            var root = Path.Combine(Path.GetTempPath(), "Priretec.RD");
            return Path.Combine(root, "p2p-route.csv");
        }
    }

    /// <summary>
    /// Returns true only when a row was recorded; it returns false when disposed, already sampling,
    /// without a session, or on any exception. The timer callback ignores the result.
    /// </summary>
    public bool Sample()
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return false;
        try
        {
            var live = _diagnostics.CaptureLiveStats();
            if (!live.HasSession) return false;

            var attempts = Math.Max(0, live.DirectAttempts);
            // Successes are rebuilt from the rate, e.g. rate 0.75 with 8 attempts gives 6; a
            // missing rate counts as 0.
            var successes = (long)Math.Round((live.DirectSuccessRate ?? 0) * attempts);
            var relayed = Math.Max(0, live.RelayedBytes);
            // Direct bytes are observed minus relayed, e.g. 1000 - 300 = 700, clamped to 0 if
            // relayed exceeds observed.
            var direct = Math.Max(0, live.ObservedBytes - relayed);

            _telemetry.Observe(attempts, successes, relayed, direct);
            var line = _telemetry.Describe();
            _logger.LogInformation(
                "[P2P-TELEMETRY] {Line} layer={Layer} transport={Transport} code={Code}",
                line, live.Transport, live.TurnTransport ?? "none", "TRANSPORT");
            AppendHistory(line, live);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[P2P-TELEMETRY] a sample could not be recorded");
            return false;
        }
        finally
        {
            // Cleared in finally so an early return or exception never leaves sampling blocked.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    private void AppendHistory(string line, LiveLinkStats live)
    {
        try
        {
            var path = HistoryPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The header is written only when the file does not yet exist, so it appears once at
            // the top.
            var header = File.Exists(path)
                ? string.Empty
                : "utc,direct_successes,direct_attempts,direct_rate,relay_bytes,observed_bytes,relay_share,layer,latest_relay_share\n";
            // Columns follow the header order; missing rates become empty fields, and the layer
            // column holds the transport name.
            var values = string.Join(',', new object[]
            {
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                _telemetry.DirectSuccesses,
                _telemetry.DirectAttempts,
                _telemetry.DirectSuccessRate?.ToString("F4", CultureInfo.InvariantCulture) ?? "",
                _telemetry.RelayedBytes,
                _telemetry.ObservedBytes,
                _telemetry.RelayByteShare?.ToString("F4", CultureInfo.InvariantCulture) ?? "",
                Csv(live.Transport),
                _telemetry.LatestRelayByteShare?.ToString("F4", CultureInfo.InvariantCulture) ?? ""
            });
            File.AppendAllText(path, header + values + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // History write failures are logged at debug level only, so they never fail the
            // sample.
            _logger.LogDebug(ex, "[P2P-TELEMETRY] the history row was not written");
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles embedded quotes only when it contains a comma or
    /// quote.
    /// </summary>
    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    public void Dispose()
    {
        // The exchange makes Dispose idempotent; only the first call disposes the timer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Dispose();
    }
}
