/*
 * Computes per-session relay byte rates, burst sizes and pacing delays. EffectiveRate picks a
 * rate, BurstBytes sizes the allowance for that rate, and WaitMs turns a byte shortfall into a
 * delay.
 */
namespace Priretec.RD.Common.Protocol;

/// <summary>
/// Bandwidth allocation policy for relay endpoints.
/// </summary>
public static class RelayFairnessPolicy
{
    public const long DefaultPerSessionBytesPerSecond = 4 * 1024 * 1024;
    public const long DefaultAggregateBytesPerSecond = 32 * 1024 * 1024;
    public const long MinShareBytesPerSecond = 256 * 1024;

    /// <summary>
    /// With defaults and 16 sessions: 32 MiB / 16 = 2 MiB, inside [256 KiB, 4 MiB]. With 200
    /// sessions the share (~164 KiB) is raised to 256 KiB.
    /// </summary>
    public static long EffectiveRate(long perSessionBytesPerSecond, long aggregateBytesPerSecond, int activeSessions)
    {
        var cap = Math.Max(1, perSessionBytesPerSecond);
        if (activeSessions <= 1)
            return cap;
        var share = Math.Max(0, aggregateBytesPerSecond) / Math.Max(1, activeSessions);
        // The lower bound is capped at cap so Math.Clamp never gets min > max when the per-session
        // cap is below 256 KiB.
        return Math.Clamp(share, Math.Min(MinShareBytesPerSecond, cap), cap);
    }

    /// <summary>
    /// At least 64 KiB, otherwise a quarter second of traffic: 4 MiB/s gives 1 MiB.
    /// </summary>
    public static long BurstBytes(long rateBytesPerSecond) =>
        Math.Max(64 * 1024, Math.Max(1, rateBytesPerSecond) / 4);

    public static int WaitMs(double availableTokens, int bytes, long rateBytesPerSecond, int maxWaitMs = 1000)
    {
        if (bytes <= 0 || rateBytesPerSecond <= 0)
            return 0;
        var needed = bytes - availableTokens;
        if (needed <= 0)
            return 0;
        // 16384 bytes at 4 MiB/s with no tokens gives ~3.9, truncated to 3 after clamping.
        var waitMs = needed * 1000 / rateBytesPerSecond;
        return (int)Math.Clamp(waitMs, 1, Math.Max(1, maxWaitMs));
    }
}
