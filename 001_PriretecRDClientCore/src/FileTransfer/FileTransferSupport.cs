namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>What a drain achieved before the session closed.</summary>
public sealed record FileTransferDrainResult(TimeSpan Waited, int Drained, int Failed);

/// <summary>A send refused by an admission gate; the message is the gate's reason.</summary>
public sealed class FileTransferJobLimitException(string reason) : Exception(reason);

/// <summary>Receives the RTT and loss evidence of every ack that advanced a sender's front.</summary>
public interface IFileLinkObserver
{
    void ObserveAck(long ackedBytes, double minAckDelayMs);
    void ObserveLoss(int newlyAckedChunks, long retransmitsTotal);
}

/// <summary>Full local path for a tree-relative entry.</summary>
public delegate string FileTreePathResolver(string relativePath, bool isDirectory);
