using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// Wire codec for the TCP-file-path channel.
///
/// <para><b>Outer record</b> = [<c>"SVTF"</c>(4) + <c>version</c>(1) + <c>blobLength</c>(4 BE)(9)] + AEAD-sealed <b>blob</b>; the received
/// <em>blob</em> is the AEAD input. <c>blobLength</c> covers the whole sealed blob.</para>
///
/// <para><b>Sealed/protected inner payload</b> = [type(1) + sessionId(16) + transferId(16) + sequence(8) + payloadLength(4) = 45] + payload.</para>
///
/// <para>After decryption every field is validated, and an inner frame whose replay counter is stale returns
/// <see cref="TcpFrame.Replayed"/> = true rather than throwing — the caller must drop it.</para>
/// </summary>
public static class TcpFileFrame
{
    /// <summary>Magic bytes on the outer record.</summary>
    public static readonly byte[] Magic = [(byte)'S', (byte)'V', (byte)'T', (byte)'F'];

    /// <summary>Current TCP-file-channel frame version.</summary>
    public const byte ProtocolVersion = 1;

    /// <summary>Outer header size: 4 (magic) + 1 (version) + 4 (blobLength).</summary>
    public const int OuterHeaderSize = 4 + 1 + sizeof(int);

    /// <summary>Inner header size (before the payload).</summary>
    public const int InnerHeaderSize = 1 + 16 + 16 + 8 + 4;

    /// <summary>Upper bound for an entire framed message; a defensive cap against memory exhaustion.</summary>
    public const int MaxFrameBytes = 2 * 1024 * 1024; // 2 MiB

    /// <summary>
    /// Encodes a frame with the given <see cref="TransportEncryption"/>: the inner (sealed) payload is sealed, and the
    /// whole blob is wrapped with the outer header.
    /// </summary>
    public static byte[] Encode(TcpMessageType type, Guid sessionId, Guid transferId, long sequence, ReadOnlySpan<byte> payload, TransportEncryption encryption)
    {
        // Inner layout: type at 0, session id at 1..16, transfer id at 17..32, sequence at 33..40,
        // payload length at 41..44, payload from 45. A 100-byte payload gives a 145-byte inner
        // buffer.
        var inner = new byte[InnerHeaderSize + payload.Length];
        inner[0] = (byte)type;
        // The Guids use their own byte order, and new Guid(span) on read uses the same one.
        // Sequence and length are big-endian.
        sessionId.TryWriteBytes(inner.AsSpan(1, 16));
        transferId.TryWriteBytes(inner.AsSpan(17, 16));
        BinaryPrimitives.WriteInt64BigEndian(inner.AsSpan(33, 8), sequence);
        BinaryPrimitives.WriteInt32BigEndian(inner.AsSpan(41, 4), payload.Length);
        payload.CopyTo(inner.AsSpan(InnerHeaderSize));

        // The whole inner buffer is sealed, so type, ids and sequence are protected along with the
        // payload.
        byte[] sealedBlob = encryption.Encrypt(inner, 0, inner.Length);

        var outer = new byte[OuterHeaderSize + sealedBlob.Length];
        Magic.AsSpan().CopyTo(outer.AsSpan(0, 4));
        outer[4] = ProtocolVersion;
        // blobLength is the sealed length, including any encryption overhead, not the payload
        // length.
        BinaryPrimitives.WriteInt32BigEndian(outer.AsSpan(4 + 1, sizeof(int)), sealedBlob.Length);
        sealedBlob.CopyTo(outer.AsSpan(OuterHeaderSize));
        return outer;
    }

    /// <summary>
    /// Reads and decrypts the next frame with the given <see cref="TransportEncryption"/> from <paramref name="stream"/>, or
    /// <c>null</c> at EOF. Validates the outer header, decrypts the AEAD, and validates the inner fields; a replayed
    /// inner frame comes back with <see cref="TcpFrame.Replayed"/> = true. Malformed framing throws
    /// <see cref="InvalidDataException"/> (close the channel).
    /// </summary>
    public static async Task<TcpFrame?> ReadFrameAsync(Stream stream, TransportEncryption encryption, CancellationToken ct = default)
    {
        var header = new byte[OuterHeaderSize];
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false)) { return null; } // clean EOF

        if (!header.AsSpan(0, 4).SequenceEqual(Magic) || header[4] != ProtocolVersion)
        {
            throw new InvalidDataException("TCP file frame: bad magic or unsupported version");
        }

        // blobLength is signed, so a negative value fails the lower bound. The upper cap keeps one
        // length field from forcing an allocation beyond 2 MiB.
        int blobLength = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4 + 1, sizeof(int)));
        if (blobLength < 32 || blobLength > MaxFrameBytes) { throw new InvalidDataException($"TCP file frame: blob length {blobLength} out of bounds"); }

        var blob = new byte[blobLength];
        if (!await ReadExactAsync(stream, blob, ct).ConfigureAwait(false)) { throw new EndOfStreamException("TCP file frame: truncated blob"); }

        // A null result is taken as a replay and returned as an empty flagged frame rather than an
        // error.
        byte[]? inner = encryption.Decrypt(blob, 0, blob.Length, out bool replayed);
        if (inner is null)
        {
            // Replayed inner frame (no interior). Surface as a Replayed-flagged empty frame so the caller can drop it.
            return new TcpFrame(TcpMessageType.None, Guid.Empty, Guid.Empty, 0, []) { Replayed = true };
        }

        if (inner.Length < InnerHeaderSize) { throw new InvalidDataException("TCP file frame: inner header truncated"); }
        var type = (TcpMessageType)inner[0];
        var sessionId = new Guid(inner.AsSpan(1, 16));
        var transferId = new Guid(inner.AsSpan(17, 16));
        long sequence = BinaryPrimitives.ReadInt64BigEndian(inner.AsSpan(33, 8));
        int payloadLength = BinaryPrimitives.ReadInt32BigEndian(inner.AsSpan(41, 4));
        // The declared length must match the decrypted bytes exactly, so trailing data after the
        // payload is rejected.
        if (payloadLength < 0 || payloadLength != inner.Length - InnerHeaderSize) { throw new InvalidDataException("TCP file frame: payload length mismatch"); }

        var payload = new byte[payloadLength];
        Buffer.BlockCopy(inner, InnerHeaderSize, payload, 0, payloadLength);
        return new TcpFrame(type, sessionId, transferId, sequence, payload);
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, so the loop continues until the buffer
            // is full or the stream ends.
            int n = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), ct).ConfigureAwait(false);
            if (n == 0) { return false; }
            read += n;
        }
        return true;
    }
}
