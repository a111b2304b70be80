// Stand-in for SIPSorcery's SIPSorcery.Net STUN classes (the package is not served here): only the members
// UdpTransportBackend and TurnStreamClient call. Builds and parses RFC 5389 messages, appends
// MESSAGE-INTEGRITY (HMAC-SHA1) and FINGERPRINT (CRC-32); XOR address coding stays in UdpWireProtocol.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SIPSorcery.Net;

public enum STUNMessageTypesEnum : ushort
{
    BindingRequest = 0x0001,
    Allocate = 0x0003,
    Refresh = 0x0004,
    CreatePermission = 0x0008,
    ChannelBind = 0x0009,
    SendIndication = 0x0016,
    DataIndication = 0x0017,
    AllocateSuccessResponse = 0x0103,
    RefreshSuccessResponse = 0x0104,
    CreatePermissionSuccessResponse = 0x0108,
    ChannelBindSuccessResponse = 0x0109,
    AllocateErrorResponse = 0x0113,
}

public enum STUNAttributeTypesEnum : ushort
{
    Username = 0x0006,
    MessageIntegrity = 0x0008,
    ErrorCode = 0x0009,
    ChannelNumber = 0x000C,
    Lifetime = 0x000D,
    XORPeerAddress = 0x0012,
    Data = 0x0013,
    Realm = 0x0014,
    Nonce = 0x0015,
    XORRelayedAddress = 0x0016,
    RequestedTransport = 0x0019,
    XORMappedAddress = 0x0020,
    FingerPrint = 0x8028,
}

public class STUNHeader
{
    internal const int Length = 20;
    internal const uint MagicCookie = 0x2112A442;

    public STUNMessageTypesEnum MessageType { get; set; }
    public byte[] TransactionId { get; set; } = RandomNumberGenerator.GetBytes(12);
}

public class STUNAttribute(STUNAttributeTypesEnum attributeType, byte[] value)
{
    public STUNAttributeTypesEnum AttributeType { get; } = attributeType;
    public byte[] Value { get; } = value;
}

public class STUNMessage
{
    public STUNMessage(STUNMessageTypesEnum messageType) => Header.MessageType = messageType;

    private STUNMessage() { }

    public STUNHeader Header { get; } = new();
    public List<STUNAttribute> Attributes { get; } = new();

    /// <summary>
    /// Encodes header and attributes (each padded to 4 bytes). A key appends MESSAGE-INTEGRITY over everything
    /// before it, with the length field already counting it; a fingerprint then covers the integrity too.
    /// </summary>
    public byte[] ToByteBuffer(byte[]? messageIntegrityKey, bool addFingerprint)
    {
        var body = new MemoryStream();
        foreach (var attribute in Attributes)
            WriteAttribute(body, (ushort)attribute.AttributeType, attribute.Value);

        var message = Frame(body, messageIntegrityKey is null ? 0 : 24);
        if (messageIntegrityKey is not null)
        {
            var mac = HMACSHA1.HashData(messageIntegrityKey, message);
            WriteAttribute(body, (ushort)STUNAttributeTypesEnum.MessageIntegrity, mac);
            message = Frame(body, 0);
        }
        if (addFingerprint)
        {
            var crc = Crc32(Frame(body, 8)) ^ 0x5354554E;
            var value = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(value, crc);
            WriteAttribute(body, (ushort)STUNAttributeTypesEnum.FingerPrint, value);
            message = Frame(body, 0);
        }
        return message;
    }

    /// <summary>Reads one message; null when the buffer is not STUN. Unknown attributes are kept as they are.</summary>
    public static STUNMessage? ParseSTUNMessage(byte[] buffer, int length)
    {
        if (buffer is null || length < STUNHeader.Length || length > buffer.Length || (buffer[0] & 0xC0) != 0
            || BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4)) != STUNHeader.MagicCookie)
            return null;
        int end = STUNHeader.Length + BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2));
        if (end > length) return null;

        var message = new STUNMessage();
        message.Header.MessageType = (STUNMessageTypesEnum)BinaryPrimitives.ReadUInt16BigEndian(buffer);
        message.Header.TransactionId = buffer.AsSpan(8, 12).ToArray();
        for (int at = STUNHeader.Length; at + 4 <= end;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(at));
            int size = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(at + 2));
            if (at + 4 + size > end) return null;
            // Every attribute comes back as a plain STUNAttribute holding raw bytes. SIPSorcery's
            // parser instead builds typed subclasses such as STUNXORAddressAttribute for the XOR
            // address types.
            message.Attributes.Add(new STUNAttribute((STUNAttributeTypesEnum)type, buffer.AsSpan(at + 4, size).ToArray()));
            at += 4 + ((size + 3) & ~3);
        }
        return message;
    }

    private static void WriteAttribute(Stream body, ushort type, byte[] value)
    {
        Span<byte> head = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(head, type);
        BinaryPrimitives.WriteUInt16BigEndian(head[2..], (ushort)value.Length);
        body.Write(head);
        body.Write(value);
        body.Write(new byte[(4 - value.Length % 4) % 4]);
    }

    /// <summary>Header plus the attributes so far, the length field counting <paramref name="extra"/> more bytes.</summary>
    private byte[] Frame(MemoryStream body, int extra)
    {
        var message = new byte[STUNHeader.Length + body.Length];
        BinaryPrimitives.WriteUInt16BigEndian(message, (ushort)Header.MessageType);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)(body.Length + extra));
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), STUNHeader.MagicCookie);
        Header.TransactionId.AsSpan(0, 12).CopyTo(message.AsSpan(8));
        body.GetBuffer().AsSpan(0, (int)body.Length).CopyTo(message.AsSpan(STUNHeader.Length));
        return message;
    }

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        return ~crc;
    }
}
