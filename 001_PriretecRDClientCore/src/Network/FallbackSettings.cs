/*
 * Holds fallback thresholds and timings with their defaults in one record. Because the properties
 * use set rather than init, values can change after construction. Record equality compares every
 * property, and with expressions produce altered copies.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed record FallbackSettings
{
    public bool AutomaticRelayFallback { get; set; } = true;
    public int InboundSilenceGraceMs { get; set; } = 8000;
    public int MediaStallMs { get; set; } = 7000;
    public int StallNoticeMs { get; set; } = 2000;
    public int RelayStallNoticeMs { get; set; } = 12000;
    public int MediaRecoveryGraceMs { get; set; } = 30000;
    public int AckIntervalMs { get; set; } = 5000;
    public int FirstFrameAckTimeoutMs { get; set; } = 5000;
    public int RelayMediaHoldMs { get; set; } = 3000;
    public int PathSwitchConfirmSettleMs { get; set; } = 300;
    public int PathSwitchDwellMs { get; set; } = 3000;
    /// <summary>
    /// This is a plain integer multiplier, unlike the millisecond-suffixed settings around it.
    /// </summary>
    public int AckRttFactor { get; set; } = 8;
    public int StallNoticeRepeatMs { get; set; } = 30000;
    public int FailureToSwitchBudgetMs { get; set; } = 5000;
    public int RequiredConsecutiveFailures { get; set; } = 2;
    public int RelayStandbyKeepMs { get; set; } = 120000;
    public int UnstableRttMs { get; set; } = 250;
    public int UnstableJitterMs { get; set; } = 80;
    /// <summary>
    /// This and the next setting are doubles holding fractions, 0.1 and 0.5 by default.
    /// </summary>
    public double UnstableLossRate { get; set; } = 0.1;
    public double UnstableDeliveryRatio { get; set; } = 0.5;
    public int RequiredConsecutiveUnstableWindows { get; set; } = 3;
    public int MinimumActiveDurationMs { get; set; } = 15000;
}
