/*
 * Turns transfer progress, byte counts, speeds and failure states into display strings. The
 * progress helpers route through Percent, which clamps to 0–100 and rounds to a whole number. A
 * pending transfer always shows zero progress whatever it reports. Sizes are scaled by 1024 with
 * invariant-culture formatting, so the output does not depend on the machine's locale.
 */
using System;
using System.Globalization;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Shared percentage/size/speed rules for the transfer details UI and file-drag overlay.
/// </summary>
public static class FileTransferDisplay
{
    /// <summary>
    /// A pending transfer has not been accepted yet, so its bar is forced to "0%" even if
    /// ProgressPercent already holds a value.
    /// </summary>
    public static string ProgressWidth(FileTransferState transfer) =>
        transfer.Status == FileTransferStatus.Pending ? "0%" : Percent(transfer.ProgressPercent);

    public static string ProgressWidth(ClipboardDownloadInfo download) => Percent(download.ProgressPercent);

    public static string PercentText(FileTransferState transfer) =>
        Percent(transfer.Status == FileTransferStatus.Pending ? 0 : transfer.ProgressPercent);

    public static string PercentText(ClipboardDownloadInfo download) => Percent(download.ProgressPercent);

    public static string Bytes(ulong bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
        // passes once and gives "1.5 KB", while 1023 stays "1023 B". Anything past the TB range
        // still shows as a large TB number.
        while (value >= 1024 && unit < units.Length - 1)
        {
            unit++;
            value /= 1024;
        }

        var number = value.ToString(unit == 0 ? "F0" : "F1", CultureInfo.InvariantCulture);
        // The non-breaking space keeps the number and its unit from being split across lines.
        return $"{number}\u00A0{units[unit]}";
    }

    public static string BytePair(ulong transferred, ulong total) => $"{Bytes(transferred)} / {Bytes(total)}";

    /// <summary>
    /// Zero or negative speeds show a dash. Otherwise the cast drops the fractional bytes before
    /// formatting.
    /// </summary>
    public static string Speed(double bytesPerSecond) =>
        bytesPerSecond <= 0 ? "—" : $"{Bytes((ulong)bytesPerSecond)}/s";

    /// <summary>
    /// What to show under a transfer before/without per-file progress arrives.
    /// A pending transfer is waiting on the other side (outgoing) or on the local user (incoming).
    /// </summary>
    public static string? NoticeText(FileTransferState transfer)
    {
        if (transfer.Status == FileTransferStatus.Pending)
        {
            return transfer.Direction == FileTransferDirection.Outgoing
                ? "در انتظار پاسخ طرف مقابل به اعلان انتقال…"
                : "در انتظار پذیرش شما";
        }

        if (transfer.Status != FileTransferStatus.Failed)
            return null;

        var message = transfer.ErrorMessage;
        // A failure message containing "never accepted" is swapped for a fixed localized notice.
        // Any other non-blank message is shown as it is, and a blank one falls back to a generic
        // notice.
        if (!string.IsNullOrEmpty(message) &&
            message.Contains("never accepted", StringComparison.OrdinalIgnoreCase))
        {
            return "طرف مقابل به اعلان انتقال پاسخ نداد — انتقال شروع نشد. اتصال را بررسی کنید و دوباره تلاش کنید.";
        }

        return string.IsNullOrWhiteSpace(message) ? "انتقال ناموفق بود." : message;
    }

    /// <summary>
    /// Out-of-range values are pinned, so 150 shows "100%" and -5 shows "0%". F0 rounds, so 49.6
    /// shows "50%".
    /// </summary>
    private static string Percent(double percent) =>
        Math.Clamp(percent, 0, 100).ToString("F0", CultureInfo.InvariantCulture) + "%";
}
