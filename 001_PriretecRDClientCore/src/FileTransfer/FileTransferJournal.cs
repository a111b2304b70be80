/*
 * Persists the receiver's resume state as one big-endian binary record and reads it back. The
 * record holds the magic, version, file id, size, chunk size, chunk count, raw SHA-256, and name
 * length (71 bytes in all), followed by the UTF-8 name, a 4-byte bitmap length and the bitmap.
 * Write replaces the file by writing a uniquely named temp file and moving it over the target,
 * retrying on I/O errors. TryRead turns every failure into false with empty outputs. ContentKey
 * derives a stable Guid from name, size and hash.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Receiver-side resume journal. The file descriptor and the received-chunk bitmap
/// are stored in one binary file that is replaced atomically through a temp file.
/// </summary>
internal static class FileTransferJournal
{
    private static readonly byte[] Magic = [(byte)'S', (byte)'V', (byte)'F', (byte)'J'];
    private const byte Version = 1;
    /// <summary>
    /// The sum is 71. The fixed offsets used by Write and TryParse (5, 21, 29, 33, 37, 69) depend
    /// on this field order.
    /// </summary>
    private const int FixedPrefix = 4 + 1 + 16 + 8 + 4 + 4 + 32 + 2;
    private const int MaxWriteAttempts = 3;

    public static Guid ContentKey(string fileName, long fileSize, string sha256)
    {
        // The hash is lowercased so that hex case does not change the key. The first 16 bytes of
        // the SHA-256 digest become the Guid.
        var bytes = Encoding.UTF8.GetBytes($"{fileName}|{fileSize}|{sha256.ToLowerInvariant()}");
        var hash = SHA256.HashData(bytes);
        return new Guid(hash.AsSpan(0, 16));
    }

    public static void Write(string path, in FileTransferDescriptor descriptor, ReadOnlySpan<byte> bitmap)
    {
        var name = Encoding.UTF8.GetBytes(descriptor.FileName);
        var buffer = new byte[FixedPrefix + name.Length + 4 + bitmap.Length];
        var span = buffer.AsSpan();
        Magic.CopyTo(span);
        span[4] = Version;
        descriptor.FileId.TryWriteBytes(span.Slice(5, 16));
        BinaryPrimitives.WriteInt64BigEndian(span.Slice(21, 8), descriptor.FileSize);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(29, 4), descriptor.ChunkSize);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(33, 4), descriptor.TotalChunks);
        // Sha256 is stored as raw bytes, so it is expected as 64 hex digits that fill the 32-byte
        // slot.
        Convert.FromHexString(descriptor.Sha256).CopyTo(span.Slice(37, 32));
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(69, 2), (ushort)name.Length);
        name.CopyTo(span.Slice(FixedPrefix, name.Length));
        var offset = FixedPrefix + name.Length;
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset, 4), bitmap.Length);
        bitmap.CopyTo(span.Slice(offset + 4, bitmap.Length));

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Up to three attempts are made, sleeping 10 ms and then 20 ms between them. Each attempt
        // uses a fresh temp name, and the third failure rethrows to the caller.
        for (var attempt = 1;; attempt++)
        {
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temp, buffer);
                // Moving over the target with overwrite means the journal path holds either the
                // old or the new complete record, never a partly written one.
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Removing the leftover temp file is best effort, and any error from the delete is
                // ignored.
                try { File.Delete(temp); } catch { }
                if (attempt >= MaxWriteAttempts) throw;
                Thread.Sleep(10 * attempt);
            }
        }
    }

    /// <summary>
    /// A missing file, a read error, or a malformed record all yield false with a default
    /// descriptor and an empty bitmap.
    /// </summary>
    public static bool TryRead(string path, out FileTransferDescriptor descriptor, out byte[] bitmap)
    {
        descriptor = default;
        bitmap = [];
        try
        {
            if (!File.Exists(path)) return false;
            var buffer = File.ReadAllBytes(path);
            return TryParse(buffer, out descriptor, out bitmap);
        }
        catch
        {
            descriptor = default;
            bitmap = [];
            return false;
        }
    }

    private static bool TryParse(byte[] buffer, out FileTransferDescriptor descriptor, out byte[] bitmap)
    {
        descriptor = default;
        bitmap = [];
        var span = buffer.AsSpan();
        if (span.Length < FixedPrefix) return false;
        if (!span.Slice(0, 4).SequenceEqual(Magic) || span[4] != Version) return false;
        var fileId = new Guid(span.Slice(5, 16));
        var size = BinaryPrimitives.ReadInt64BigEndian(span.Slice(21, 8));
        var chunkSize = BinaryPrimitives.ReadInt32BigEndian(span.Slice(29, 4));
        var total = BinaryPrimitives.ReadInt32BigEndian(span.Slice(33, 4));
        var sha256 = Convert.ToHexString(span.Slice(37, 32)).ToLowerInvariant();
        var nameLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(69, 2));
        // The name length comes from the file, so the buffer is checked to hold the name and the
        // bitmap length field before slicing.
        if (span.Length < FixedPrefix + nameLength + 4) return false;
        var fileName = Encoding.UTF8.GetString(span.Slice(FixedPrefix, nameLength));
        var offset = FixedPrefix + nameLength;
        var bitmapLength = BinaryPrimitives.ReadInt32BigEndian(span.Slice(offset, 4));
        // A negative bitmap length, or one that runs past the end of the buffer, rejects the
        // record.
        if (bitmapLength < 0 || span.Length < offset + 4 + bitmapLength) return false;
        bitmap = span.Slice(offset + 4, bitmapLength).ToArray();

        descriptor = new FileTransferDescriptor(fileId, fileName, size, chunkSize, total, sha256);
        if (!descriptor.IsValid) return false;
        // The bitmap must be empty or exactly ceil(total/8) bytes. For example, 10 chunks need
        // (10+7)/8 = 2 bytes.
        var bitmapLengthExpected = (total + 7) / 8;
        if (bitmap.Length != 0 && bitmap.Length != bitmapLengthExpected) return false;
        return true;
    }
}
