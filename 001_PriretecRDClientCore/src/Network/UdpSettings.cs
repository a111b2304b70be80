namespace Priretec.RD.Client.Core.Network;

public sealed record UdpSettings
{
    public int MaxFragmentPayload { get; init; } = 1100;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes (2 MiB).
    /// </summary>
    public int ReceiveBufferBytes { get; init; } = 2 * 1024 * 1024;
    public int EndpointDriftGraceMs { get; init; } = 5000;
    public double FecScaleFactor { get; init; } = 1.30;
    public int FecMinFragments { get; init; } = 3;
    public double FecHeavyLossRate { get; init; } = 0.10;
    public double FecMediumLossRate { get; init; } = 0.025;
    public double FecHeavyDeliveryRatio { get; init; } = 0.50;
    public double FecMediumDeliveryRatio { get; init; } = 0.90;
    public int FecCongestionQueueDelayMs { get; init; } = 250;
    public double FecMaxOverheadRatio { get; init; } = 0.40;
    public int ReassemblyMinTimeoutMs { get; init; } = 2000;
    public int ReassemblyMaxTimeoutMs { get; init; } = 6000;
    public int ReassemblyMaxBuffers { get; init; } = 512;
    /// <summary>
    /// 64 MiB (67,108,864 bytes) shared by up to 512 buffers averages 128 KiB each when all are
    /// full.
    /// </summary>
    public long ReassemblyMaxBufferedBytes { get; init; } = 64L * 1024 * 1024;
}
