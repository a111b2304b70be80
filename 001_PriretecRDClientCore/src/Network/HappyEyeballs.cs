using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>Dual-stack candidate ordering: IPv6 candidates first, then the rest, each
/// family in the order it was offered.</summary>
public static class HappyEyeballs
{
    public static bool IsIpv6(IPEndPoint endpoint) => endpoint.AddressFamily == AddressFamily.InterNetworkV6;

    /// <summary>An address a peer could actually reach from outside.
    ///
    /// Rejects link-local (<c>fe80::/10</c>), site-local (<c>fec0::/10</c>), multicast,
    /// the Teredo tunnel prefix, IPv4-mapped addresses, loopback, the any-address form and
    /// unique-local (<c>fc00::/7</c>).</summary>
    public static bool IsGlobalIpv6(IPAddress address)
    {
        // IPv4 addresses always return false here.
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return false;
        if (address.IsIPv6LinkLocal) return false;
        if (address.IsIPv6SiteLocal) return false;          // deprecated fec0::/10
        if (address.IsIPv6Multicast) return false;
        if (address.IsIPv6Teredo) return false;
        if (address.IsIPv4MappedToIPv6) return false;
        if (Equals(IPAddress.IPv6Loopback, address) || Equals(IPAddress.IPv6None, address) || Equals(IPAddress.IPv6Any, address)) return false;
        var bytes = address.GetAddressBytes();
        // fc00::/7 covers first bytes 0xfc and 0xfd, and masking the low bit matches both.
        return (bytes[0] & 0xfe) != 0xfc;                   // reject fc00::/7 ULA
    }

    /// <summary>IPv6 first, each family in order it was offered.</summary>
    public static IReadOnlyList<IPEndPoint> Order(IEnumerable<IPEndPoint> endpoints) =>
        endpoints.OrderBy(e => IsIpv6(e) ? 0 : 1).ToArray();

    /// <summary>
    /// Each list keeps the offered order, and the input is enumerated only once.
    /// </summary>
    public static (IReadOnlyList<IPEndPoint> Ipv6, IReadOnlyList<IPEndPoint> Other) Split(IEnumerable<IPEndPoint> endpoints)
    {
        var ipv6 = new List<IPEndPoint>();
        var other = new List<IPEndPoint>();
        foreach (var endpoint in endpoints)
            (IsIpv6(endpoint) ? ipv6 : other).Add(endpoint);
        return (ipv6, other);
    }

    /// An IPv6 attempt is only worth making when both peers can produce a global address.
    public static bool ShouldAttempt(bool localHasGlobalIpv6, bool peerOfferedIpv6) => localHasGlobalIpv6 && peerOfferedIpv6;
}
