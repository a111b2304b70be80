using System;
using System.IO;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Owns stale scratch cleanup for file transfers.
///
/// Incoming and outgoing scratch files live in per-direction temp directories.
/// Scratch older than <see cref="DefaultMaxAge"/> (seven days by default) is
/// eligible for removal.
/// </summary>
public static class FileTransferScratch
{
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Both directions share one "Priretec.RD" root under the system temp path, so cleanup for
    /// either stays inside that root.
    /// </summary>
    public static string IncomingDirectory => Path.Combine(Path.GetTempPath(), "Priretec.RD", "incoming");
    public static string OutgoingDirectory => Path.Combine(Path.GetTempPath(), "Priretec.RD", "outgoing");

    public readonly record struct SweepResult(
        int OrphanParts,
        int OrphanJournals,
        int ExpiredPairs,
        int StaleOffers,
        long BytesReclaimed)
    {
        /// <summary>
        /// Counts files only; BytesReclaimed is a size, so it is left out of the sum.
        /// </summary>
        public int Total => OrphanParts + OrphanJournals + ExpiredPairs + StaleOffers;
        public override string ToString()
            => $"orphanPart={OrphanParts} orphanJournal={OrphanJournals} expiredPair={ExpiredPairs} staleOffer={StaleOffers} bytes={BytesReclaimed}";
    }

    private static long TryDelete(string path, out bool deleted)
    {
        // The length is read before deleting because it cannot be read afterwards. If that read
        // fails, a successful delete reports 0 bytes.
        long reclaimed = 0;
        deleted = false;
        try { reclaimed = new FileInfo(path).Length; }
        catch { }

        try
        {
            File.Delete(path);
            // File.Delete does not throw for a missing file, so success is judged by the file
            // being gone. Only then are the bytes counted.
            deleted = !File.Exists(path);
            return deleted ? reclaimed : 0;
        }
        catch { return 0; }
    }
}
