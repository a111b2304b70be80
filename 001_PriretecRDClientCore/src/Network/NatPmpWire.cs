using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// What the gateway granted or refused for one map request.
/// </summary>
public readonly record struct NatPmpMapResponse(int InternalPort, int ExternalPort, int LifetimeSeconds);

/// <summary>
/// Bytes of NAT-PMP (RFC 6886), kept free of any socket.
///
/// RFC 6887 (PCP) carries the same idea over a different, incompatible wire format — taking a
/// PCP answer for a NAT-PMP grant is the usual silent failure, so this class speaks the older
/// protocol only and claims exactly that.
/// </summary>
public static class NatPmpWire
{
    public const byte Version = 0;
    public const byte AddressOpcode = 0;
    public const byte MapUdpOpcode = 1;
    public const byte MapTcpOpcode = 2;

    /// <summary>Responses set the top bit of the request opcode ("Response = Operation + 128").</summary>
    public const byte ResponseBit = 128;

    /// <summary>Public-address request size (RFC 6886 §3.2).</summary>
    public const int AddressRequestBytes = 2;

    /// <summary>Public-address answer size (RFC 6886 §3.2).</summary>
    public const int AddressResponseBytes = 12;

    /// <summary>Map request size (RFC 6886 §3.3).</summary>
    public const int MapRequestBytes = 12;

    /// <summary>Map answer size (RFC 6886 §3.3).</summary>
    public const int MapResponseBytes = 16;

    public static byte[] BuildAddressRequest() => new byte[] { Version, AddressOpcode };

    /// <summary>
    /// target external port 0 asks the gateway to pick one — the useful form for probing, since
    /// most consumer gateways apply their own high-numbered external port and a caller
    /// that suggests a low one is routinely refused as out of range.
    /// A suggestion is still honoured when the gateway can, and the answer reports the choice.
    /// </summary>
    public static byte[] BuildMapRequest(byte opcode, int internalPort, int suggestedExternalPort, int lifetimeSeconds)
    {
        if (opcode != MapUdpOpcode && opcode != MapTcpOpcode)
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, "only the UDP and TCP map opcodes exist");
        }
        // Internal port 0 is rejected, so every request built here names one specific internal
        // port.
        if (internalPort <= 0 || internalPort > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(internalPort));
        }
        // Port 0 is allowed here and leaves the choice of external port to the gateway.
        if (suggestedExternalPort < 0 || suggestedExternalPort > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(suggestedExternalPort));
        }
        // A fresh array is all zero, which supplies the reserved bytes 2-3.
        var request = new byte[MapRequestBytes];
        request[0] = Version;
        request[1] = opcode;
        // Bytes 2-3 are the reserved field and must be zero on send.
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4, 2), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6, 2), (ushort)suggestedExternalPort);
        // Lifetime 0 stays 0 for deletion; anything else is clamped to 60..86400 before being
        // written.
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(8, 4), (uint)NatPmpPolicy.LifetimeSeconds(lifetimeSeconds));
        return request;
    }

    public static bool TryParseAddressResponse(ReadOnlySpan<byte> response, out IPAddress? address, out string failure)
    {
        address = null;
        if (!TryCheckHeader(response, AddressOpcode, AddressResponseBytes, out failure))
        {
            return false;
        }
        // Bytes 4-7, the epoch, are not read. Bytes 8-11 hold the address in network order, which
        // the byte-array constructor takes as is.
        var bytes = response.Slice(8, 4).ToArray();
        var parsed = new IPAddress(bytes);
        // RFC 6886 §3.2 asks for the EXTERNAL address. Most gateways give one, but some report their
        // WAN-side interface address, which has been observed as a private address on a CGNAT link
        // (a WAN interface at 10.1.0.50 reporting 10.1.0.1) and as the
        // gateway itself (10.1.0.1) behind one more NAT. Neither makes a granted port unusable, so
        // such an address is accepted as a gateway boundary.
        if (!NatClassifier.IsPublicAddress(parsed) && !IsGatewayBoundary(parsed))
        {
            failure = $"the router reported {parsed}, which is not a public IPv4 address";
            return false;
        }
        address = parsed;
        failure = string.Empty;
        return true;
    }

    /// <summary>A non-loopback IPv4 address other than the wildcard: in practice the WAN end of a
    /// second NAT layer answering as the gateway itself.</summary>
    private static bool IsGatewayBoundary(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork
        && !IPAddress.IsLoopback(address)
        && !address.Equals(IPAddress.Any);

    public static bool TryParseMapResponse(ReadOnlySpan<byte> response, byte requestOpcode, out NatPmpMapResponse mapping, out string failure)
    {
        mapping = default;
        if (!TryCheckHeader(response, requestOpcode, MapResponseBytes, out failure))
        {
            return false;
        }
        // Layout after the 4-byte header and 4-byte epoch: internal port at 8-9, external port at
        // 10-11, lifetime at 12-15, all big-endian.
        var internalPort = BinaryPrimitives.ReadUInt16BigEndian(response.Slice(8, 2));
        var externalPort = BinaryPrimitives.ReadUInt16BigEndian(response.Slice(10, 2));
        var lifetime = BinaryPrimitives.ReadUInt32BigEndian(response.Slice(12, 4));
        if (externalPort == 0 && lifetime != 0)
        {
            // RFC 6886 §3.3: external port 0 is only legal to delete a mapping (lifetime 0).
            failure = "the router answered a non-zero lifetime for external port 0";
            return false;
        }
        mapping = new NatPmpMapResponse(
            internalPort,
            externalPort,
            (int)Math.Min(int.MaxValue, lifetime));
        failure = string.Empty;
        return true;
    }

    private static bool TryCheckHeader(ReadOnlySpan<byte> response, byte requestOpcode, int expectedBytes, out string failure)
    {
        failure = string.Empty;
        // Length is checked before any indexing, so a short datagram fails with a message instead
        // of throwing. Longer datagrams are accepted and the surplus is ignored.
        if (response.Length < expectedBytes)
        {
            failure = $"the answer is {response.Length} bytes, {expectedBytes} are required";
            return false;
        }
        if (response[0] != Version)
        {
            failure = $"unsupported protocol version {response[0]}";
            return false;
        }
        // An address answer must carry 128 (0x80), a UDP map answer 129 (0x81) and a TCP map
        // answer 130. An answer to a different request is rejected.
        if (response[1] != (byte)(requestOpcode | ResponseBit))
        {
            failure = $"the answer's opcode 0x{response[1]:X2} is not this request's answer";
            return false;
        }
        var result = BinaryPrimitives.ReadUInt16BigEndian(response.Slice(2, 2));
        // The result code is checked after version and opcode, so it is only interpreted for an
        // answer that belongs to this request.
        if (result != 0)
        {
            // A nonzero result means no mapping was created and must not be relied on.
            failure = DescribeResult(result);
            return false;
        }
        return true;
    }

    public static string DescribeResult(ushort code) => code switch
    {
        0 => "success",
        1 => "unsupported version (RESULT_UNSUP_VERSION)",
        2 => "not authorized (RESULT_NOT_AUTHORIZED) — the router refused the mapping",
        3 => "network failure (RESULT_NETWORK_FAILURE)",
        4 => "out of resources (RESULT_OUT_OF_RESOURCES)",
        5 => "unsupported opcode (RESULT_UNSUP_OPCODE)",
        _ => $"unknown result code {code}",
    };
}
