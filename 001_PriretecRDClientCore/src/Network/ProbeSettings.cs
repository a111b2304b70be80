/*
 * Holds settable probe tuning values as a record, with defaults for timeouts in milliseconds,
 * burst packet size and counts, and two validation flags.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed record ProbeSettings
{
    public int CandidateTimeoutMs { get; set; } = 1500;
    public int CapacityProbeRungTimeoutMs { get; set; } = 410;
    public int BurstPacketSize { get; set; } = 900;
    public int BurstPacketCount { get; set; } = 8;
    public int BurstRequiredEchoes { get; set; } = 6;
    public int RequiredSuccessSamples { get; set; } = 2;
    public bool BidirectionalValidation { get; set; } = true;
    public bool MediaBasedValidation { get; set; } = true;
}
