/*
 * Groups recovery tunables with defaults in a mutable record whose equality compares all six
 * values.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed record RecoverySettings
{
    public bool AutomaticP2PRecovery { get; set; } = true;
    public int CheckIntervalMs { get; set; } = 20000;
    public int MinStablePeriodMs { get; set; } = 15000;
    public int BackoffBaseMs { get; set; } = 5000;
    public int BackoffMaxMs { get; set; } = 180000;
    public int MaxAttemptsPerWindow { get; set; } = 6;
}
