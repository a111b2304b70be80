/*
 * Immutable snapshot of one clipboard-file download, whose computed properties derive progress,
 * remaining time and the allowed pause, resume and cancel actions from the stored state.
 */
namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// A clipboard-file download as the UI sees it: progress, speed, ETA, final
/// status.
/// </summary>
public sealed record ClipboardDownloadInfo(
    Guid DownloadId,
    int FileIndex,
    string FileName,
    long TotalBytes,
    long BytesWritten,
    ClipboardDownloadState State,
    string? DestinationPath,
    string? Message,
    bool ResumedFromDisk,
    double SpeedBytesPerSecond = 0)
{
    /// <summary>
    /// For example, 250 of 1000 bytes gives 25; a zero or negative total gives 0.
    /// </summary>
    public double ProgressPercent => TotalBytes <= 0 ? 0 : Math.Clamp(BytesWritten * 100.0 / TotalBytes, 0, 100);

    /// <summary>
    /// 750 bytes left at 150 bytes per second gives 5 seconds; the value is null unless the
    /// download is running with a positive speed.
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining =>
        State == ClipboardDownloadState.Downloading
        && SpeedBytesPerSecond > 0
        && BytesWritten < TotalBytes
            ? TimeSpan.FromSeconds((TotalBytes - BytesWritten) / SpeedBytesPerSecond)
            : null;

    public bool IsRunning => State is ClipboardDownloadState.Sending or ClipboardDownloadState.Downloading;

    public bool CanPause => IsRunning;

    public bool CanResume => State == ClipboardDownloadState.Paused;

    public bool CanCancel => State != ClipboardDownloadState.Completed;
}
