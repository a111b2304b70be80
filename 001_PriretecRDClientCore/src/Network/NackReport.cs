namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Counters of repair requests sent, answered, retransmitted, unanswered, received and refused.
/// </summary>
public sealed record NackReport(
    long RepairsRequested,
    long RepairsAnswered,
    long Retransmitted,
    long Unanswered,
    long RequestsReceived,
    long RepairsRefused)
{
    /// <summary>True when a repair request was sent or received.</summary>
    public bool HasEvidence => RepairsRequested > 0L || RequestsReceived > 0L;

    /// <summary>True when at least one request was answered.</summary>
    public bool RepairedAnything => RepairsAnswered > 0L;

    /// <summary>
    /// Prints one space-separated line of key=value pairs, with refused moved up after answered,
    /// e.g. "sent=3 answered=2 refused=0 retransmitted=2 unanswered=1 received=0".
    /// </summary>
    public override string ToString()
        => $"sent={RepairsRequested} answered={RepairsAnswered} refused={RepairsRefused} " +
           $"retransmitted={Retransmitted} unanswered={Unanswered} received={RequestsReceived}";
}
