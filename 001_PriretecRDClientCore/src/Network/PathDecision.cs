namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The outcome of one evaluation of a transport's health: the verdict, why, the carried failure and
/// unstable-window counts, whether the caller should act on the path, and the judged direction health.
/// </summary>
public readonly record struct PathDecision(
  PathVerdict Verdict,
  string Reason,
  int FailedTicks,
  bool ActOnPath,
  LinkHealth Inbound = LinkHealth.Unknown,
  LinkHealth Outbound = LinkHealth.Unknown,
  int UnstableTicks = 0);
