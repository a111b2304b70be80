namespace Priretec.RD.Client.Core.Network;

public static partial class TransportHealthEvaluator
{
  /// <summary>
  /// True when the snapshot holds any of the quality figures UnstableWindow judges, so a calm
  /// reading can count against the unstable carry; a snapshot without them proves nothing.
  /// </summary>
  private static bool MeasuredQuality(TransportHealth h) =>
    h.RttMs.HasValue || h.JitterMs.HasValue || h.LossRate.HasValue || (h.SendsMedia && h.PeerDeliveryRatio.HasValue);
}
