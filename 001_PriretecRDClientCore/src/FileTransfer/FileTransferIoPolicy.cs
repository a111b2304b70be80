/*
 * Decides whether an exception means the storage is out of space and wraps such errors in
 * FileTransferDiskFullException. IsDiskFull checks each exception in the inner chain in three
 * ways: the low 16 bits of HResult, the native code of a Win32Exception, and the message text.
 * Wrap tags the message with DiskFullReason and keeps the original exception as the inner one, so
 * callers can match on the reason prefix.
 */
using System;
using System.IO;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Thrown when file-transfer I/O fails because the storage is full.
/// </summary>
public sealed class FileTransferDiskFullException : IOException
{
    public FileTransferDiskFullException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

internal static class FileTransferIoPolicy
{
    public const string DiskFullReason = "Failed_DiskFull";
    private const int ErrorDiskFull = 112;
    private const int EnoSpc = 28;

    public static bool IsDiskFull(Exception error)
    {
        // Walks from the outer exception inward and returns at the first level where any check
        // matches. A disk-full cause buried in an inner exception is still found.
        for (var current = error; current is not null; current = current.InnerException)
        {
            // .NET I/O exceptions may carry POSIX ENOSPC/28 or
            // Windows ERROR_DISK_FULL/112 in the low 16 bits of HResult.
            switch (unchecked((uint)(current.HResult & 0xFFFF)))
            {
                case EnoSpc:
                case ErrorDiskFull:
                    return true;
            }

            if (current is System.ComponentModel.Win32Exception native)
            {
                switch (native.NativeErrorCode)
                {
                    case EnoSpc:
                    case ErrorDiskFull:
                        return true;
                }
            }

            // This last check only matches these English phrases, so a localized message that
            // lacks them will not be recognized here.
            if (current.Message.Contains("no space left", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("disk is full", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The prefix is added only once. "x" becomes "Failed_DiskFull: x", and passing that result
    /// through again leaves it unchanged.
    /// </summary>
    public static string DiskFullMessage(Exception error) =>
        error.Message.StartsWith(DiskFullReason, StringComparison.Ordinal)
            ? error.Message
            : $"{DiskFullReason}: {error.Message}";

    public static FileTransferDiskFullException Wrap(Exception error) =>
        new(DiskFullMessage(error), error);
}
