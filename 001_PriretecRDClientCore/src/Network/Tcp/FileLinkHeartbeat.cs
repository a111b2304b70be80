/*
 * Tracks whether the peer on a file link is still alive. ObserveInbound and ObservePong record the
 * last inbound tick and, from echoed ping timestamps, a smoothed round-trip time. BudgetMs,
 * IsQuiet, IsSilent and IsExpired compare elapsed ticks against the active Liveness profile.
 * Callers pass ticks on the same millisecond clock as Environment.TickCount64, which the
 * constructor uses for the start tick.
 */
using System;
using System.Buffers.Binary;

namespace Priretec.RD.Client.Core.Network.Tcp;

public sealed class FileLinkHeartbeat
{
    public readonly record struct Liveness(int PingIntervalMs, int MinBudgetMs, int StartupGraceMs);

    public static readonly Liveness Direct = new(PingIntervalMs: 500, MinBudgetMs: 2_000, StartupGraceMs: 10_000);

    public static readonly Liveness DirectWan = new(PingIntervalMs: 1_000, MinBudgetMs: 5_000, StartupGraceMs: 10_000);

    public static readonly Liveness Relay = new(PingIntervalMs: 5_000, MinBudgetMs: 20_000, StartupGraceMs: 30_000);

    public static readonly Liveness RelaySettled = new(PingIntervalMs: 1_000, MinBudgetMs: 8_000, StartupGraceMs: 30_000);

    public const double RttMultiplier = 3.0;
    public const int MinMissedPings = 3;

    public int PingIntervalMs => Effective.PingIntervalMs;

    private readonly Liveness _liveness;
    private double _rttMs = double.NaN;
    private long _lastInboundTick;
    private readonly Liveness? _settled;
    private readonly long _channelStartedTick;
    private long _heard;

    public FileLinkHeartbeat(Liveness? liveness = null)
    {
        _liveness = liveness ?? Direct;
        // Only a Relay profile, matched by record value equality, gets a settled profile.
        // Effective switches to RelaySettled's faster pings and tighter budget once the peer has
        // been heard.
        _settled = _liveness == Relay ? RelaySettled : null;
        _channelStartedTick = Environment.TickCount64;
        _lastInboundTick = _channelStartedTick;
    }

    private Liveness Effective => _settled is { } settled && HasHeardFromPeer ? settled : _liveness;

    public double RttMs => _rttMs;

    public long LastInboundTick => System.Threading.Volatile.Read(ref _lastInboundTick);

    /// <summary>
    /// Takes the largest of the profile minimum, three ping intervals and three times the smoothed
    /// RTT; the RTT term is 0 before any pong. For Direct with an RTT of 1000 ms: max(2000, 1500,
    /// 3000) = 3000 ms.
    /// </summary>
    public int BudgetMs => Math.Max(Math.Max(Effective.MinBudgetMs, MinMissedPings * Effective.PingIntervalMs),
        double.IsNaN(_rttMs) ? 0 : (int)Math.Ceiling(_rttMs * RttMultiplier));

    /// <summary>
    /// True in the gap after one ping interval has passed with nothing inbound, but before the link
    /// counts as silent.
    /// </summary>
    public bool IsQuiet(long nowTick) =>
        HasHeardFromPeer && nowTick - LastInboundTick > Effective.PingIntervalMs && !IsSilent(nowTick);

    public bool HasHeardFromPeer => System.Threading.Volatile.Read(ref _heard) != 0;

    public void ObserveInbound(long nowTick)
    {
        System.Threading.Volatile.Write(ref _lastInboundTick, nowTick);
        System.Threading.Volatile.Write(ref _heard, 1);
    }

    /// <summary>
    /// Before anything arrives, expiry uses the base profile's startup grace counted from
    /// channelStartedTick (30000 ms for Relay); after that it is the silence budget.
    /// </summary>
    public bool IsExpired(long nowTick, long channelStartedTick) =>
        HasHeardFromPeer ? IsSilent(nowTick) : nowTick - channelStartedTick > _liveness.StartupGraceMs;

    public bool IsExpired(long nowTick) => IsExpired(nowTick, _channelStartedTick);

    public void ObservePong(ReadOnlySpan<byte> payload, long nowTick)
    {
        // Even a short or malformed pong counts as inbound traffic.
        ObserveInbound(nowTick);

        if (payload.Length < 8)
        {
            return;
        }

        // The payload echoes the tick written by PingPayload, so the difference is the round trip;
        // a negative sample is dropped.
        var sample = nowTick - BinaryPrimitives.ReadInt64BigEndian(payload);
        if (sample < 0)
        {
            return;
        }

        // The first sample is taken as is, and later ones are blended 70/30: samples of 100 then
        // 200 give 130.
        _rttMs = double.IsNaN(_rttMs) ? sample : _rttMs * 0.7 + sample * 0.3;
    }

    public bool IsSilent(long nowTick) => nowTick - LastInboundTick > BudgetMs;

    public static byte[] PingPayload(long nowTick)
    {
        var payload = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(payload, nowTick);
        return payload;
    }
}
