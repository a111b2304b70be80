namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Smooths the transport's per-tick readings (loss, RTT, jitter, delivery, throughput) into the
/// <see cref="QualitySnapshot"/> the diagnostics page shows. The thresholds are the fallback
/// settings' unstable lines, so the panel calls Poor what the health evaluator calls unstable.
/// </summary>
public sealed class ConnectionQualityMonitor
{
    /// <summary>Weight of a new sample in the moving averages.</summary>
    private const double Alpha = 0.25;

    private readonly object _gate = new();
    private readonly FallbackSettings _fallback;
    private double _loss, _rtt;
    private double? _jitter, _delivery;
    private long _lastBytes = -1, _lastTick, _messages;
    private int _updates;
    private QualitySnapshot? _snapshot;

    public ConnectionQualityMonitor(FallbackSettings fallback) => _fallback = fallback;

    public QualitySnapshot? Snapshot { get { lock (_gate) return _snapshot; } }

    public PathHealth Health => Snapshot?.Health ?? PathHealth.Unknown;

    public void Observe(QualityInput input)
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            var silence = input.InboundSilenceMs ?? 0;
            var silent = silence >= _fallback.InboundSilenceGraceMs;
            // A silent window or one with nothing measured says nothing about loss.
            var (loss, measured) = QualityWindowPolicy.ForWindow(silent, input.LossRate ?? double.NaN, input.MessageCount);
            if (loss is { } l) _loss = _updates == 0 ? l : Smooth(_loss, l);
            _messages += measured;
            if (input.RttMs is { } rtt && rtt > 0) _rtt = _rtt <= 0 ? rtt : Smooth(_rtt, rtt);
            if (input.JitterMs is { } jitter && double.IsFinite(jitter)) _jitter = _jitter is { } j ? Smooth(j, jitter) : jitter;
            if (input.FrameDeliveryRatio is { } d) _delivery = _delivery is { } dd ? Smooth(dd, d) : d;

            double throughput = _snapshot?.ThroughputBytesPerSecond ?? 0;
            if (input.BytesReceivedTotal is { } bytes)
            {
                if (_lastBytes >= 0 && bytes >= _lastBytes && now > _lastTick)
                    throughput = (bytes - _lastBytes) * 1000.0 / (now - _lastTick);
                _lastBytes = bytes;
                _lastTick = now;
            }

            var health = silent || input.TransportHealthy == false ? PathHealth.Failed
                : Dominant() is not null ? PathHealth.Degrading
                : input.TransportHealthy == true || measured > 0 ? PathHealth.Healthy
                : PathHealth.Unknown;
            var quality = health switch
            {
                PathHealth.Healthy => ConnectionQuality.Good,
                PathHealth.Unknown => ConnectionQuality.Unknown,
                _ => ConnectionQuality.Poor,
            };
            var changed = _snapshot is null || _snapshot.Quality != quality || _snapshot.Health != health;
            _updates++;
            _snapshot = new QualitySnapshot(quality, health, _loss, _rtt, _jitter, _delivery, throughput, silence,
                changed ? DateTime.UtcNow : _snapshot!.LastChangeUtc,
                silent ? "inbound-silence" : Dominant() ?? "none", _updates, _messages);
        }
    }

    private static double Smooth(double previous, double sample) => previous * (1 - Alpha) + sample * Alpha;

    /// <summary>The first unstable line crossed, in the evaluator's order, or null.</summary>
    private string? Dominant() =>
        _rtt >= _fallback.UnstableRttMs ? "rtt"
        : _jitter >= _fallback.UnstableJitterMs ? "jitter"
        : _loss >= _fallback.UnstableLossRate ? "loss"
        : _delivery < _fallback.UnstableDeliveryRatio ? "delivery"
        : null;
}
