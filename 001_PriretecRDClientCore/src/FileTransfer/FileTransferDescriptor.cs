/*
 * Describes a file split into fixed-size chunks, derives the chunk count and each chunk's length
 * from the file size and chunk size, and computes lowercase-hex SHA-256 digests of a whole file or
 * of its leading bytes. Create checks its inputs and builds a descriptor, and IsValid is the
 * result that ChunkWire's header decoder returns.
 */
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>Immutable description of a file that is about to be split into chunks.</summary>
public readonly record struct FileTransferDescriptor(
    Guid FileId,
    string FileName,
    long FileSize,
    int ChunkSize,
    int TotalChunks,
    string Sha256)
{
    public static FileTransferDescriptor Create(Guid fileId, string fileName, long fileSize, int chunkSize, string sha256)
    {
        if (chunkSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize));
        }
        if (fileSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fileSize));
        }

        // Ceiling division: a 10-byte file with 4-byte chunks gives (10 + 3) / 4 = 3 chunks, the
        // last being 10 - 2 * 4 = 2 bytes; a 0-byte file gives 0 chunks, which IsValid then
        // rejects.
        var totalChunks = (int)((fileSize + chunkSize - 1) / chunkSize);
        return new FileTransferDescriptor(fileId, fileName, fileSize, chunkSize, totalChunks, sha256.ToLowerInvariant());
    }

    /// <summary>Length of the final chunk (the only one that may be short).</summary>
    public int LastChunkLength => TotalChunks == 0 ? 0 : (int)(FileSize - ((long)(TotalChunks - 1) * ChunkSize));

    /// <summary>Length in bytes of the given chunk.</summary>
    public int LengthOf(int chunkIndex) => chunkIndex == TotalChunks - 1 ? LastChunkLength : ChunkSize;

    /// <summary>
    /// Requires a non-empty id, a 64-character digest (32 bytes in hex) and at least one byte, so
    /// an empty file never passes.
    /// </summary>
    public bool IsValid =>
        FileId != Guid.Empty
        && ChunkSize > 0
        && TotalChunks > 0
        && Sha256.Length == 64
        && FileSize > 0;

    /// <summary>SHA-256 of the whole file (lowercase hex).</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        // Sharing read, write and delete lets the file be hashed while other handles keep it open.
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite | FileShare.Delete,
                Options = FileOptions.Asynchronous,
                BufferSize = 1 << 20,
            });

        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// SHA-256 (lowercase hex) of only the first <paramref name="length"/> bytes of the file.
    /// </summary>
    public static async Task<string> HashPrefixAsync(string path, long length, CancellationToken ct = default)
    {
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite | FileShare.Delete,
                Options = FileOptions.Asynchronous,
                BufferSize = 1 << 16,
            });

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 16];
        var remaining = length;
        // Stops early at end of file, so a file shorter than length is hashed over the bytes it
        // has; a length of zero or less yields the digest of empty input.
        while (remaining > 0)
        {
            var want = (int)Math.Min(buffer.Length, remaining);
            var read = await stream.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
