namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Where a transfer stands. The App names some values differently; the aliases share their
/// values, and ToString gives the first name.
/// </summary>
public enum FileTransferStatus
{
    Pending,
    InProgress,
    Reconnecting,
    Completed,
    Failed,
    Rejected,
    Cancelled,
    Skipped,
    PendingApproval = Pending,
    Transferring = InProgress,
    Verifying = InProgress,
    Paused = Reconnecting,
    Disconnected = Reconnecting,
    Expired = Failed,
}

/// <summary>The step a transfer's pump or assembly is in.</summary>
public enum FileTransferPhase
{
    Pending,
    Queued,
    Sending,
    AwaitingAck,
    Verifying,
    Committing,
    Done,
}

/// <summary>Which side of the transfer this end is; the App's other names are aliases.</summary>
public enum FileTransferDirection
{
    Sending,
    Receiving,
    Outgoing = Sending,
    Upload = Sending,
    Incoming = Receiving,
    Receive = Receiving,
}

/// <summary>What an accept does when the destination already exists.</summary>
public enum DuplicatePolicy
{
    Rename,
    Skip,
    Overwrite,
}

/// <summary>What the assembler did with one chunk.</summary>
public enum ChunkAcceptResult
{
    Accepted,
    Duplicate,
    Rejected,
}

/// <summary>A clipboard-file download's state; the dialog's "Requested" is the waiting state.</summary>
public enum ClipboardDownloadState
{
    Waiting,
    Sending,
    Downloading,
    Paused,
    Completed,
    Failed,
    Cancelled,
    Requested = Waiting,
}
