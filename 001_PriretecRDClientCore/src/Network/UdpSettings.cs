/*
 * Holds settable UDP transport tuning values as a record, covering fragment payload size, receive
 * buffer size, FEC loss and delivery thresholds, and reassembly timeouts and limits.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed record UdpSettings
{
    public int MaxFragmentPayload { get; set; } = 1100;
    /// <summary>
    /// Two mebibytes: 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    public int ReceiveBufferBytes { get; set; } = 2 * 1024 * 1024;
    public int EndpointDriftGraceMs { get; set; } = 5000;
    public double FecScaleFactor { get; set; } = 1.30;
    public int FecMinFragments { get; set; } = 3;
    public double FecHeavyLossRate { get; set; } = 0.10;
    public double FecMediumLossRate { get; set; } = 0.025;
    public double FecHeavyDeliveryRatio { get; set; } = 0.50;
    public double FecMediumDeliveryRatio { get; set; } = 0.90;
    public int FecCongestionQueueDelayMs { get; set; } = 250;
    public double FecMaxOverheadRatio { get; set; } = 0.40;
    public int ReassemblyMinTimeoutMs { get; set; } = 2000;
    public int ReassemblyMaxTimeoutMs { get; set; } = 6000;
    public int ReassemblyMaxBuffers { get; set; } = 512;
    /// <summary>
    /// The L suffix makes the product a long; 64 MiB is 67,108,864 bytes.
    /// </summary>
    public long ReassemblyMaxBufferedBytes { get; set; } = 64L * 1024 * 1024;
}
