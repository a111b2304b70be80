using System;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The rate the relay media path is paced at.
/// </summary>
/// <remarks>
/// The measured rate is given headroom and never falls below a floor; a
/// token bucket with a short burst allowance decides how long a write waits.
/// </remarks>
public static class RelayPacingPolicy
{
    /// <summary>Floor of the budget.</summary>
    public const long MinBytesPerSecond = 50_000;

    /// <summary>Multiplier applied over the measured rate.</summary>
    public const double Headroom = 1.15;

    /// <summary>Burst allowance, in seconds of the paced rate.</summary>
    public const double BurstSeconds = 0.25;

    /// <summary>Ceiling of the backoff taken after a transient socket
    /// failure.</summary>
    public const int MaxBackoffMs = 250;

    /// <summary>The sustained rate for a measured rate, never below the
    /// floor.</summary>
    public static long RateBps(long measuredBytesPerSecond)
        => Math.Max(MinBytesPerSecond,
            (long)(Math.Max(0, measuredBytesPerSecond) * Headroom));

    /// <summary>Burst allowance for a rate.</summary>
    public static long BurstBytes(long rateBps)
        => (long)(rateBps * BurstSeconds);

    /// <summary>How long the writer backs off after transient socket
    /// pressure: doubling from 5 ms, capped at <see cref="MaxBackoffMs"/>.</summary>
    public static int BackoffMs(int consecutiveFailures)
        => consecutiveFailures <= 0
            ? 0
            : (int)Math.Min(MaxBackoffMs, 5L << Math.Min(consecutiveFailures - 1, 7));

    /// <summary>
    /// Time until <paramref name="bytes"/> fit the bucket, given the tokens
    /// on hand. Zero when it already fits.
    /// </summary>
    public static long WaitMs(double tokens, long bytes, long rateBps)
    {
        // A rate of zero or less means unpaced, so the write never waits. Tokens may be
        // fractional.
        if (rateBps <= 0 || bytes <= tokens)
            return 0;
        var deficit = bytes - tokens;
        // For example, a 30,000-byte deficit at 60,000 B/s is 500 ms.
        var ms = deficit * 1000d / rateBps;
        // Rounded up so a write does not wake before its tokens exist.
        return ms <= 0 ? 0 : (long)Math.Ceiling(ms);
    }
}
