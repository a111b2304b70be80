using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Common.Net;

/// <summary>
/// Address clients should dial for the shared STUN UDP listener.
/// Uses an explicit name or address when set; otherwise host or forwarded host headers
/// may be used to derive a public endpoint.
/// </summary>
public static class StunAdvertisement
{
    public const string AdvertiseHostVariable = "STUN_ADVERTISE_HOST";

    public static string? FromEnvironment(
        int listeningPort,
        string? hostHeader,
        string? forwardedHostHeader,
        bool boundToLoopback) =>
        Build(
            listeningPort,
            hostHeader,
            forwardedHostHeader,
            Environment.GetEnvironmentVariable(AdvertiseHostVariable),
            boundToLoopback);

    public static string? Build(
        int listeningPort,
        string? hostHeader,
        string? forwardedHostHeader,
        string? advertiseHost,
        bool boundToLoopback)
    {
        // An invalid listening port yields no advertisement, even when an explicit host is
        // configured.
        if (listeningPort is < 1 or > 65535)
        {
            return null;
        }

        // A configured host wins over the headers and the loopback check. Its own port replaces
        // the listening port: "hub:3479" gives "stun:hub:3479", while "hub" with 3478 gives
        // "stun:hub:3478".
        if (TryParseAddress(advertiseHost, out var host, out var endpointPort))
        {
            return $"stun:{host}:{endpointPort ?? listeningPort}";
        }

        if (boundToLoopback)
        {
            return null;
        }

        // The forwarded host beats Host, and any header port is dropped: "a.example:8443" gives
        // "stun:a.example:3478".
        var publicHost = FirstHost(forwardedHostHeader) ?? FirstHost(hostHeader);
        return publicHost == null ? null : $"stun:{publicHost}:{listeningPort}";
    }

    public static string? FirstHost(string? value) =>
        TryParseAddress(value, out var host, out _) ? host : null;

    private static bool TryParseAddress(
        string? value,
        out string host,
        out int? port)
    {
        host = "";
        port = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the first comma-separated entry counts. Bracketed forms are rejected, and
        // unbracketed IPv6 fails the port check, so IPv6 is never accepted.
        var address = value.Split(',')[0].Trim();
        if (address.Length is > 253 or 0 ||
            address.StartsWith('[') ||
            !address.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_'))
        {
            return false;
        }

        var endpointSeparator = address.IndexOf(':');
        if (endpointSeparator >= 0)
        {
            var endpointPort = address[(endpointSeparator + 1)..];
            if (endpointPort.Length == 0 ||
                !endpointPort.All(char.IsDigit) ||
                !int.TryParse(endpointPort, out var parsedPort) ||
                parsedPort is < 1 or > 65535)
            {
                return false;
            }

            port = parsedPort;
            address = address[..endpointSeparator];
        }

        // An empty host, or one made only of '-', '.' or '_', is rejected.
        if (address.Length == 0 || !address.Any(char.IsLetterOrDigit))
        {
            return false;
        }

        host = address;
        return true;
    }
}

/// <summary>
/// RFC 5389 binding response used by the hub UDP listener.
/// </summary>
public static class StunBindingResponder
{
    public const int HeaderSize = 20;
    public const int ResponseSize = HeaderSize + 12;

    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccessResponse = 0x0101;
    private const ushort AttributeXorMappedAddress = 0x0020;

    public static bool IsBindingRequest(ReadOnlySpan<byte> request)
    {
        // STUN messages start with two zero bits. The length must be a multiple of 4 and match the
        // datagram exactly.
        if (request.Length < HeaderSize ||
            (request[0] & 0xC0) != 0)
        {
            return false;
        }

        int messageLength = (request[2] << 8) | request[3];
        if ((messageLength & 3) != 0 ||
            HeaderSize + messageLength != request.Length)
        {
            return false;
        }

        uint cookie = ((uint)request[4] << 24) |
                      ((uint)request[5] << 16) |
                      ((uint)request[6] << 8) |
                      request[7];
        if (cookie != MagicCookie)
        {
            return false;
        }

        int messageType = (request[0] << 8) | request[1];
        return messageType == BindingRequest;
    }

    public static byte[]? TryRespond(ReadOnlySpan<byte> request, IPEndPoint source)
    {
        // Only IPv4 sources are answered, because the response is sized for a 4-byte address.
        if (source.AddressFamily != AddressFamily.InterNetwork ||
            !IsBindingRequest(request))
        {
            return null;
        }

        var response = new byte[ResponseSize];
        response[0] = (byte)(BindingSuccessResponse >> 8);
        response[1] = (byte)(BindingSuccessResponse & 0xFF);
        response[2] = 0;
        response[3] = 12;
        response[4] = (byte)(MagicCookie >> 24);
        response[5] = (byte)((MagicCookie >> 16) & 0xFF);
        response[6] = (byte)((MagicCookie >> 8) & 0xFF);
        response[7] = (byte)(MagicCookie & 0xFF);
        // Echoing the transaction id lets the client match this response to its request.
        request.Slice(8, 12).CopyTo(response.AsSpan(8, 12));

        response[HeaderSize] = 0;
        response[HeaderSize + 1] = (byte)AttributeXorMappedAddress;
        response[HeaderSize + 2] = 0;
        response[HeaderSize + 3] = 8;
        response[HeaderSize + 4] = 0;
        response[HeaderSize + 5] = 1;

        // The port is XORed with the cookie's top 16 bits, so 50000 (0xC350) becomes 0xE242.
        int xPort = source.Port ^ 0x2112;
        response[HeaderSize + 6] = (byte)(xPort >> 8);
        response[HeaderSize + 7] = (byte)xPort;

        var address = source.Address.GetAddressBytes();

        for (var i = 0; i < 4; i++)
        {
            response[HeaderSize + 8 + i] =
                (byte)(address[i] ^ ((MagicCookie >> (24 - 8 * i)) & 0xFF));
        }

        return response;
    }
}
