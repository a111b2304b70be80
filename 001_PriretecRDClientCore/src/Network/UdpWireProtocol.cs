/*
 * Defines the byte layout of datagrams on the UDP transport and the stateless helpers that size,
 * build, recognise and parse them. Classify sorts a received datagram into STUN, TURN ChannelData,
 * peer control, warm-start, validation or media by running checks in a fixed order, so that short
 * control shapes are matched before anything falls through to media. The sizing helpers subtract
 * IP/UDP headers, relay framing and the fragment and FEC headers from a path MTU to get the
 * fragment payload. The NACK, probe, confirm and warm-start builders have matching recognisers,
 * and the STUN and TURN helpers read and write big-endian fields. No state is kept, so the bound
 * TURN channel is supplied by the caller on each call.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.Network;

public static class UdpWireProtocol
{
    public const byte CtrlProbe = 0xFF;

    public const byte CtrlProbeEcho = 0xFE;

    public const byte CtrlKeepalivePing = 0xFD;

    public const byte CtrlKeepalivePong = 0xFC;

    public const byte CtrlValidate = 0xFB;

    public const byte CtrlValidateEcho = 0xFA;

    public const byte CtrlConfirm = 0xF8;

    public const int ConfirmSize = 1;

    public const byte CtrlNack = 0xF9;

    public const byte CtrlNackMagic = 0x4E;

    /// <summary>
    /// Equals the two NACK header bytes (CtrlNack, CtrlNackMagic) read as a big-endian ushort.
    /// </summary>
    public const ushort ReservedMessageId = 0xF94E;

    public const int NackHeaderSize = 2;

    public const int NackEntrySize = 4;

    public const int NackMaxEntries = 8;

    public const int KeepaliveSequenceSize = 4;

    /// <summary>
    /// One opcode byte plus the 4-byte sequence, so keepalive ping and pong datagrams are exactly 5
    /// bytes.
    /// </summary>
    public const int KeepalivePingSize = 1 + KeepaliveSequenceSize;

    public const int ValidationNonceSize = 8;

    /// <summary>Sender MTU when no PLPMTUD measurement is available.</summary>
    public const int UnmeasuredPathMtuBytes = 1280;

    public const int FragmentHeaderSize = 6;

    public const int ProbeNonceSize = 12;

    /// <summary>
    /// One opcode byte plus the 12-byte nonce: 13 bytes.
    /// </summary>
    public const int CorrelatedProbeSize = 1 + ProbeNonceSize;

    public const int FecMetaSize = 5;

    public const int StunHeaderSize = 20;

    public const int StunTransactionIdOffset = 8;

    public const int StunTransactionIdSize = 12;

    /// <summary>RFC 8656 §12 ChannelData header: 16-bit channel number, 16-bit length.</summary>
    public const int TurnChannelDataHeaderSize = 4;

    /// <summary>RFC 8656 §12: the bindable channel range is 0x4000–0x7FFF.</summary>
    public const ushort FirstTurnChannelNumber = 0x4000;

    public const ushort LastTurnChannelNumber = 0x7FFF;

    /// <summary>
    /// 20-byte IPv4 header plus 8-byte UDP header; the IPv6 value below is a 40-byte header plus 8.
    /// </summary>
    public const int Ipv4UdpHeaderBytes = 28;

    public const int Ipv6UdpHeaderBytes = 48;

    public const int TurnChannelFramingBytes = 4;

    public const byte WarmStartMagic = 0xD7;

    public const int WarmStartSize = 4;

    /// <summary>
    /// Ordered largest first and ends at the unmeasured default, so no rung is below 1280.
    /// </summary>
    public static readonly IReadOnlyList<int> CapacityProbeMtuLadder = new[] { 1500, 1492, 1452, 1400, UnmeasuredPathMtuBytes };

    private const uint StunMagicCookie = 0x2112A442;

    /// <summary>
    /// The fragment header, the FEC metadata and the payload together, without IP/UDP; a negative
    /// payload counts as zero. For payload 1241 this is 1252, which is 1280 minus the 28 IPv4/UDP
    /// bytes.
    /// </summary>
    public static int LargestMediaPacketBytes(int fragmentPayload)
        => FragmentHeaderSize + FecMetaSize + Math.Max(0, fragmentPayload);

    /// <summary>
    /// Example: an IPv4 path of 1280 with no relay gives 1280 - 28 - 0 - 6 - 5 = 1241. Negative
    /// relay framing is clamped to zero, but the result itself is not clamped and can be negative
    /// for a tiny MTU.
    /// </summary>
    public static int FragmentPayloadForPath(int pathMtuBytes, int relayFramingBytes, AddressFamily family)
    {
        int ipUdp = family == AddressFamily.InterNetworkV6 ? Ipv6UdpHeaderBytes : Ipv4UdpHeaderBytes;
        return pathMtuBytes - ipUdp - Math.Max(0, relayFramingBytes) - FragmentHeaderSize - FecMetaSize;
    }

    public static int TurnSendIndicationFramingBytes(AddressFamily family)
    {
        // The peer address value is 8 bytes for IPv4 (20 - 12) and 20 for IPv6, with
        // StunHeaderSize used here only as the number 20.
        int peerAddress = family == AddressFamily.InterNetworkV6 ? StunHeaderSize : StunHeaderSize - 12;
        // A STUN header, a 4-byte attribute header plus the peer address, and a further 4 + 3
        // bytes. For IPv4 this totals 20 + 12 + 7 = 39.
        return StunHeaderSize + (4 + peerAddress) + 4 + 3;
    }

    public static int CapacityProbeFramedBytes(int pathMtuBytes, AddressFamily family)
        => pathMtuBytes - (family == AddressFamily.InterNetworkV6 ? Ipv6UdpHeaderBytes : Ipv4UdpHeaderBytes);

    /// <summary>The largest ladder rung whose datagram is strictly smaller than <paramref name="refusedFramedBytes"/>.</summary>
    public static int LargestCapacityRungBelow(int refusedFramedBytes, AddressFamily family)
    {
        int best = 0;
        foreach (int rung in CapacityProbeMtuLadder)
        {
            int framed = CapacityProbeFramedBytes(rung, family);
            if (framed < refusedFramedBytes && framed > best)
            {
                best = framed;
            }
        }

        return best;
    }

    /// <summary>
    /// The path family is always taken as IPv4. Example: 1280 relayed gives 1280 - 28 - 39 - 6 - 5
    /// = 1202.
    /// </summary>
    public static int SafeFragmentPayload(int pathMtuBytes, bool isRelayed)
        => FragmentPayloadForPath(pathMtuBytes,
            isRelayed ? TurnSendIndicationFramingBytes(AddressFamily.InterNetwork) : 0,
            AddressFamily.InterNetwork);

    /// <summary>
    /// Requires the top two bits of the first byte to be zero, a length field that is a multiple of
    /// 4 and exactly fills the datagram after the 20-byte header, and the magic cookie at bytes
    /// 4..7.
    /// </summary>
    public static bool IsStun(byte[] data, int length)
    {
        if (length < StunHeaderSize)
        {
            return false;
        }

        if ((data[0] & 0xC0) != 0)
        {
            return false; // Not an RFC 5389 STUN packet
        }

        ushort messageLength = ReadUInt16(data, 2);
        if ((messageLength & 3) != 0)
        {
            return false;
        }

        if (StunHeaderSize + messageLength != length)
        {
            return false;
        }

        return ReadUInt32(data, 4) == StunMagicCookie;
    }

    /// <summary>
    /// True for a ChannelData frame on the bound TURN channel. With a
    /// <paramref name="boundChannel"/> of null every datagram yields false.
    /// </summary>
    public static bool IsTurnChannelData(byte[] data, int length, ushort? boundChannel)
    {
        if (boundChannel == null)
        {
            return false;
        }

        if (length < TurnChannelDataHeaderSize + 1)
        {
            return false;
        }

        // Bound channels lie in 0x4000–0x7FFF, so the first byte has top bits 01. A datagram that
        // passes IsStun needs top bits 00, so the two kinds can never both match.
        ushort number = ReadUInt16(data, 0);
        if (number < FirstTurnChannelNumber || number > LastTurnChannelNumber)
        {
            return false;
        }

        if (number != boundChannel.Value)
        {
            return false;
        }

        ushort inner = ReadUInt16(data, 2);
        // The inner length must be non-zero and exactly fill the datagram, so a frame with
        // trailing padding bytes is rejected.
        return inner > 0 && TurnChannelDataHeaderSize + inner == length;
    }

    /// <summary>
    /// Writes the channel and then the payload length, both big-endian. It throws for a channel
    /// outside the bindable range or a payload above 65535 bytes.
    /// </summary>
    public static byte[] BuildTurnChannelData(ushort channel, byte[] payload)
    {
        if (channel < FirstTurnChannelNumber || channel > LastTurnChannelNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), "a TURN channel number must be 0x4000–0x7FFF");
        }

        if (payload.Length > ushort.MaxValue)
        {
            throw new ArgumentException("a ChannelData payload must fit the 2-byte length field", nameof(payload));
        }

        var data = new byte[TurnChannelDataHeaderSize + payload.Length];
        data[0] = (byte)(channel >> 8);
        data[1] = (byte)(channel & 0xFF);
        data[2] = (byte)((uint)payload.Length >> 8);
        data[3] = (byte)((uint)payload.Length & 0xFF);
        Buffer.BlockCopy(payload, 0, data, TurnChannelDataHeaderSize, payload.Length);
        return data;
    }

    /// <summary>
    /// Classifies a received datagram; the bound TURN channel, if any, is passed in
    /// by the caller.
    /// </summary>
    public static DatagramKind Classify(byte[] data, int length, ushort? boundChannel = null)
    {
        // A null buffer, a non-positive length, or a length larger than the buffer is reported as
        // Unknown before any byte is read.
        if (data is null || length <= 0 || length > data.Length)
        {
            return DatagramKind.Unknown;
        }

        if (IsStun(data, length))
        {
            return DatagramKind.Stun;
        }

        if (IsTurnChannelData(data, length, boundChannel))
        {
            return DatagramKind.TurnChannelData;
        }

        // The checks run in this order. Any 1- or 2-byte datagram, including the 1-byte confirm,
        // counts as peer control before the longer control shapes are tried.
        bool isCorrelatedProbe = length == CorrelatedProbeSize
            && data[0] is CtrlProbe or CtrlProbeEcho;
        if (isCorrelatedProbe || length <= 2)
        {
            return DatagramKind.PeerControl;
        }

        if (length == KeepalivePingSize
            && (data[0] == CtrlKeepalivePing || data[0] == CtrlKeepalivePong))
        {
            return DatagramKind.PeerControl;
        }

        // Warm-start is tested only after the 5-byte keepalive and 13-byte probe checks, and it
        // needs an exact 4-byte match of all four bytes.
        if (IsWarmStart(data, length))
        {
            return DatagramKind.WarmStart;
        }

        // Validation needs more than the 8-byte nonce after the opcode. NACK opcode 0xF9 is
        // neither validation opcode, so NACKs reach the next check.
        if (length > ValidationNonceSize
            && (data[0] == CtrlValidate || data[0] == CtrlValidateEcho))
        {
            return DatagramKind.PeerValidation;
        }

        if (IsNack(data, length))
        {
            return DatagramKind.PeerControl;
        }
        // Whatever is left becomes media once it has at least a 6-byte fragment header and one
        // payload byte. Datagrams of 3 to 6 bytes that match nothing above are Unknown.
        return length >= FragmentHeaderSize + 1 ? DatagramKind.Media : DatagramKind.Unknown;
    }

    /// <summary>
    /// A peer NACK datagram: CtrlNack magic, then 1..NackMaxEntries 4-byte
    /// (messageId, fragmentIndex) entries.
    /// </summary>
    public static bool IsNack(byte[] data, int length)
    {
        // The smallest valid NACK is 6 bytes (the header and one entry) and the largest is 34 (the
        // header and 8 entries). A length of 7 gives one whole entry but fails the remainder check
        // below.
        if (data == null || length < NackHeaderSize + NackEntrySize)
        {
            return false;
        }

        if (data[0] != CtrlNack || data[1] != CtrlNackMagic)
        {
            return false;
        }
        int entries = (length - NackHeaderSize) / NackEntrySize;
        if (entries is < 1 or > NackMaxEntries)
        {
            return false;
        }
        return (length - NackHeaderSize) % NackEntrySize == 0;
    }

    /// <summary>The four-byte warm-start datagram.</summary>
    public static byte[] BuildWarmStart()
        => [WarmStartMagic, (byte)'R', (byte)'D', 9];

    public static bool IsWarmStart(byte[] data, int length)
        => data != null && length == WarmStartSize && data.Length >= WarmStartSize
            && data[0] == WarmStartMagic && data[1] == (byte)'R' && data[2] == (byte)'D' && data[3] == 9;

    public static bool IsConfirm(byte[] data, int length)
        => data != null && length == ConfirmSize && data[0] == CtrlConfirm;

    public static byte[] BuildConfirm() => [CtrlConfirm];

    /// <summary>
    /// Only the echo opcode matches, and the 12 bytes after it must equal the nonce the caller
    /// sent.
    /// </summary>
    public static bool IsCorrelatedProbeEcho(ReadOnlySpan<byte> data, ReadOnlySpan<byte> nonce)
        => nonce.Length == ProbeNonceSize
            && data.Length == CorrelatedProbeSize
            && data[0] == CtrlProbeEcho
            && data[1..].SequenceEqual(nonce);

    /// <summary>
    /// Only the two probe opcodes are accepted. The nonce must be exactly 12 bytes, otherwise an
    /// exception is thrown.
    /// </summary>
    public static byte[] BuildCorrelatedProbe(byte opcode, ReadOnlySpan<byte> nonce)
    {
        if (opcode is not CtrlProbe and not CtrlProbeEcho)
        {
            throw new ArgumentOutOfRangeException(nameof(opcode));
        }

        if (nonce.Length != ProbeNonceSize)
        {
            throw new ArgumentException($"probe nonce must be {ProbeNonceSize} bytes", nameof(nonce));
        }

        var data = new byte[CorrelatedProbeSize];
        data[0] = opcode;
        nonce.CopyTo(data.AsSpan(1));
        return data;
    }

    /// <summary>
    /// Builds a NACK datagram listing the still-missing fragments of one message.
    /// </summary>
    public static byte[] BuildNack(ushort messageId, IReadOnlyList<int> missingIndices)
    {
        // Only the first 8 indices are sent; the caller's list order decides which ones.
        int count = Math.Min(missingIndices.Count, NackMaxEntries);
        var data = new byte[NackHeaderSize + count * NackEntrySize];
        data[0] = CtrlNack;
        data[1] = CtrlNackMagic;
        for (int entry = 0; entry < count; entry++)
        {
            // Each entry holds the message id and then the fragment index, both big-endian 16-bit.
            // Entry 2 starts at offset 2 + 2*4 = 10.
            int offset = NackHeaderSize + entry * NackEntrySize;
            data[offset] = (byte)(messageId >> 8);
            data[offset + 1] = (byte)(messageId & 0xFF);
            int index = missingIndices[entry];
            data[offset + 2] = (byte)(index >> 8);
            data[offset + 3] = (byte)(index & 0xFF);
        }

        return data;
    }

    /// <summary>(messageId, fragmentIndex) of one NACK entry, or (0, -1) when out of range.</summary>
    public static (ushort Message, int Fragment) ReadNackEntry(byte[] data, int length, int entry)
    {
        int offset = NackHeaderSize + entry * NackEntrySize;
        // The first test catches a negative entry, whose offset falls below the header. The second
        // rejects entries that run past the received length.
        if (offset < NackHeaderSize || offset + NackEntrySize > length)
        {
            return (0, -1);
        }
        return (ReadUInt16(data, offset), ReadUInt16(data, offset + 2));
    }

    /// <summary>Entry count of a received NACK (caller already checked <see cref="IsNack" />).</summary>
    public static int NackEntryCount(int length)
        => length <= NackHeaderSize ? 0 : Math.Min(NackMaxEntries, (length - NackHeaderSize) / NackEntrySize);

    /// <summary>The 12-byte RFC 8489 transaction identifier (bytes 8..19).</summary>
    public static byte[] TransactionId(byte[] data)
    {
        var id = new byte[StunTransactionIdSize];
        Buffer.BlockCopy(data, StunTransactionIdOffset, id, 0, StunTransactionIdSize);
        return id;
    }

    /// <summary>
    /// Uppercase hex of the same 12 bytes that TransactionId copies, 24 characters long. Equal ids
    /// give equal strings, so the result can serve as a lookup key.
    /// </summary>
    public static string TransactionKey(byte[] data)
        => Convert.ToHexString(data, StunTransactionIdOffset, StunTransactionIdSize);

    /// <summary>The transaction id of a serialized STUN message; the same read as <see cref="TransactionId"/>, named for the sending side.</summary>
    public static byte[] TransactionIdOfSent(byte[] serialized) => TransactionId(serialized);

    public static byte[] NewTransactionId()
    {
        // Filled from the cryptographic random generator, so ids are unpredictable.
        var id = new byte[StunTransactionIdSize];
        RandomNumberGenerator.Fill(id);
        return id;
    }

    /// <summary>
    /// Serializes an <see cref="IPEndPoint"/> as a STUN XOR-ADDRESS value
    /// attribute (RFC 5389 §15.2). Only IPv4 is generated by this transport.
    /// </summary>
    public static byte[] BuildXorAddress(IPEndPoint endpoint, byte[] transactionId)
    {
        // IPv4 addresses give 4 bytes and IPv6 addresses 16, so any IPv6 endpoint takes the
        // exception path.
        byte[] address = endpoint.Address.GetAddressBytes();
        if (address.Length != 4)
        {
            throw new ArgumentException("only IPv4 XOR-ADDRESS is used by this transport", nameof(endpoint));
        }

        var value = new byte[8];
        // The port is XORed with the cookie's high 16 bits, 0x2112.
        ushort xport = (ushort)(endpoint.Port ^ (StunMagicCookie >> 16));
        value[0] = 0x00;
        value[1] = 0x01; // IPv4
        value[2] = (byte)(xport >> 8);
        value[3] = (byte)xport;
        for (int index = 0; index < 4; index++)
        {
            // Each address byte is XORed with the matching cookie byte; RFC 5389 keys only IPv6
            // with the transaction id.
            value[4 + index] = (byte)(address[index] ^ (StunMagicCookie >> (24 - 8 * index)) & 0xFF);
        }

        return value;
    }

    public static IPEndPoint? ReadXorAddress(byte[] value, byte[] transactionId)
        => ReadXorAddress(value, 0, transactionId);

    /// <summary>
    /// Reads an IPv4 XOR address that is XORed with the magic cookie only.
    /// </summary>
    public static IPEndPoint? ReadXorAddressWithoutTransactionId(byte[] value)
        => ReadXorAddress(value, 0, null);

    private static IPEndPoint? ReadXorAddress(byte[] value, int valueOffset, byte[]? transactionId)
    {
        // Returns null when fewer than 8 bytes are available at the offset, or when the family
        // bytes are not 0x00 0x01.
        if (value == null || value.Length < valueOffset + 8)
        {
            return null;
        }

        if (value[valueOffset] != 0x00 || value[valueOffset + 1] != 0x01)
        {
            return null; // only IPv4 is parsed on this transport
        }

        ushort xport = (ushort)((value[valueOffset + 2] << 8) | value[valueOffset + 3]);
        // Reverses the port XOR from BuildXorAddress; the address bytes below reverse the cookie
        // XOR byte by byte.
        int port = xport ^ (int)(StunMagicCookie >> 16);
        var address = new byte[4];
        for (int index = 0; index < 4; index++)
        {
            address[index] = (byte)(value[valueOffset + 4 + index] ^ (StunMagicCookie >> (24 - 8 * index) & 0xFF));
        }

        return new IPEndPoint(new IPAddress(address), port);
    }

    /// <summary>
    /// A 32-bit STUN attribute value, for LIFETIME.
    /// </summary>
    public static byte[] UInt32Value(uint value)
    {
        var bytes = new byte[4];
        WriteUInt32(bytes, 0, value);
        return bytes;
    }

    /// <summary>
    /// A missing or shorter-than-4-byte value reads as a lifetime of 0.
    /// </summary>
    public static uint ReadLifetime(byte[] value)
        => value != null && value.Length >= 4 ? ReadUInt32(value, 0) : 0;

    /// <summary>
    /// The value of a CHANNEL-NUMBER attribute (RFC 8656 §18.5): a 16-bit channel
    /// number followed by two "must be zero" bytes.
    /// </summary>
    public static byte[] ChannelNumberValue(ushort channel)
        => [(byte)(channel >> 8), (byte)(channel & 0xFF), 0, 0];

    /// <summary>
    /// Big-endian writes with no bounds check of their own, so a short buffer throws
    /// IndexOutOfRangeException. The two readers below behave the same way.
    /// </summary>
    public static void WriteUInt32(byte[] target, int offset, uint value)
    {
        target[offset] = (byte)(value >> 24);
        target[offset + 1] = (byte)(value >> 16);
        target[offset + 2] = (byte)(value >> 8);
        target[offset + 3] = (byte)value;
    }

    public static ushort ReadUInt16(byte[] data, int offset)
        => (ushort)((data[offset] << 8) | data[offset + 1]);

    public static uint ReadUInt32(byte[] data, int offset)
        => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16)
           | ((uint)data[offset + 2] << 8) | data[offset + 3];
}
