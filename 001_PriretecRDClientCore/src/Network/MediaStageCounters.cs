/*
 * Keeps lock-free counters for each stage of the media frame path and turns them into snapshots, a
 * one-line summary and a stall check. RecordStart, RecordCompletion and RecordDrop update one
 * Stage slot per MediaStage value from any thread. Evidence reads a slot into a
 * MediaStageEvidence, and Describe and FirstStalledStage walk every stage through it. The nested
 * sampler turns cumulative totals supplied by the caller into per-interval FrameTelemetry rows.
 */
using System.Collections.Concurrent;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Counts, times and records drops for each stage of the frame path, so a
/// stale picture can be traced to the first stage that stopped.
/// </summary>
public sealed class MediaStageCounters
{
    /// <summary>
    /// Holds one interval's counts and the network figures passed in unchanged; ToString rounds RTT
    /// and jitter to whole milliseconds and prints loss as a percent, so 0.025 shows as 2.5 %.
    /// </summary>
    public sealed record FrameTelemetry(long Arrived, long Reassembled, long Decoded, long Rendered,
        long Dropped, long Duplicate, long Late, string Reason, string Path,
        double RttMs, double JitterMs, double LossRate)
    {
        public override string ToString() =>
            $"arrived={Arrived} reassembled={Reassembled} decoded={Decoded} rendered={Rendered} " +
            $"dropped={Dropped} duplicate={Duplicate} late={Late} reason={Reason} " +
            $"path={Path} rtt={RttMs:F0}ms jitter={JitterMs:F0}ms loss={LossRate:P1}";
    }

    /// <summary>
    /// Remembers the last cumulative value of each counter; the fields start at zero, so the first
    /// Sample returns the full totals seen so far.
    /// </summary>
    public sealed class FrameTelemetrySampler
    {
        private long _arrived;
        private long _reassembled;
        private long _decoded;
        private long _rendered;
        private long _dropped;
        private long _duplicate;
        private long _late;

        /// <summary>
        /// A telemetry row of what happened <em>since the last one</em>, not
        /// since the process started — so a stall reported at 2 s is not hidden
        /// behind 40 s of healthy history.
        /// </summary>
        public FrameTelemetry Sample(long arrived, long reassembled, long decoded, long rendered, long dropped,
            long duplicate, long late, string reason, string path, double rttMs, double jitterMs, double lossRate) =>
            new(
                Arrived: Delta(ref _arrived, arrived),
                Reassembled: Delta(ref _reassembled, reassembled),
                Decoded: Delta(ref _decoded, decoded),
                Rendered: Delta(ref _rendered, rendered),
                Dropped: Delta(ref _dropped, dropped),
                Duplicate: Delta(ref _duplicate, duplicate),
                Late: Delta(ref _late, late),
                Reason: reason,
                Path: path,
                RttMs: rttMs,
                JitterMs: jitterMs,
                LossRate: lossRate);

        /// <summary>
        /// Swaps in the new total and returns the growth since the previous call: 100 then 130
        /// yields 30, and a second 130 yields 0. A total that went down also yields 0 rather than a
        /// negative count.
        /// </summary>
        private static long Delta(ref long previous, long current)
        {
            long before = Interlocked.Exchange(ref previous, current);
            return current > before ? current - before : 0L;
        }
    }

    /// <summary>
    /// Every field is written through Interlocked or Volatile, so recording threads need no lock. A
    /// tick of zero means that event has not happened yet.
    /// </summary>
    private sealed class Stage
    {
        public long Started;
        public long Completed;
        public long Dropped;
        public long LastStartedFrameId;
        public long LastCompletedFrameId;
        public long LastDropFrameId;
        public string? LastDropReason;
        // The latest latency is a double stored as bits.
        public long LastStartTick;
        public long LastCompletionTick;
        public long LastMsBits;
        /// <summary>
        /// Sum of every elapsed time in microseconds, truncated by the long cast, so that
        /// Interlocked.Add can accumulate it.
        /// </summary>
        public long TotalMsBits;
        public readonly ConcurrentDictionary<string, long> Reasons = new();
    }

    private readonly Stage[] _stages;

    public MediaStageCounters()
    {
        // One slot per stage, indexed by casting the stage to int, so the enum's values must run
        // from zero without gaps or lookups fall outside the array.
        _stages = new Stage[Enum.GetValues<MediaStage>().Length];
        for (int index = 0; index < _stages.Length; index++) _stages[index] = new Stage();
    }

    public void RecordStart(MediaStage stage, long frameId)
    {
        Stage counters = _stages[(int)stage];
        Interlocked.Increment(ref counters.Started);
        Volatile.Write(ref counters.LastStartedFrameId, frameId);
        Volatile.Write(ref counters.LastStartTick, Environment.TickCount64);
    }

    public void RecordCompletion(MediaStage stage, long frameId, double elapsedMs)
    {
        Stage counters = _stages[(int)stage];
        Interlocked.Increment(ref counters.Completed);
        Volatile.Write(ref counters.LastCompletedFrameId, frameId);
        long now = Environment.TickCount64;
        Volatile.Write(ref counters.LastCompletionTick, now);
        Volatile.Write(ref counters.LastMsBits, BitConverter.DoubleToInt64Bits(elapsedMs));
        // 2.5 ms and 3.5 ms add 2500 and 3500 here, which Evidence divides back to an average of
        // 3.0 ms over two completions.
        Interlocked.Add(ref counters.TotalMsBits, (long)(elapsedMs * 1000));
    }

    public long RecordDrop(MediaStage stage, long frameId, string reason)
    {
        Stage counters = _stages[(int)stage];
        Interlocked.Increment(ref counters.Dropped);
        Volatile.Write(ref counters.LastDropFrameId, frameId);
        Volatile.Write(ref counters.LastDropReason, reason);
        // Returns this reason's count after the increment, starting at 1 the first time a reason
        // is seen.
        return counters.Reasons.AddOrUpdate(reason, 1, static (_, count) => count + 1);
    }

    public long DropsFor(MediaStage stage, string reason) =>
        _stages[(int)stage].Reasons.TryGetValue(reason, out long count) ? count : 0;

    public IReadOnlyDictionary<string, long> DropReasons(MediaStage stage) => _stages[(int)stage].Reasons;

    public MediaStageEvidence Evidence(MediaStage stage)
    {
        Stage counters = _stages[(int)stage];
        long started = Volatile.Read(ref counters.Started);
        long completed = Volatile.Read(ref counters.Completed);
        long totalBits = Interlocked.Read(ref counters.TotalMsBits);
        long completionTick = Volatile.Read(ref counters.LastCompletionTick);
        long startTick = Volatile.Read(ref counters.LastStartTick);
        long dropped = Volatile.Read(ref counters.Dropped);

        return new MediaStageEvidence(
            Stage: stage,
            Started: started,
            Completed: completed,
            Dropped: dropped,
            LastStartedFrameId: Volatile.Read(ref counters.LastStartedFrameId),
            LastCompletedFrameId: Volatile.Read(ref counters.LastCompletedFrameId),
            MillisecondsSinceLastStart: startTick == 0 ? null : Environment.TickCount64 - startTick,
            MillisecondsSinceLastCompletion: completionTick == 0 ? null : Environment.TickCount64 - completionTick,
            LastElapsedMs: BitConverter.Int64BitsToDouble(Volatile.Read(ref counters.LastMsBits)),
            AverageElapsedMs: completed > 0 ? totalBits / 1000d / completed : 0.0,
            LastDropFrameId: dropped <= 0 ? null : Volatile.Read(ref counters.LastDropFrameId),
            LastDropReason: dropped <= 0 ? null : Volatile.Read(ref counters.LastDropReason));
    }

    /// <summary>Grep-friendly one-line summary of every stage that did any work.</summary>
    public string Describe()
    {
        // Builds entries such as name:done=12@340/drop=2(reason@338)/15ms, joined by a comma and a
        // space and skipping stages without evidence; an empty string means no stage qualified.
        string text = string.Empty;
        foreach (MediaStage stage in Enum.GetValues<MediaStage>())
        {
            MediaStageEvidence evidence = Evidence(stage);
            if (!evidence.HasEvidence) continue;
            string name = stage.ToString().ToLowerInvariant();
            text += text.Length == 0
                ? $"{name}:done={evidence.Completed}@{evidence.LastCompletedFrameId}"
                : $", {name}:done={evidence.Completed}@{evidence.LastCompletedFrameId}";
            if (evidence.Dropped > 0)
                text += $"/drop={evidence.Dropped}({evidence.LastDropReason}@{evidence.LastDropFrameId})";
            if (evidence.MillisecondsSinceLastCompletion is { } quiet)
                text += $"/{quiet:F0}ms";
        }
        return text;
    }

    /// <summary>First stage, in pipeline order, that reports itself stalled past the threshold.</summary>
    public MediaStageEvidence? FirstStalledStage(double thresholdMs)
    {
        // Checks stages in the enum's value order, so a later stalled stage is returned only when
        // every earlier one passes.
        foreach (MediaStage stage in Enum.GetValues<MediaStage>())
        {
            MediaStageEvidence evidence = Evidence(stage);
            if (evidence.IsStalled(thresholdMs)) return evidence;
        }
        return null;
    }
}
