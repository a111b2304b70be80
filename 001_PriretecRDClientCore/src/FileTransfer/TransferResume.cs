/*
 * Turns a measured link budget into chunk size, in-flight window bytes and acknowledgement, stall
 * and header-retry timeouts, and splits one window among concurrent senders. An unmeasured budget
 * always gets fixed fallback values. The window depends on the chosen chunk size, so chunk size
 * comes first. Two records carry the metadata of partial receives and sends.
 */
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// File-traffic capacity budget measured on the live responsive control path.
/// </summary>
public readonly record struct FileLinkBudget(
    long RateBps,
    double RttMs,
    double JitterMs = 0,
    double LossRatio = 0)
{
    /// <summary>
    /// Default has RateBps 0, so IsMeasured is false for it.
    /// </summary>
    public static FileLinkBudget Unmeasured => default;
    /// <summary>
    /// NaN or infinite RTT, jitter or loss, or non-positive rate or RTT, all count as unmeasured.
    /// </summary>
    public bool IsMeasured =>
        RateBps > 0
        && RttMs > 0
        && double.IsFinite(RttMs)
        && double.IsFinite(JitterMs)
        && JitterMs >= 0
        && double.IsFinite(LossRatio)
        && LossRatio >= 0;
}

/// <summary>Pure transfer window derivation. Every result depends
/// only on (FileLinkBudget, chunk_size, active_senders).</summary>
public static class FileWindowPolicy
{
    /// <summary>
    /// Chunks aim to take about 100 ms at the measured rate.
    /// </summary>
    public const int ChunkTargetMs = 100;
    public const int MinChunkBytes = 16 * 1024;
    public const int MaxChunkBytes = 128 * 1024;
    public const int UnmeasuredChunkBytes = 32 * 1024;
    public const int ChunksInFlightFloor = 4;
    public const int MinWindowBytes = 64 * 1024;
    public const int MaxWindowBytes = 32 * 1024 * 1024;
    public const int UnmeasuredWindowBytes = 512 * 1024;
    public const double WindowRttFactor = 1.5;
    public const int MinAckTimeoutMs = 1500;
    public const int MaxAckTimeoutMs = 20 * 1000;
    public const int UnmeasuredAckTimeoutMs = 8 * 1000;
    public const int AckRttFactor = 4;
    public const int MaxConcurrentSends = 3;
    /// <summary>The file lane's rate band, the clamp a lane probe is held to before sizing.</summary>
    public const long MinimumRateBps = 256_000;
    public const long MaximumRateBps = 20_000_000;

    /// <summary>Equal-share law: every active sender keeps its own
    /// window/N whenever that is at least two chunks, otherwise the smaller of
    /// the full window and two chunks. A jobFactor below 1.0 scales the result
    /// down (never below one chunk); 1.0 leaves it unchanged.</summary>
    public static int SharedWindowBytes(FileLinkBudget budget, int chunkBytes, int activeSenders)
        => SharedWindowBytes(budget, chunkBytes, activeSenders, 1.0);

    public static int SharedWindowBytes(FileLinkBudget budget, int chunkBytes, int activeSenders, double jobFactor)
    {
        var fullWindow = WindowBytes(budget, chunkBytes);
        // Zero or negative jobFactor gives no window at all.
        if (jobFactor <= 0) return 0;
        if (activeSenders <= 1)
            return jobFactor >= 1.0 ? fullWindow : Math.Max(chunkBytes, (int)(fullWindow * jobFactor));

        // Example: full window 184,320 and 3 senders gives 61,440 each. With chunk 24,576 the
        // floor is 49,152, so 3 senders keep their share. 5 senders would get 36,864, which is
        // raised to 49,152.
        var share = fullWindow / activeSenders;
        var minUsefulShare = Math.Max(chunkBytes, MinChunkBytes) * 2;
        var sharedWindow = share >= minUsefulShare
            ? share
            : Math.Min(fullWindow, minUsefulShare);
        // jobFactor 0.5 on 49,152 gives 24,576, never less than one chunk.
        return jobFactor >= 1.0 ? sharedWindow : Math.Max(chunkBytes, (int)(sharedWindow * jobFactor));
    }

    public static int ChunkSizeBytes(FileLinkBudget budget)
    {
        if (!budget.IsMeasured) return UnmeasuredChunkBytes;
        // Example: 2,000,000 bps gives 2e6 × 0.1 / 8 = 25,000 bytes. That is clamped, then rounded
        // down to 24 × 1024 = 24,576.
        var rateCeil = budget.RateBps * (ChunkTargetMs / 1000.0) / 8.0;
        // Loss of 10% or more forces the 16 KiB minimum, and loss of 3% or more caps chunks at 32
        // KiB.
        if (budget.LossRatio >= 0.10)
            rateCeil = MinChunkBytes;
        else if (budget.LossRatio >= 0.03)
            rateCeil = Math.Min(rateCeil, 32 * 1024);

        var byteChunk = Math.Clamp((int)rateCeil, MinChunkBytes, MaxChunkBytes);
        return Math.Max(MinChunkBytes, byteChunk / 1024 * 1024);
    }

    public static int WindowBytes(FileLinkBudget budget, int chunkBytes)
    {
        // The floor keeps at least four chunks, and at least 64 KiB, in flight.
        var lossChunksFloor = Math.Max(MinWindowBytes, Math.Max(chunkBytes, MinChunkBytes) * ChunksInFlightFloor);
        if (!budget.IsMeasured) return Math.Max(lossChunksFloor, UnmeasuredWindowBytes);
        // Bandwidth-delay product with 1.5× headroom. Example: 10 Mbps and 100 ms gives 187,500,
        // which is rounded down to 45 × 4096 = 184,320.
        var bdpBytes = budget.RateBps * (budget.RttMs / 1000.0) * WindowRttFactor / 8.0;
        var windowFloat = Math.Clamp(bdpBytes, lossChunksFloor, MaxWindowBytes);
        var window = (int)windowFloat;
        return Math.Max(lossChunksFloor, window / 4096 * 4096);
    }

    public static int AckTimeoutMs(FileLinkBudget budget)
    {
        if (!budget.IsMeasured) return UnmeasuredAckTimeoutMs;
        // Under 3% or more loss, jitter is weighted 1.5×.
        var jitterFactor = budget.LossRatio >= 0.03 ? WindowRttFactor : 1.0;
        // Example: RTT 100, jitter 20, loss 5% gives (100 + 30) × 4 = 520, which is raised to the
        // 1,500 ms floor.
        var raw = Math.Ceiling((budget.RttMs + budget.JitterMs * jitterFactor) * AckRttFactor);
        return (int)Math.Clamp(raw, MinAckTimeoutMs, MaxAckTimeoutMs);
    }

    public static int StallTimeoutMs(FileLinkBudget budget, int windowBytes)
    {
        var ackTimeoutMs = AckTimeoutMs(budget);
        // Unmeasured budgets give max(30,000, 3 × 8,000) = 30,000 ms.
        if (!budget.IsMeasured) return Math.Max(30 * 1000, ackTimeoutMs * 3);
        var transferRateBps = Network.FileQosPolicy.FileRateBps(budget.RateBps, true);
        // Time to drain a full window at the rate FileRateBps returns. The divisor is held at 1 or
        // above.
        var fullDrainMs = windowBytes * 8000.0 / Math.Max(1L, transferRateBps);
        return (int)Math.Clamp(ackTimeoutMs * 3 + fullDrainMs, 5000, 60 * 1000);
    }

    public static int HeaderRetryMs(FileLinkBudget budget)
    {
        if (!budget.IsMeasured) return 400;
        // One RTT plus jitter, rounded up and kept within 400 to 5,000 ms.
        var raw = Math.Ceiling(budget.RttMs + budget.JitterMs);
        return (int)Math.Clamp(raw, 400, 5 * 1000);
    }
}

public sealed record ResumableTransferInfo(
    Guid TransferId,
    string FileName,
    long FileSize,
    int ChunkSize,
    int TotalChunks,
    string Sha256,
    int ReceivedChunks,
    long AckedBytes,
    string PartPath,
    string JournalPath,
    DateTimeOffset LastWriteTimeUtc)
{
    /// <summary>
    /// 100L keeps the product in long range. The result truncates, so 7 of 9 chunks gives 77, and
    /// zero total chunks gives 0.
    /// </summary>
    public int ProgressPercent => TotalChunks == 0 ? 0 : (int)(100L * ReceivedChunks / TotalChunks);
}

public sealed record ResumableSendInfo(
    Guid FileId,
    string FileName,
    long FileSize,
    int ChunkSize,
    int TotalChunks,
    string Sha256,
    string SourcePath,
    DateTimeOffset LastWriteTimeUtc);
