using System;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// <para>
/// Consumer projection of link health. Callers that only need a yes/no answer should watch
/// <see cref="Quality"/>: a transition means reality changed. <see cref="Health"/> answers the
/// quieter question of whether any ordinary realtime or control traffic is inbound at
/// all, so a consumer can soften a reading it would otherwise turn into Poor.
/// </para>
/// </summary>
public sealed record QualitySnapshot(
    ConnectionQuality Quality,
    PathHealth Health,
    double SmoothedLossRate,
    double SmoothedRttMs,
    double? SmoothedJitterMs,
    double? SmoothedDeliveryRatio,
    double ThroughputBytesPerSecond,
    int InboundSilenceMs,
    DateTime LastChangeUtc,
    string DominantSignal,
    int UpdateCount,
    long TotalMessagesRecorded);
