namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Token bucket for one paced lane of the UDP backend. Tokens refill at the rate and are capped at
/// the burst allowance; a write takes its bytes at once and waits out the deficit, so writes that
/// follow it queue behind the debt.
/// </summary>
public sealed class MediaPaceBucket
{
    private double _tokens;
    private long _lastTick;

    /// <summary>Milliseconds the caller waits before sending <paramref name="bytes"/>; the caller holds the lane's lock.</summary>
    public long ReserveWaitMs(int bytes, long rateBytesPerSecond, long nowTick)
    {
        double burst = Math.Max(bytes, RelayPacingPolicy.BurstBytes(rateBytesPerSecond));
        // The first write finds a full bucket; a clock stepping back adds nothing.
        _tokens = _lastTick == 0 ? burst
            : Math.Min(burst, _tokens + Math.Max(0, nowTick - _lastTick) * rateBytesPerSecond / 1000.0);
        _lastTick = nowTick;
        long wait = RelayPacingPolicy.WaitMs(_tokens, bytes, rateBytesPerSecond);
        _tokens -= bytes;
        return wait;
    }
}
