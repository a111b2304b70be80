namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Header-free, rate-based packet pacing: how long the send loop waits after a
/// datagram so the next one respects the measured capacity.
/// </summary>
/// <remarks>
/// Wire framing is applied by the caller, which knows the address family.
/// </remarks>
public static class PacketPacing
{
    /// <summary>
    /// Pacing aims for this much standing queue delay at most.
    /// </summary>
    public const int QueueDelayBudgetMs = 60;

    /// <summary>
    /// Hard ceiling on one datagram's transmit slice.
    /// </summary>
    public const int MaxDatagramTransmitMs = 1000;

    /// <summary>
    /// How long, at the given capacity, the wire should take to carry
    /// `wireBytes`. Returns (0, true) when there is no usable capacity or no
    /// bytes, (1, true) when the slice is at most 1 ms, and
    /// (MaxDatagramTransmitMs, false) when the slice exceeds that ceiling.
    /// </summary>
    public static (int WaitMs, bool Paced) WaitFor(double bytesPerSecond, int wireBytes)
    {
        // No measured capacity or nothing to send means no wait.
        if (bytesPerSecond <= 0 || !(wireBytes > 0)) return (0, true);
        // E.g. 1200 bytes at 600 000 B/s takes 2 ms. At 1000 B/s it would take 1200 ms, which is
        // clamped to 1000 and reported as not paced.
        var ms = wireBytes / bytesPerSecond * 1000.0;
        // Slices of 1 ms or less still wait 1 ms, the smallest whole delay.
        if (ms <= 1.0) return (1, true);
        var clamped = (int)Math.Ceiling(ms);
        return clamped <= MaxDatagramTransmitMs ? (clamped, true) : (MaxDatagramTransmitMs, false);
    }
}
