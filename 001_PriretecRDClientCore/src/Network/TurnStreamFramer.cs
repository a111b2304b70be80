using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Priretec.RD.Client.Core.Network;

/// <summary>The ways a stream stops being framable as TURN. Named, because the distinction
/// is the point: readers must be able to tell "the server sent ChannelData" from "the
/// server sent something that is not TURN at all".</summary>
public enum TurnStreamError
{
    /// <summary>A length that does not hold a whole set of 4-byte attributes. The framing
    /// has lost its way; the connection cannot be resynchronised.</summary>
    InvalidLength,

    /// <summary>The first two bits disqualify the stream outright.</summary>
    NotATurnMessage,

    /// <summary>A ChannelData frame on the stream, which this reader refuses deliberately.</summary>
    ChannelDataOnStream,
}

/// <summary>
/// Turns a TCP byte stream into complete TURN messages — the adapter that lets an
/// <i>unchanged</i> <c>SIPSorcery.Net.STUNMessage.ToByteBuffer/ParseSTUNMessage</c>
/// carry tunnelled traffic.
/// <para>
/// SIPSorcery does the serialization and <b>this</b> does the stream reassembly: a
/// stream is not self-delimiting per read, so a message may arrive split across reads
/// or several may arrive in one.
/// </para>
/// <para>
/// Pure and synchronous by design — nothing to inject, so it is exercised directly with
/// synthetic frames and deterministic redelivery splits.
/// </para>
/// <para>
/// Validation here is framing alone; nothing in this reader decides anything from the
/// <b>message type</b>.
/// </para>
/// </summary>
public sealed class TurnStreamFramer
{
    /// <summary>The STUN header is fixed at 20 bytes; the body length that follows it is what is variable.</summary>
    public const int HeaderSize = 20;

    /// <summary>The largest body length the 16-bit length field can carry.</summary>
    public const int MaxBodySize = 65535;

    /// <summary>RFC 5389 magic cookie. See <see cref="HasMagicCookie"/>.</summary>
    private const uint MagicCookie = 0x2112A442u;

    /// <summary>
    /// Holds only bytes that have not yet formed a whole message; completed messages are removed at
    /// the end of each call.
    /// </summary>
    private readonly List<byte> _buffer;

    /// <summary>
    /// Capacity is never below one header, 20 bytes.
    /// </summary>
    public TurnStreamFramer(int initialCapacity = 8 * 1024) =>
        _buffer = new List<byte>(Math.Max(HeaderSize, initialCapacity));

    /// <summary>Bytes received but not yet framed into a message. Zero only when the stream
    /// has only ever carried whole messages.</summary>
    public int BufferedBytes => _buffer.Count;

    /// <summary>
    /// Appends <paramref name="chunk"/> and removes every message it completes, in order.
    /// Each message is returned as a freshly allocated array — never a view into the
    /// internal buffer, which is compacted on the next call and would otherwise be
    /// clobbered under a caller still holding an earlier one.
    /// </summary>
    /// <returns>
    /// <c>true</c> while the stream is framable; <c>false</c> once it has stopped being
    /// valid, at which point <paramref name="error"/> says why and the caller must close
    /// the connection. Messages completed before the violation are still delivered, because
    /// a server is entitled to send a valid frame and then one that is not.
    /// </returns>
    public bool TryFeed(ReadOnlySpan<byte> chunk, List<byte[]> messages, out TurnStreamError? error)
    {
        error = null;

        if (!chunk.IsEmpty)
        {
            foreach (var b in chunk)
            {
                _buffer.Add(b);
            }
        }

        var offset = 0;
        // Classification needs only the first byte, so a stream that is not TURN is rejected
        // before its full header arrives.
        while (_buffer.Count - offset >= 2)
        {
            // The span views the list's backing array. It stays valid because nothing inside the
            // loop adds to or removes from the list.
            var span = CollectionsMarshal.AsSpan(_buffer).Slice(offset);

            // The top two bits are 00 for a STUN message and 01 for ChannelData;
            // anything else is not TURN.
            var type = span[0] & 0xC0;
            // Top bits 01 mark ChannelData, which has its own 4-byte header. It would be misframed
            // as STUN, so it is refused.
            if (type == 0x40)
            {
                error = TurnStreamError.ChannelDataOnStream;
                return false;
            }

            if (type != 0)
            {
                error = TurnStreamError.NotATurnMessage;
                return false;
            }

            if (span.Length < HeaderSize)
            {
                // The header has not fully arrived yet; wait for more bytes.
                break;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(2, 2));
            // A body must be whole 4-byte attributes. A length of 7 is rejected; 8 gives a 28-byte
            // message.
            if (length > MaxBodySize || length % 4 != 0)
            {
                error = TurnStreamError.InvalidLength;
                return false;
            }

            // The message length is header plus body. With 28 bytes needed and 30 buffered, one
            // message is taken and 2 bytes remain.
            var total = HeaderSize + length;
            if (_buffer.Count - offset < total)
            {
                break;
            }

            // This is a copy, because the buffer is compacted below and the span would then point
            // at shifted bytes.
            var message = span.Slice(0, total).ToArray();
            messages.Add(message);
            offset += total;
        }

        if (offset > 0)
        {
            // Consumed bytes are removed once per call rather than once per message, so several
            // messages in one chunk shift the rest only once.
            _buffer.RemoveRange(0, offset);
        }

        return true;
    }

    /// <summary>True when <paramref name="message"/> carries the RFC 5389 magic cookie.
    /// Framing alone cannot tell a STUN message from other traffic whose first bits happen
    /// to match; the cookie distinguishes the two.</summary>
    public static bool HasMagicCookie(ReadOnlySpan<byte> message) =>
        message.Length >= HeaderSize && BinaryPrimitives.ReadUInt32BigEndian(message.Slice(4, 4)) == MagicCookie;
}
