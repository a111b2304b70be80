namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Judges a snapshot of the session's transport <see cref="TransportHealth"/> and decides what the
/// active network path is worth: healthy, degraded, unstable, suspicious, dead or recovered.
///
/// Health is judged per direction: the inbound direction from received media or control datagrams, the
/// outbound direction from what the peer reports it delivers.
/// </summary>
public static partial class TransportHealthEvaluator
{
  /// <summary>Below this share of delivered media, the peer is considered to receive nothing from us.</summary>
  public const double PeerDeliveryFailureRatio = 0.05d;

  /// <summary>
  /// Classifies the current evidence. <paramref name="failedTicks"/> is how many consecutive failing
  /// evaluations the caller already holds for this transport; the returned <see cref="PathDecision.FailedTicks"/> is
  /// the caller's carry.  Ordering is significance: a local send failure outranks everything, a live
  /// return path is judged next, and media still arriving keeps a failing return path merely degraded.
  /// </summary>
  public static PathDecision Decide(TransportHealth h, EffectiveNetworkConfig net, int failedTicks, bool wasDemoted, int unstableTicks = 0)
  {
    var inbound = InboundDirection(h, net);
    var outbound = OutboundDirection(h, net);

    // Why the return path counts as dead, for the verdict's Reason.  The peer's word is enough when it
    // reports a dead path, or when it delivers almost none of the video we send.
    var peerReportsNoDelivery = h.PeerReportsDeadPath
      || (h.PeerDeliveryRatio is { } ratio && ratio < PeerDeliveryFailureRatio && h.VideoFramesSent > 0);
    // The reason tells an unanswered keepalive alone from one that also has inbound silence past
    // the grace period. Silence without a missed deadline reads inbound-silence. It is computed on
    // every call but used only on failing paths.
    var silenceSignal = h.KeepaliveDeadlineExceeded && h.InboundSilenceMs >= net.Fallback.InboundSilenceGraceMs
        ? "keepalive-silent"
        : h.KeepaliveDeadlineExceeded ? "keepalive-unanswered" : "inbound-silence";
    // A peer's no-delivery report outranks any silence signal as the stated reason.
    var failure = peerReportsNoDelivery ? "peer-reports-no-delivery" : silenceSignal;

    // A send failure is local and objective — the NIC is gone or the interface moved.
    if (h.ConsecutiveKeepaliveSendFailures >= net.KeepAlive.MaxConsecutiveSendFailures)
      return new PathDecision(PathVerdict.LocalSendFailure, "local-send-failure", 0, true, inbound, outbound);

    // Any one of these condemns the return path. Unstable RTT, jitter, loss or delivery alone
    // never does.
    var noLiveReturnPath = h.KeepaliveDeadlineExceeded
      || h.InboundSilenceMs >= net.Fallback.InboundSilenceGraceMs
      || peerReportsNoDelivery;
    // Every branch here returns zero failed ticks, so one live evaluation clears the failure
    // carry.
    if (!noLiveReturnPath)
    {
      // A stopped media stream on a live return path is degraded, never dead — a peer who stopped
      // sending is not a fallback case.
      if (MediaDirectionStopped(h, net))
        return new PathDecision(PathVerdict.Degraded, "video-stalled", 0, false, inbound, outbound, unstableTicks);
      // The return path answers again after a demotion.
      if (wasDemoted)
        return new PathDecision(PathVerdict.Recovered, "return-path-answered-again", 0, false, inbound, outbound);
      // Recovered above returns the default zero unstable carry. From here on the carry either
      // advances or decays.
      var unstableSignal = UnstableWindow(h, net);
      return unstableSignal is null
        ? new PathDecision(PathVerdict.Healthy, string.Empty, 0, false, inbound, outbound, ClearedUnstableWindow(h, unstableTicks))
        : FromUnstableWindow(
            unstableSignal, unstableTicks, net, inbound, outbound);
    }

    // While decoded media still arrives and the stall window has not run out, the impairment is
    // Degraded: it never demotes on its own. Only RequiredConsecutiveFailures consecutive failing
    // evaluations without media declare the path dead.
    if (h.MediaFramesReceived > 0 && h.MediaSilenceMs < net.Fallback.MediaStallMs)
    {
      // Media still arriving resets the failure carry to zero. The unstable window keeps counting,
      // under a Degraded verdict with the failure as reason.
      var unstableSignal = UnstableWindow(h, net);
      return unstableSignal is null
        ? new PathDecision(PathVerdict.Degraded, failure, 0, false, inbound, outbound, ClearedUnstableWindow(h, unstableTicks))
        : FromUnstableWindow(
            unstableSignal, unstableTicks, net, inbound, outbound, PathVerdict.Degraded, failure);
    }
    // A configured count of zero or less still needs one failing evaluation. With 3 required,
    // carry 0 and 1 give Suspicious with 1 and 2. Carry 2 gives Dead, which resets to zero and
    // acts.
    var required = Math.Max(1, net.Fallback.RequiredConsecutiveFailures);
    var ticks = failedTicks + 1;
    return ticks < required
      ? new PathDecision(PathVerdict.Suspicious, failure, ticks, false, inbound, outbound, unstableTicks)
      : new PathDecision(PathVerdict.Dead, failure, 0, true, inbound, outbound, unstableTicks);
  }

  /// <summary>
  /// Decays the unstable-window carry by one when the snapshot holds measured quality; otherwise the
  /// carry is kept as it is.
  /// </summary>
  private static int ClearedUnstableWindow(TransportHealth h, int unstableTicks) =>
    MeasuredQuality(h) ? Math.Max(0, unstableTicks - 1) : unstableTicks;

  /// <summary>
  /// The first threshold crossed wins, in RTT, jitter, loss, delivery order. Delivery only counts
  /// while we send media.
  /// </summary>
  private static string? UnstableWindow(TransportHealth h, EffectiveNetworkConfig net)
  {
    FallbackSettings fallback = net.Fallback;
    if (h.RttMs is { } rtt && rtt >= fallback.UnstableRttMs) return "unstable-rtt";
    if (h.JitterMs is { } jitter && jitter >= fallback.UnstableJitterMs) return "unstable-jitter";
    if (h.LossRate is { } loss && loss >= fallback.UnstableLossRate) return "unstable-loss";
    if (h.SendsMedia && h.PeerDeliveryRatio is { } delivered && delivered < fallback.UnstableDeliveryRatio) return "unstable-delivery";
    return null;
  }

  private static PathDecision FromUnstableWindow(
    string signal, int unstableTicks, EffectiveNetworkConfig net, LinkHealth inbound, LinkHealth outbound,
    PathVerdict whileCounting = PathVerdict.Healthy, string? whileCountingReason = null)
  {
    // With 2 required, carry 0 becomes 1 under the while-counting verdict. Carry 1 reaches 2,
    // which yields Unstable with ActOnPath and resets the carry to zero.
    var required = Math.Max(1, net.Fallback.RequiredConsecutiveUnstableWindows);
    var ticks = unstableTicks + 1;
    return ticks < required
      ? new PathDecision(whileCounting, whileCountingReason ?? signal, 0, false, inbound, outbound, ticks)
      : new PathDecision(PathVerdict.Unstable, signal, 0, true, inbound, outbound);
  }

  /// <summary>
  /// Judges the direction carrying media towards us. Without media, control datagrams decide: none yet
  /// is Unknown, a long silence is Silent. With media, a stalled datagram stream is Silent and a loss
  /// rate at the unstable threshold is Degraded.
  /// </summary>
  public static LinkHealth InboundDirection(TransportHealth h, EffectiveNetworkConfig net)
  {
    if (!h.ReceivesMedia)
      return h.ControlDatagramsReceived == 0
        ? LinkHealth.Unknown
        : h.ControlSilenceMs >= net.Fallback.InboundSilenceGraceMs ? LinkHealth.Silent : LinkHealth.Delivering;

    // A stalled datagram stream outranks loss.
    if (h.MediaDatagramSilenceMs >= net.Fallback.MediaStallMs) return LinkHealth.Silent;
    return h.LossRate is { } loss && loss >= net.Fallback.UnstableLossRate
        ? LinkHealth.Degraded
        : LinkHealth.Delivering;
  }

  /// <summary>
  /// The direction the peer must be receiving. Not sending video is Unknown; a peer-reported dead path
  /// is Silent; otherwise the peer's delivery ratio decides between Silent, Degraded and Delivering.
  /// </summary>
  public static LinkHealth OutboundDirection(TransportHealth h, EffectiveNetworkConfig net)
  {
    if (!h.SendsMedia || h.VideoFramesSent == 0) return LinkHealth.Unknown;
    if (h.PeerReportsDeadPath) return LinkHealth.Silent;
    // Sending video without a peer report yet stays Unknown rather than failing.
    if (h.PeerDeliveryRatio is not { } ratio) return LinkHealth.Unknown;
    if (ratio < PeerDeliveryFailureRatio) return LinkHealth.Silent;
    return ratio < net.Fallback.UnstableDeliveryRatio ? LinkHealth.Degraded : LinkHealth.Delivering;
  }

  private static bool MediaDirectionStopped(TransportHealth h, EffectiveNetworkConfig net) =>
    h.ReceivesMedia && h.MediaDatagramSilenceMs >= net.Fallback.MediaStallMs;
}
