namespace Priretec.RD.Client.Core.Network;

/// <summary>What ControlChannel.NoteInbound found an inbound control message to be.</summary>
public enum ControlVerdict { Deliver, Duplicate, Unsequenced }

/// <summary>
/// Retry timing for confirmed control messages: exponential backoff from the measured
/// retransmit timeout, and a total budget that still leaves room for every attempt on a slow path.
/// </summary>
public static class ControlRetryPolicy
{
    /// <summary>
    /// Delay before attempt <paramref name="attempt"/>+1: the RTO (or the first-retry delay while no
    /// RTO is measured) doubled per earlier attempt, capped at the maximum. A finite
    /// <paramref name="jitter"/> in [0,1) shortens the delay by up to half; NaN means none.
    /// </summary>
    public static long DelayMs(int attempt, long rtoMs, long firstRetryMs, long maxRetryMs, double jitter)
    {
        var baseMs = rtoMs > 0 ? rtoMs : firstRetryMs;
        var shift = Math.Clamp(attempt - 1, 0, 20);
        var delay = Math.Min(maxRetryMs, baseMs << shift);
        return double.IsFinite(jitter) ? delay - (long)(delay * Math.Clamp(jitter, 0, 1) / 2) : delay;
    }

    /// <summary>The configured budget, stretched when the RTO alone would spend it before the last attempt.</summary>
    public static long BudgetMs(long totalBudgetMs, long rtoMs, int maxAttempts) =>
        Math.Max(totalBudgetMs, rtoMs * maxAttempts);
}
