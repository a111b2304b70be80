using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The held port mapping: what the router said it did and when.
/// <paramref name="ExternalAddress"/> and <paramref name="Protocol"/> default to an
/// unknown address and UDP, so port-only construction sites keep their call shape.
/// </summary>
public record UpnpMapping(string Location, string ServiceType, string ExternalPort,
    int InternalPort, DateTimeOffset MappedAt, string? ExternalAddress = null,
    string Protocol = "UDP");

/// <summary>
/// The pure half of UPnP automatic port mapping: whether an address may be advertised —
/// the same seam discipline as <see cref="StunPolicy.Decide"/>.
///
/// The floor: a router cannot map to an address it does not hold, and a private,
/// CGNAT, loopback or link-local answer can never be one of its own.
/// The ceiling: when a public STUN reflexive was verified for this session, the
/// external address must agree with it — disagreement means the gateway in question
/// is not the one observing the path, and a mapping there would connect to nothing.
/// </summary>
public static class UpnpPolicy
{
    /// <summary>Per-call SOAP/HTTP budget.</summary>
    public const int TimeoutMs = 6000;

    /// <summary>
    /// Operator kill-switch: exactly <c>Priretec.RD_UPNP=0</c> disables discovery. The
    /// default — unset, or any other value — leaves mapping enabled.
    /// </summary>
    public static bool Enabled =>
        !string.Equals(Environment.GetEnvironmentVariable("Priretec.RD_UPNP"), "0",
            StringComparison.Ordinal);

    /// <summary>
    /// True when <paramref name="external"/> may be advertised and mapped:
    /// IPv4, not loopback, not in reserved or private space, and — when a public
    /// reflexive was verified this session — equal to it.
    /// </summary>
    public static bool IsAdvertisable(IPAddress external, IPAddress? verifiedReflexive)
    {
        // Only IPv4 addresses are advertised, and IPv6 answers are rejected outright.
        if (external.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
        if (IPAddress.IsLoopback(external))
            return false;
        if (IsNonPublic(external))
            return false;
        // With no verified reflexive the address checks alone decide; with one, only that exact
        // address passes.
        if (verifiedReflexive is not null && !external.Equals(verifiedReflexive))
            return false;
        return true;
    }

    /// <summary>Non-IPv4, 0/8, RFC 1918, CGNAT (100.64/10), link-local, loopback, and
    /// multicast-and-above (224/4).</summary>
    public static bool IsNonPublic(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return true;
        // For IPv4 this yields four bytes in network order, so b[0] is the first dotted octet.
        var b = address.GetAddressBytes();
        // Classified by the first octet, refined by the second. 172.31.x.x and 100.127.x.x are
        // non-public, while 172.32.x.x and 100.128.x.x are public.
        return b[0] switch
        {
            0 => true,                                      // 0/8 "this" network
            10 => true,                                     // 10/8
            127 => true,                                    // 127/8 loopback
            169 when b[1] == 254 => true,                   // 169.254/16 link-local
            172 when b[1] is >= 16 and <= 31 => true,       // 172.16/12
            192 when b[1] == 168 => true,                   // 192.168/16
            100 when b[1] is >= 64 and <= 127 => true,      // 100.64/10 CGNAT
            >= 224 => true,                                 // multicast, class E, broadcast
            _ => false
        };
    }
}
