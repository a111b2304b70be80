/*
 * Encodes and decodes the binary frames of the file-transfer data channel: a header describing a
 * whole file, data chunks carrying a CRC-32 of their payload, acks carrying a byte count and a
 * chunk bitmap, and a verified or failed status with a reason. Each encoder allocates an
 * exact-size array, writes the shared 22-byte prefix of magic, version, type and file id through
 * WritePreamble, then writes its body big-endian from offset 22. Each TryDecode method checks the
 * minimum length and the prefix before reading, and returns false rather than throwing on short or
 * mistyped input. Crc32 supplies the checksum computed over chunk payloads on both sides.
 */
using System.Buffers.Binary;
using System.Text;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Frame layouts for the file-transfer data channel. Every frame starts with the
/// same 6-byte preamble so a receiver can route without decoding the body.
///
/// <code>
/// [0..3]  "SVFT"      magic
/// [4]     version
/// [5]     type        1 header 2 chunk 3 ack 4 verified 5 failed
/// [6..21] file id     16 bytes (Guid)
/// </code>
/// </summary>
public static class ChunkWire
{
    public const byte Magic0 = (byte)'S';
    public const byte Magic1 = (byte)'V';
    public const byte Magic2 = (byte)'F';
    public const byte Magic3 = (byte)'T';
    public const byte Version = 2;

    public const byte TypeHeader = 1;
    public const byte TypeChunk = 2;
    public const byte TypeAck = 3;
    public const byte TypeVerified = 4;
    public const byte TypeFailed = 5;

    public const int FileIdOffset = 6;
    public const int FileIdLength = 16;
    public const int HeaderFixedSize = 136;
    /// <summary>
    /// 34 bytes: 22 of preamble and file id, then chunk index, total chunks and CRC at 4 bytes
    /// each; the payload follows.
    /// </summary>
    public const int ChunkFixedSize = 6 + 16 + 4 + 4 + 4;
    /// <summary>
    /// 34 bytes: preamble and file id, an 8-byte acked byte count and a 4-byte bitmap length; the
    /// bitmap follows.
    /// </summary>
    public const int AckFixedSize = 6 + 16 + 8 + 4;
    /// <summary>
    /// 24 bytes: preamble and file id plus a 2-byte reason length; the UTF-8 reason follows.
    /// </summary>
    public const int StatusFixedSize = 6 + 16 + 2;

    #region Header

    public static byte[] EncodeHeader(in FileTransferDescriptor descriptor)
    {
        var nameBytes = Encoding.UTF8.GetBytes(descriptor.FileName);
        var frame = new byte[HeaderFixedSize + nameBytes.Length];
        WritePreamble(frame, TypeHeader, descriptor.FileId);

        // Body layout from offset 22: chunk size at 0, total chunks at 4, file size at 8, name
        // length at 16, UTF-8 name at 18, then the 32 digest bytes decoded from the hex Sha256
        // string.
        var body = frame.AsSpan(22);
        BinaryPrimitives.WriteInt32BigEndian(body, descriptor.ChunkSize);
        BinaryPrimitives.WriteInt32BigEndian(body[4..], descriptor.TotalChunks);
        BinaryPrimitives.WriteInt64BigEndian(body[8..], descriptor.FileSize);
        BinaryPrimitives.WriteUInt16BigEndian(body[16..], (ushort)nameBytes.Length);
        nameBytes.CopyTo(body[18..]);
        var sha = Convert.FromHexString(descriptor.Sha256);
        sha.CopyTo(body[(18 + nameBytes.Length)..]);
        return frame;
    }

    public static bool TryDecodeHeader(ReadOnlySpan<byte> frame, out FileTransferDescriptor descriptor)
    {
        descriptor = default;
        // The fixed size already counts the 32 digest bytes, so only the name length needs a
        // second check once it has been read.
        if (frame.Length < HeaderFixedSize || !HasPreamble(frame, TypeHeader))
        {
            return false;
        }

        var body = frame[22..];
        var chunkSize = BinaryPrimitives.ReadInt32BigEndian(body);
        var totalChunks = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
        var fileSize = BinaryPrimitives.ReadInt64BigEndian(body[8..]);
        var nameBytes = BinaryPrimitives.ReadUInt16BigEndian(body[16..]);
        if (frame.Length < HeaderFixedSize + nameBytes)
        {
            return false;
        }

        var name = Encoding.UTF8.GetString(body.Slice(18, nameBytes));
        // Returned as lowercase hex, the same form that Create and the hash helpers produce.
        var sha = Convert.ToHexString(body.Slice(18 + nameBytes, 32)).ToLowerInvariant();
        descriptor = new FileTransferDescriptor(ReadFileId(frame), name, fileSize, chunkSize, totalChunks, sha);
        // A frame that parses but describes an invalid transfer, such as an empty file or an empty
        // id, still fills descriptor but returns false.
        return descriptor.IsValid;
    }

    #endregion

    #region Chunk

    public static byte[] EncodeChunk(Guid fileId, int chunkIndex, int totalChunks, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[ChunkFixedSize + payload.Length];
        WritePreamble(frame, TypeChunk, fileId);

        var body = frame.AsSpan(22);
        BinaryPrimitives.WriteInt32BigEndian(body, chunkIndex);
        BinaryPrimitives.WriteInt32BigEndian(body[4..], totalChunks);
        // The CRC covers the payload only, not the preamble or index fields.
        BinaryPrimitives.WriteUInt32BigEndian(body[8..], Crc32.Compute(payload));
        payload.CopyTo(body[12..]);
        return frame;
    }

    public static bool TryDecodeChunk(ReadOnlySpan<byte> frame, out Guid fileId, out int chunkIndex, out int totalChunks, out ReadOnlySpan<byte> payload, out bool corrupted)
    {
        fileId = Guid.Empty;
        chunkIndex = totalChunks = 0;
        payload = default;
        corrupted = false;
        // Returns false only for short or non-chunk frames; a checksum mismatch still returns true
        // with corrupted set, so the caller can tell a damaged chunk from a foreign frame.
        if (frame.Length < ChunkFixedSize || !HasPreamble(frame, TypeChunk))
        {
            return false;
        }

        fileId = ReadFileId(frame);
        var body = frame[22..];
        chunkIndex = BinaryPrimitives.ReadInt32BigEndian(body);
        totalChunks = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
        var crc = BinaryPrimitives.ReadUInt32BigEndian(body[8..]);
        // The payload is a slice of the caller's frame, not a copy, so it is valid only while that
        // buffer is; a 34-byte frame yields an empty payload.
        payload = body[12..];
        corrupted = Crc32.Compute(payload) != crc;
        return true;
    }

    #endregion

    #region Ack

    /// <summary>
    /// Ack carrying <paramref name="ackedBytes"/> and a length-prefixed chunk bitmap.
    /// </summary>
    public static byte[] EncodeAck(Guid fileId, long ackedBytes, ReadOnlySpan<byte> bitmap)
    {
        var frame = new byte[AckFixedSize + bitmap.Length];
        WritePreamble(frame, TypeAck, fileId);

        var body = frame.AsSpan(22);
        BinaryPrimitives.WriteInt64BigEndian(body, ackedBytes);
        BinaryPrimitives.WriteInt32BigEndian(body[8..], bitmap.Length);
        bitmap.CopyTo(body[12..]);
        return frame;
    }

    public static bool TryDecodeAck(ReadOnlySpan<byte> frame, out Guid fileId, out long ackedBytes, out byte[] bitmap)
    {
        fileId = Guid.Empty;
        ackedBytes = 0;
        bitmap = [];
        if (frame.Length < AckFixedSize || !HasPreamble(frame, TypeAck))
        {
            return false;
        }

        fileId = ReadFileId(frame);
        var body = frame[22..];
        ackedBytes = BinaryPrimitives.ReadInt64BigEndian(body);
        var length = BinaryPrimitives.ReadInt32BigEndian(body[8..]);
        // Rejects a negative length and a length that runs past the end of the frame; bytes after
        // the declared bitmap are ignored.
        if (length < 0 || frame.Length < AckFixedSize + length)
        {
            return false;
        }

        // Copied into a new array, unlike the chunk payload, so the bitmap outlives the frame
        // buffer.
        bitmap = body.Slice(12, length).ToArray();
        return true;
    }

    #endregion

    #region Verified / Failed

    public static byte[] EncodeStatus(Guid fileId, bool verified, string reason)
    {
        var reasonBytes = Encoding.UTF8.GetBytes(reason);
        var frame = new byte[StatusFixedSize + reasonBytes.Length];
        WritePreamble(frame, verified ? TypeVerified : TypeFailed, fileId);

        var body = frame.AsSpan(22);
        BinaryPrimitives.WriteUInt16BigEndian(body, (ushort)reasonBytes.Length);
        reasonBytes.CopyTo(body[2..]);
        return frame;
    }

    public static bool TryDecodeStatus(ReadOnlySpan<byte> frame, out Guid fileId, out bool verified, out string reason)
    {
        fileId = Guid.Empty;
        verified = false;
        reason = string.Empty;
        if (frame.Length < StatusFixedSize)
        {
            return false;
        }

        // The type is read first because two types are accepted here; HasPreamble then checks
        // magic and version against whichever one was found.
        var type = frame[5];
        if (type != TypeVerified && type != TypeFailed)
        {
            return false;
        }

        if (!HasPreamble(frame, type))
        {
            return false;
        }

        fileId = ReadFileId(frame);
        var body = frame[22..];
        var length = BinaryPrimitives.ReadUInt16BigEndian(body);
        if (frame.Length < StatusFixedSize + length)
        {
            return false;
        }

        verified = type == TypeVerified;
        reason = Encoding.UTF8.GetString(body.Slice(2, length));
        return true;
    }

    #endregion

    /// <summary>
    /// Looks only at the first six bytes and accepts any of the five types, so a frame can be
    /// routed before the length check for its type.
    /// </summary>
    public static bool IsKnownFrame(ReadOnlySpan<byte> frame) =>
        frame.Length >= 6
        && frame[0] == Magic0
        && frame[1] == Magic1
        && frame[2] == Magic2
        && frame[3] == Magic3
        && frame[4] == Version
        && frame[5] is >= TypeHeader and <= TypeFailed;

    private static void WritePreamble(byte[] buffer, byte type, Guid fileId)
    {
        buffer[0] = Magic0;
        buffer[1] = Magic1;
        buffer[2] = Magic2;
        buffer[3] = Magic3;
        buffer[4] = Version;
        buffer[5] = type;
        // The target span is exactly 16 bytes and every encoder allocates at least the fixed size,
        // so the write fits; ReadFileId rebuilds the Guid from the same byte order.
        fileId.TryWriteBytes(buffer.AsSpan(FileIdOffset, FileIdLength));
    }

    private static bool HasPreamble(ReadOnlySpan<byte> frame, byte type) =>
        frame.Length >= 6
        && frame[0] == Magic0
        && frame[1] == Magic1
        && frame[2] == Magic2
        && frame[3] == Magic3
        && frame[4] == Version
        && frame[5] == type;

    private static Guid ReadFileId(ReadOnlySpan<byte> frame) => new(frame.Slice(FileIdOffset, FileIdLength));
}

/// <summary>
/// CRC-32/ISO-HDLC (the common zlib polynomial).
/// </summary>
public static class Crc32
{
    /// <summary>
    /// Built once by the static initializer: entry i is the remainder of byte i after eight
    /// shift-and-xor steps with the reflected polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }

            table[i] = value;
        }

        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Starts from all ones, folds each byte through the table from the low byte, and inverts
        // at the end; empty input gives 0xFFFFFFFF ^ 0xFFFFFFFF = 0, and ASCII 123456789 gives the
        // standard check value 0xCBF43926.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFu;
    }
}
