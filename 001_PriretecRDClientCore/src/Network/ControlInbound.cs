namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The three numbers a reliable inbound frame carries once unwrapped: its own sequence
/// (<c>cseq</c>) and its identifier (<c>cid</c>, <see cref="ControlEnvelope.NoId"/> when absent),
/// plus any <c>ack</c> the frame itself confirms (same sentinel).
/// </summary>
public readonly record struct ControlInbound(long Seq, long Id, long AckFor);
