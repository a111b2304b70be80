/*
 * Scans the scratch directories for transfers that can be picked up again after a restart. An
 * incoming entry pairs a .journal with the .part of the same name. An outgoing entry pairs an
 * .offer file with a .source record that holds the full path of the file being sent, and it is
 * listed only while that file still exists. RememberSource and ForgetSend write and remove that
 * record around a send.
 */
using System.Numerics;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// What survives a restart: incoming assemblies (journal beside its .part) and outgoing offers
/// whose source file is remembered and still on disk.
/// </summary>
public static class ResumableTransferStore
{
    internal const string JournalExtension = ".journal";
    private const string SourceExtension = ".source";

    public static IReadOnlyList<ResumableTransferInfo> ListIncoming()
    {
        var list = new List<ResumableTransferInfo>();
        var directory = FileTransferScratch.IncomingDirectory;
        if (!Directory.Exists(directory)) return list;
        foreach (var journal in Directory.EnumerateFiles(directory, "*" + JournalExtension))
        {
            var part = Path.ChangeExtension(journal, ".part");
            // A journal without its .part, or one that fails to read, is skipped.
            if (!File.Exists(part) || !FileTransferJournal.TryRead(journal, out var d, out var bitmap)) continue;
            var received = 0;
            // received counts the set bits across the whole bitmap, while acked sums chunk lengths
            // only over the unbroken run from chunk 0. The Length guard keeps an empty bitmap from
            // being indexed.
            foreach (var b in bitmap) received += BitOperations.PopCount(b);
            long acked = 0;
            for (var i = 0; bitmap.Length > 0 && i < d.TotalChunks && (bitmap[i >> 3] & (1 << (i & 7))) != 0; i++) acked += d.LengthOf(i);
            list.Add(new ResumableTransferInfo(d.FileId, d.FileName, d.FileSize, d.ChunkSize, d.TotalChunks, d.Sha256,
                received, acked, part, journal, File.GetLastWriteTimeUtc(journal)));
        }
        return list;
    }

    public static IReadOnlyList<ResumableSendInfo> ListOutgoing()
    {
        var list = new List<ResumableSendInfo>();
        var directory = FileTransferScratch.OutgoingDirectory;
        if (!Directory.Exists(directory)) return list;
        foreach (var offer in Directory.EnumerateFiles(directory, "*.offer"))
        {
            // Offers are read with the same journal reader, and their bitmap is ignored.
            if (!FileTransferJournal.TryRead(offer, out var d, out _) || !TryGetSource(d.FileId, out var source) ||
                !File.Exists(source)) continue;
            list.Add(new ResumableSendInfo(d.FileId, d.FileName, d.FileSize, d.ChunkSize, d.TotalChunks, d.Sha256,
                source, File.GetLastWriteTimeUtc(offer)));
        }
        return list;
    }

    public static bool TryGetSource(Guid fileId, out string path)
    {
        path = "";
        try
        {
            var record = SourcePath(fileId);
            if (!File.Exists(record)) return false;
            path = File.ReadAllText(record).Trim();
            // A blank record counts as no source; only IOException is turned into false.
            return path.Length > 0;
        }
        catch (IOException) { return false; }
    }

    public static void RememberSource(Guid fileId, string path)
    {
        Directory.CreateDirectory(FileTransferScratch.OutgoingDirectory);
        // The full path is stored so a later lookup does not depend on the working directory.
        File.WriteAllText(SourcePath(fileId), Path.GetFullPath(path));
    }

    public static void ForgetSend(Guid fileId)
    {
        try { File.Delete(SourcePath(fileId)); } catch (IOException) { }
    }

    private static string SourcePath(Guid fileId) => Path.Combine(FileTransferScratch.OutgoingDirectory, $"{fileId:N}{SourceExtension}");
}
