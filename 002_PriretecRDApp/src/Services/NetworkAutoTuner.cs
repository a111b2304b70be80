using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Services;

/// <summary>
/// Owns the measurement cadence. A periodic task feeds live transport counters to
/// <see cref="AutoNetworkOptimizer"/>; the optimizer never samples on its own. Measurement runs while
/// sessions exist, also on the viewer, so a viewer-only process is also tuned.
///
/// The measured <b>path</b> is chosen by <see cref="NetworkTuningTarget"/> and never by "the last
/// session to register a measurement". With one connectivity path it is that path. With several
/// connected paths nothing is published, because <see cref="NetworkConfigService"/> broadcasts one
/// effective configuration to all of them. Ambiguity is surfaced once as a structured warning, never guessed.
/// </summary>
public sealed class NetworkAutoTuner : IDisposable
{
    private readonly NetworkConfigService _config;
    private readonly HostSessionManager _hosts;
    private readonly ViewerSessionManager _viewers;
    private readonly ILogger<NetworkAutoTuner> _logger;
    private readonly Timer _timer;
    // Rebuilt when the measured path changes, so a freshly measured session starts from a coherent
    // baseline and probes back up from the safest rung.
    private AutoNetworkOptimizer? _optimizer;
    private StreamTransport? _tunedTransport;
    // Severe congestion is measured synchronously on the sender transport's send worker; the optimizer
    // must decide at that moment, not at the next pump tick.
    private StreamTransport? _congestionSource;
    private int _pumping;
    private int _disposed;
    private int _intervalMs;
    private bool _ambiguityReported;
    private readonly object _targetGate = new();
    private TuningTarget _lastTarget = new(TuningTargetKind.Selected, null, 0, "pump-not-run-yet");

    public NetworkAutoTuner(NetworkConfigService config,
        HostSessionManager hosts, ViewerSessionManager viewers, ILogger<NetworkAutoTuner> logger)
    {
        _config = config;
        _hosts = hosts;
        _viewers = viewers;
        _logger = logger;
        _optimizer = CreateOptimizer(UserBaseline());
        config.AttachOptimizer(_optimizer);
        _intervalMs = config.Effective.Optimizer.MeasurementIntervalMs;
        // Due time equals the period, so the first pump comes one interval after construction.
        // Until then LastTarget reports "pump-not-run-yet".
        _timer = new Timer(_ => Pump(), null, _intervalMs, _intervalMs);
        config.EffectiveChanged += OnEffectiveChanged;
    }

    private EffectiveNetworkConfig UserBaseline() => EffectiveNetworkConfig.FromUser(_config.User);

    private AutoNetworkOptimizer CreateOptimizer(EffectiveNetworkConfig baseline)
    {
        var optimizer = new AutoNetworkOptimizer(baseline, _logger);
        optimizer.Adjusted += a => _logger.LogInformation(
            "[AUTO] {Parameter}: {From} → {To} (reason={Reason})", a.Parameter, a.From, a.To, a.Reason);
        return optimizer;
    }

    /// <summary>Read-only view of the optimizer's adjustment history, for the network debug surface.</summary>
    public IReadOnlyList<AutoAdjustment> Adjustments => _optimizer?.History ?? Array.Empty<AutoAdjustment>();

    /// <summary>What the most recent pump measured and why.</summary>
    public TuningTarget LastTarget
    {
        get { lock (_targetGate) return _lastTarget; }
    }

    private void OnEffectiveChanged(EffectiveNetworkConfig effective)
    {
        var interval = effective.Optimizer.MeasurementIntervalMs;
        // An unchanged interval leaves the timer's phase alone.
        if (interval == _intervalMs) return;
        _intervalMs = interval;
        // The interval is still recorded after disposal, but a disposed timer must not be changed.
        if (Volatile.Read(ref _disposed) != 0) return;
        _timer.Change(interval, interval);
        _logger.LogInformation("[AUTO] Measurement interval is now {Interval}ms (reason={Reason})",
            interval, effective.Reason);
    }

    private void Pump()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Pump is entered from the timer and from the send worker on severe congestion. Only one
        // runs at a time, and a call that arrives mid-pump is skipped, not queued.
        if (Interlocked.CompareExchange(ref _pumping, 1, 0) != 0) return;
        try
        {
            var effective = _config.Effective;
            var target = NetworkTuningTarget.Select(Candidates());
            // Written under the lock because LastTarget is read from other threads.
            lock (_targetGate)
                _lastTarget = target;
            if (!target.MayPublish)
            {
                if (target.Kind == TuningTargetKind.Ambiguous)
                {
                    ReportAmbiguityOnce(target);
                    // Ambiguity keeps the tracked transport and congestion hook. If the same path
                    // is alone again afterwards, its optimizer is kept rather than rebuilt.
                    return;
                }
                // No publishable target: clear the tracked transport so the next one starts afresh.
                _tunedTransport = null;
                AttachCongestionSignal(null);
                // An empty target re-arms the warning, so a later ambiguous run is reported again.
                _ambiguityReported = false;
                return;
            }
            _ambiguityReported = false;
            var transport = target.Path!;
            if (!ReferenceEquals(transport, _tunedTransport))
            {
                // A new path (or the first one): restart auto-tuning from the user baseline at the
                // lowest rung.
                _tunedTransport = transport;
                AttachCongestionSignal(transport);
                _optimizer = CreateOptimizer(UserBaseline());
                _config.AttachOptimizer(_optimizer);
                // The rebuilt optimizer's starting rung is published before its first evaluation.
                _config.ApplyMeasured(_optimizer.Current, "session-start-lowest-rung");
            }
            var optimizer = _optimizer ?? (_optimizer = CreateOptimizer(UserBaseline()));
            var measurement = transport.CaptureMeasurements(0, null, 0, false);
            var next = optimizer.Evaluate(measurement);
            // The comparison is with the configuration read when this pump began.
            if (next == effective) return;
            _config.ApplyMeasured(next, "auto-measurement");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AUTO] Measurement pump failed — keeping the current effective configuration");
        }
        finally
        {
            // Reset in finally so a failed pump cannot block every later one.
            Interlocked.Exchange(ref _pumping, 0);
        }
    }

    private void AttachCongestionSignal(StreamTransport? transport)
    {
        // Re-attaching the same transport is a no-op, so the handler is never subscribed twice.
        if (ReferenceEquals(_congestionSource, transport)) return;
        // Unsubscribe the old path so a transport no longer tuned cannot trigger pumps.
        if (_congestionSource is not null) _congestionSource.OnSevereCongestion -= OnSevereCongestion;
        _congestionSource = transport;
        if (transport is not null) transport.OnSevereCongestion += OnSevereCongestion;
    }

    private void OnSevereCongestion(string signal)
    {
        _logger.LogInformation(
            "[AUTO] Severe congestion ({Signal}) measured — deciding in this window, not at the next pump tick", signal);
        // This runs on the transport's send worker. If a timer pump is already in flight, this
        // signal is dropped.
        Pump();
    }

    /// <summary>
    /// Reported once per ambiguous run (until a publishable or empty target is seen), never per pump
    /// tick, so a steady multi-session state cannot flood the log.
    /// </summary>
    private void ReportAmbiguityOnce(TuningTarget target)
    {
        if (_ambiguityReported) return;
        _ambiguityReported = true;
        _logger.LogWarning(
            "[AUTO] Automatic tuning paused (reason=MULTI_PATH_TUNING): {Count} paths are connected at once and " +
            "the effective configuration is broadcast to all of them, so no measurement of one may be " +
            "published as a decision for the others ({Slug})",
            target.ConnectedPaths, target.Reason);
    }

    private IEnumerable<StreamTransport?> Candidates()
    {
        // Yields null when there is no host session or transport. The sequence is lazy and only
        // enumerated inside Select.
        yield return _hosts.CurrentSession?.CurrentTransport;
        foreach (var session in _viewers.Sessions)
            yield return session.CurrentTransport;
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Event sources are detached before the timer, so no new pump starts from them. A pump
        // already running may still finish.
        _config.EffectiveChanged -= OnEffectiveChanged;
        AttachCongestionSignal(null);
        _timer.Dispose();
        _config.DetachOptimizer();
        _optimizer = null;
    }
}
