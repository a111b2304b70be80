/*
 * Reassembles one incoming file from chunks that may arrive in any order. The constructor derives
 * the .part and journal paths from the resume scope, file name, size and hash. It then either
 * reopens an earlier .part with its saved bitmap or creates a fresh one. AcceptChunk checks each
 * chunk, writes it at its own offset and marks the bitmap, and AckBitmapWindow reports progress
 * back. Once every chunk is held, VerifyAsync hashes the whole file, then FinalizeAsync moves it
 * or AbandonAsync deletes it; DisposeAsync handles any other ending.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Receiver side of one transfer: writes checked chunks into a <c>.part</c> file, keeps the
/// received-chunk bitmap (journalled when resumable, so a later offer of the same content
/// resumes), verifies the whole file and moves it to its destination.
/// </summary>
public sealed class ChunkedFileAssembler : IAsyncDisposable
{
    /// <summary>Most chunks one ack bitmap describes past the contiguous prefix.</summary>
    private const int MaxBitmapChunks = 4096;
    /// <summary>
    /// When resumable, the bitmap is journalled after this many newly accepted chunks and again on
    /// the last one. Chunks accepted since the previous journal write are not recorded on disk, so
    /// a resume asks for them again.
    /// </summary>
    private const int JournalEveryChunks = 8;

    /// <summary>
    /// Guards _bitmap, _received, _prefix, _prefixBytes and _sinceJournal; chunk writes and journal
    /// file writes happen outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly bool _resumable;
    private readonly DuplicatePolicy _policy;
    private readonly ILogger? _logger;
    private readonly string _journalPath;
    private readonly byte[] _bitmap;
    private SafeFileHandle? _handle;
    private int _received;
    /// <summary>
    /// Index of the first chunk not yet held; every chunk below it is held, and _prefixBytes totals
    /// their lengths and is reported as AckedBytes.
    /// </summary>
    private int _prefix;
    private long _prefixBytes;
    private int _sinceJournal;
    private bool _finished;

    public ChunkedFileAssembler(FileTransferDescriptor descriptor, string tempDirectory, bool resumable,
        string resumeScope, DuplicatePolicy policy = DuplicatePolicy.Rename, ILogger? logger = null)
    {
        Descriptor = descriptor;
        _resumable = resumable;
        _policy = policy;
        _logger = logger;
        Directory.CreateDirectory(tempDirectory);
        // The same content bound for the same destination finds the same .part again.
        var key = FileTransferJournal.ContentKey($"{resumeScope}|{descriptor.FileName}", descriptor.FileSize, descriptor.Sha256);
        TempPath = Path.Combine(tempDirectory, $"{key:N}.part");
        _journalPath = Path.Combine(tempDirectory, $"{key:N}{ResumableTransferStore.JournalExtension}");
        // One bit per chunk, low bit first: 10 chunks need (10+7)/8 = 2 bytes, and chunk 9 is bit
        // 1 of byte 1.
        _bitmap = new byte[(descriptor.TotalChunks + 7) / 8];

        // A saved journal is reused only when the .part still exists and the size, chunk size,
        // chunk count, hash and bitmap length all match this offer; any mismatch falls through to
        // a fresh file.
        if (resumable && File.Exists(TempPath) &&
            FileTransferJournal.TryRead(_journalPath, out var journal, out var bits) &&
            journal.FileSize == descriptor.FileSize && journal.ChunkSize == descriptor.ChunkSize &&
            journal.TotalChunks == descriptor.TotalChunks &&
            string.Equals(journal.Sha256, descriptor.Sha256, StringComparison.OrdinalIgnoreCase) &&
            bits.Length == _bitmap.Length)
        {
            bits.CopyTo(_bitmap, 0);
            _handle = File.OpenHandle(TempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            for (var i = 0; i < descriptor.TotalChunks; i++) if (Has(i)) _received++;
            AdvancePrefix();
            ResumedFromJournal = _received > 0;
        }
        else
        {
            // FileMode.Create truncates any stale .part with this name, and the last argument
            // preallocates the full file size.
            _handle = File.OpenHandle(TempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read,
                FileOptions.None, descriptor.FileSize);
        }
        // Written at once, so a fresh assembly can be resumed even before its first chunk, and a
        // reused journal is rewritten as loaded.
        if (resumable) FileTransferJournal.Write(_journalPath, descriptor, _bitmap);
    }

    /// <summary>Test hook: a non-null result for a chunk index is thrown instead of writing.</summary>
    public Func<int, Exception>? WriteFaultInjector { get; set; }
    public FileTransferDescriptor Descriptor { get; }
    public string TempPath { get; }
    public bool ResumedFromJournal { get; }
    public int TotalChunks => Descriptor.TotalChunks;
    public int ReceivedChunks { get { lock (_gate) return _received; } }
    public long AckedBytes { get { lock (_gate) return _prefixBytes; } }
    public bool HasEveryChunk { get { lock (_gate) return _received == Descriptor.TotalChunks; } }

    private bool Has(int i) => (_bitmap[i >> 3] & (1 << (i & 7))) != 0;

    /// <summary>
    /// Walks forward while chunks are held: with chunks 0, 1, 2 and 4 held and _prefix at 0, it
    /// stops at 3, and _prefixBytes then holds the lengths of chunks 0 to 2.
    /// </summary>
    private void AdvancePrefix()
    {
        while (_prefix < Descriptor.TotalChunks && Has(_prefix))
            _prefixBytes += Descriptor.LengthOf(_prefix++);
    }

    /// <summary>The first missing chunk and a bitmap of the chunks after it that are held.</summary>
    public byte[] AckBitmapWindow(out int firstChunk)
    {
        lock (_gate)
        {
            firstChunk = _prefix;
            // Covers at most MaxBitmapChunks chunks from the first missing one. With 10 chunks and
            // a prefix of 3, count is 7 and bit 0 stands for chunk 3; once every chunk is held,
            // count is 0 and the window is empty.
            var count = Math.Min(MaxBitmapChunks, Descriptor.TotalChunks - _prefix);
            var window = new byte[(count + 7) / 8];
            for (var bit = 0; bit < count; bit++)
                if (Has(_prefix + bit)) window[bit >> 3] |= (byte)(1 << (bit & 7));
            return window;
        }
    }

    /// <summary>Checks a chunk against the offer and its own SHA-256, then writes it in place.</summary>
    public ChunkAcceptResult AcceptChunk(int chunkIndex, ulong chunkOffset, int chunkSize, int totalChunks,
        string sha256, byte[] data, int dataOffset, int dataLength)
    {
        // The chunk must match the offer exactly: its offset is index times chunk size, its size
        // is that chunk's length, and the data range lies inside the buffer. No lock is needed
        // because Descriptor never changes.
        if (chunkIndex < 0 || chunkIndex >= Descriptor.TotalChunks || totalChunks != Descriptor.TotalChunks ||
            chunkOffset != (ulong)chunkIndex * (ulong)Descriptor.ChunkSize ||
            chunkSize != Descriptor.LengthOf(chunkIndex) || dataLength != chunkSize ||
            dataOffset < 0 || dataOffset + dataLength > data.Length)
        {
            _logger?.LogWarning("[FILE-XFER] event=chunk_rejected id={TransferId} chunk={Chunk} reason=layout", Descriptor.FileId, chunkIndex);
            return ChunkAcceptResult.Rejected;
        }
        lock (_gate) if (Has(chunkIndex)) return ChunkAcceptResult.Duplicate;

        var payload = data.AsSpan(dataOffset, dataLength);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(payload)), sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger?.LogWarning("[FILE-XFER] event=chunk_rejected id={TransferId} chunk={Chunk} reason=sha256", Descriptor.FileId, chunkIndex);
            return ChunkAcceptResult.Rejected;
        }
        if (WriteFaultInjector?.Invoke(chunkIndex) is { } fault) throw fault;

        var handle = _handle ?? throw new ObjectDisposedException(nameof(ChunkedFileAssembler));
        // Each chunk is written at its own offset, so different chunks can be written
        // concurrently, in any order and without the lock.
        RandomAccess.Write(handle, payload, (long)chunkOffset);

        var journal = false;
        lock (_gate)
        {
            // Another call for the same index can finish between the early check and this one;
            // only the first to reach here counts the chunk.
            if (Has(chunkIndex)) return ChunkAcceptResult.Duplicate;
            _bitmap[chunkIndex >> 3] |= (byte)(1 << (chunkIndex & 7));
            _received++;
            AdvancePrefix();
            // Whether to journal is decided under the lock, but the write happens outside it
            // through WriteJournal, which takes a copy of the bitmap first.
            journal = _resumable && (++_sinceJournal >= JournalEveryChunks || _received == Descriptor.TotalChunks);
            if (journal) _sinceJournal = 0;
        }
        if (journal) WriteJournal();
        return ChunkAcceptResult.Accepted;
    }

    private void WriteJournal()
    {
        byte[] snapshot;
        lock (_gate) snapshot = (byte[])_bitmap.Clone();
        FileTransferJournal.Write(_journalPath, Descriptor, snapshot);
    }

    /// <summary>SHA-256 of the assembled bytes against the offer.</summary>
    public Task<FileVerifyResult> VerifyAsync(CancellationToken ct) => Task.Run(() =>
    {
        var handle = _handle ?? throw new ObjectDisposedException(nameof(ChunkedFileAssembler));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashes the file in 1 MiB reads and never reads past FileSize; a read that returns 0 ends
        // the loop early, and the shorter hash then fails the comparison.
        var buffer = new byte[1 << 20];
        long offset = 0;
        while (offset < Descriptor.FileSize)
        {
            ct.ThrowIfCancellationRequested();
            var read = RandomAccess.Read(handle, buffer.AsSpan(0, (int)Math.Min(buffer.Length, Descriptor.FileSize - offset)), offset);
            if (read == 0) break;
            hash.AppendData(buffer, 0, read);
            offset += read;
        }
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        return string.Equals(actual, Descriptor.Sha256, StringComparison.OrdinalIgnoreCase)
            ? FileVerifyResult.Success
            : FileVerifyResult.Failure($"sha256 mismatch: {actual[..16]}… != {Descriptor.Sha256[..Math.Min(16, Descriptor.Sha256.Length)]}…");
    }, ct);

    /// <summary>Moves the verified file to its destination and drops the journal.</summary>
    public Task FinalizeAsync(string destinationPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The handle is released before the move; after this, AcceptChunk and VerifyAsync throw
        // ObjectDisposedException.
        Close();
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))!;
        Directory.CreateDirectory(directory);
        var final = destinationPath;
        // Under Overwrite the move replaces an existing file; under any other policy, an existing
        // target is swapped for the path TcpFileDestination.Resolve returns with Rename.
        if (_policy != DuplicatePolicy.Overwrite && File.Exists(final))
            final = Network.Tcp.TcpFileDestination.Resolve(directory, Path.GetFileName(destinationPath), DuplicatePolicy.Rename);
        File.Move(TempPath, final, overwrite: _policy == DuplicatePolicy.Overwrite);
        TryDelete(_journalPath);
        _finished = true;
        return Task.CompletedTask;
    }

    /// <summary>Closes and deletes the temp file and journal.</summary>
    public Task AbandonAsync()
    {
        Close();
        TryDelete(TempPath);
        TryDelete(_journalPath);
        _finished = true;
        return Task.CompletedTask;
    }

    /// <summary>Closes the file; a resumable assembly keeps its .part and journal for a later offer.</summary>
    public ValueTask DisposeAsync()
    {
        if (_finished) return ValueTask.CompletedTask;
        // A last journal write keeps the chunks accepted since the periodic one, so they are not
        // asked for again; a non-resumable assembly deletes its .part instead.
        if (_resumable && _handle is not null) WriteJournal();
        Close();
        if (!_resumable) TryDelete(TempPath);
        _finished = true;
        return ValueTask.CompletedTask;
    }

    private void Close() => Interlocked.Exchange(ref _handle, null)?.Dispose();

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
