namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Describes what happened to the active network path: the layer it came from, the layer it is on now,
/// and why.
/// </summary>
/// <param name="MoveCode">A stable code for the move.  Null when the producer did not carry it.</param>
/// <param name="EvidenceCode">A stable code naming the link evidence behind the move.  Null when the producer did not carry it.</param>
public readonly record struct PathMove(
  TransportLayer From,
  TransportLayer To,
  string Reason,
  string? MoveCode = null,
  string? EvidenceCode = null)
{
  /// <summary>True when the path actually moved to a different layer.</summary>
  public bool IsMove => From != To;

  /// <summary>True when both the source and target layers are one of the UDP-based layers.</summary>
  public bool SameSocketMove =>
    From is TransportLayer.DirectUdp or TransportLayer.UdpShoulder or TransportLayer.TurnRelay &&
    To is TransportLayer.DirectUdp or TransportLayer.UdpShoulder or TransportLayer.TurnRelay;

  /// <summary>
  /// A non-move still carries its reason, so a path that stays is reported with why it stayed.
  /// </summary>
  public override string ToString() => IsMove ? $"{From} → {To} ({Reason})" : $"stays on {From} ({Reason})";
}
