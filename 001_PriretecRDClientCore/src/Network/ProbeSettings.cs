namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Defaults require 6 echoes from a burst of 8 packets of 900 bytes, a 75% return.
/// </summary>
public sealed record ProbeSettings
{
    public int CandidateTimeoutMs { get; init; } = 1500;
    public int CapacityProbeRungTimeoutMs { get; init; } = 410;
    public int BurstPacketSize { get; init; } = 900;
    public int BurstPacketCount { get; init; } = 8;
    public int BurstRequiredEchoes { get; init; } = 6;
    public int RequiredSuccessSamples { get; init; } = 2;
    public bool BidirectionalValidation { get; init; } = true;
    public bool MediaBasedValidation { get; init; } = true;
}
