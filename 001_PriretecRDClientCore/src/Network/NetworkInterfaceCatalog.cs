using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Which local interface addresses a host may send from, and whether an address proposed to send from is
/// still one this host actually owns.
///
/// Only an address on an adapter that is UP, IPv4, not loopback and not link-local is accepted as sendable.
/// Every other address is still enumerated, but it is refused with a reason. That way the log states the
/// cause instead of leaving it to a guess.
/// </summary>
public static class NetworkInterfaceCatalog
{
    /// <summary>
    /// Every interface address in best-first order, each one accepted or refused with a reason.
    ///
    /// Adapters that are up come first, then the lowest route metric, then adapters with a default gateway,
    /// then the connection type, then the name. Virtual, VPN and tunnel interfaces are not removed. They are
    /// ranked with the others and labelled with their kind.
    /// </summary>
    public static IReadOnlyList<CandidateRoute> Plan(IEnumerable<LocalInterfaceInfo> interfaces)
    {
        var routes = new List<CandidateRoute>();

        foreach (var iface in Ordered(interfaces))
        {
            // Loopback is tested before the up state, so a loopback adapter is refused as loopback
            // whether it is up or not. Its addresses never reach the accept branch below.
            if (iface.Kind == LinkKind.Loopback)
            {
                RefuseAll(routes, iface, "loopback carries nothing to a peer");
                continue;
            }
            if (!iface.IsUp)
            {
                // A down adapter's addresses are all refused with its OS status as the reason,
                // even if they would otherwise qualify.
                RefuseAll(routes, iface, $"adapter is {iface.Status}, not {OperationalStatus.Up}");
                continue;
            }
            if (!iface.HasAddress)
            {
                RefuseAll(routes, iface, "adapter is up but has no address (nothing to offer yet)");
                continue;
            }

            foreach (var address in iface.Ipv4)
            {
                if (IsLinkLocal(address))
                    routes.Add(new CandidateRoute(iface, address, false, "APIPA address: no peer is reachable through it"));
                else if (IsLoopbackAddress(address))
                    routes.Add(new CandidateRoute(iface, address, false, "loopback address"));
                else
                    routes.Add(new CandidateRoute(iface, address, true,
                        (iface.Kind is LinkKind.Virtual or LinkKind.Vpn or LinkKind.Tunnel
                            ? $"kept and labelled as {iface.Kind}, ranked with the other adapters rather than removed"
                            : "ranked by route metric and default gateway among the adapters that are up")
                        + " (via " + $"{iface.Kind} adapter \"{iface.Name}\" metric={iface.Metric} gw={iface.Gateway ?? "-"}" + ")"));
            }

            // IPv6 addresses are always refused here, even on an up adapter. This is why
            // CandidateAddresses only ever yields IPv4.
            foreach (var address in iface.Ipv6)
                routes.Add(new CandidateRoute(iface, address, false, "IPv6 address kept for diagnostics only — the punch socket is IPv4"));
        }

        return routes;
    }

    private static void RefuseAll(List<CandidateRoute> routes, LocalInterfaceInfo iface, string reason)
    {
        // An adapter with no address still gets one refused row with the text "(none)". Without it
        // the adapter would leave no trace in the plan or the log.
        var addresses = iface.HasAddress ? iface.Ipv4.Concat(iface.Ipv6).ToArray() : ["(none)"];
        foreach (var address in addresses)
            routes.Add(new CandidateRoute(iface, address, false, reason));
    }

    /// <summary>The accepted addresses only, in plan order.</summary>
    public static IReadOnlyList<string> CandidateAddresses(IEnumerable<LocalInterfaceInfo> interfaces)
        => Plan(interfaces).Where(r => r.Accepted).Select(r => r.Address).ToList();

    /// <summary>
    /// The globally routable IPv6 addresses currently held by an UP interface, without duplicates.
    ///
    /// This query is kept separate from <see cref="CandidateAddresses"/>, which never returns IPv6. A plain
    /// IPv4 caller therefore cannot receive an IPv6 address by accident. A caller that holds a parallel
    /// <see cref="System.Net.Sockets.AddressFamily.InterNetworkV6"/> socket can ask for these instead.
    /// </summary>
    public static IReadOnlyList<string> GlobalIpv6Addresses(IEnumerable<LocalInterfaceInfo> interfaces)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var iface in interfaces)
        {
            // The result follows the order the interfaces were given in, not the best-first order.
            if (!iface.IsUp)
                continue;
            foreach (var literal in iface.Ipv6)
            {
                // A literal that does not parse is skipped rather than failing the whole list.
                if (!IPAddress.TryParse(literal, out var address))
                    continue;
                if (!HappyEyeballs.IsGlobalIpv6(address))
                    continue;
                // The key is the parsed address's canonical text, so two spellings of the same
                // IPv6 address on different adapters are counted once. The comparer also ignores
                // case.
                if (seen.Add(address.ToString()))
                    result.Add(address.ToString());
            }
        }
        return result;
    }

    public static string Describe(IReadOnlyList<CandidateRoute> plan)
        => string.Join("; ", plan.Select(r => r.ToString()));

    /// <summary>
    /// Interfaces in best-first order. Up comes before not up. Then the lowest interface metric wins, then
    /// an interface that has a default gateway, then the connection type. The adapter name comes last, so
    /// the order is stable.
    /// </summary>
    public static IReadOnlyList<LocalInterfaceInfo> Ordered(IEnumerable<LocalInterfaceInfo> interfaces)
        => interfaces
            .OrderBy(i => i.IsUp ? 0 : 1)
            .ThenBy(i => i.Metric)
            .ThenBy(i => string.IsNullOrEmpty(i.Gateway) ? 1 : 0)
            .ThenBy(i => KindRank(i.Kind))
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The rank differs from the enum order: Wi-Fi ranks ahead of Wired. Loopback and any unlisted
    /// value fall to 7.
    /// </summary>
    private static int KindRank(LinkKind kind) => kind switch
    {
        LinkKind.Wifi => 0,
        LinkKind.Wired => 1,
        LinkKind.Cellular => 2,
        LinkKind.Vpn => 3,
        LinkKind.Virtual => 4,
        LinkKind.Tunnel => 5,
        LinkKind.Unknown => 6,
        _ => 7
    };

    /// <summary>
    /// A stable fingerprint of the whole network surface: every interface's name, state, addresses and
    /// gateway, ordered by name.
    /// </summary>
    public static string Signature(IEnumerable<LocalInterfaceInfo> interfaces)
    {
        var builder = new System.Text.StringBuilder();
        // Sorting by name makes the fingerprint independent of the OS enumeration order. Addresses
        // within an adapter keep their reported order, so a reordering of them changes the
        // signature.
        foreach (var iface in interfaces.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append(iface.Name).Append('|')
                   .Append(iface.IsUp ? "up" : iface.Status).Append('|')
                   .Append(iface.Gateway ?? "-").Append('|')
                   .Append(string.Join(",", iface.Ipv4)).Append('|')
                   .Append(string.Join(",", iface.Ipv6)).Append(';');
        }
        return builder.ToString();
    }

    /// <summary>
    /// True only when <paramref name="address"/> is still held by an interface that is up on this host.
    /// </summary>
    public static bool IsStillRoutable(IEnumerable<LocalInterfaceInfo> interfaces, IPAddress? address)
    {
        if (address is null)
            return false;

        // Snapshot stores addresses as IPAddress.ToString output, so the canonical text produced
        // here matches them string for string.
        var text = address.ToString();
        return interfaces.Any(i => i.IsUp && i.Holds(text));
    }

    /// <summary>One entry per interface, best first.</summary>
    public static string Summarize(IReadOnlyList<LocalInterfaceInfo> interfaces)
        => string.Join("; ", Ordered(interfaces).Select(i => i.ToString()));

    public static bool IsLinkLocal(string address)
        => IPAddress.TryParse(address, out var ip)
           && (ip.AddressFamily == AddressFamily.InterNetwork
               ? ip.GetAddressBytes()[0] == 169 && ip.GetAddressBytes()[1] == 254
               : ip.IsIPv6LinkLocal);

    public static bool IsLoopbackAddress(string address)
        => IPAddress.TryParse(address, out var ip) && IPAddress.IsLoopback(ip);

    /// <summary>Every interface the OS reports right now, with its real state. Adapters that cannot be read are skipped.</summary>
    public static IReadOnlyList<LocalInterfaceInfo> Snapshot()
    {
        var result = new List<LocalInterfaceInfo>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                // GetIPProperties or any later read can throw. The catch then drops the whole
                // adapter instead of adding a partial entry.
                var props = nic.GetIPProperties();
                var (ipv4, ipv6) = ReadAddresses(props);

                result.Add(new LocalInterfaceInfo(
                    Id: nic.Id,
                    Name: nic.Name,
                    Description: nic.Description,
                    Kind: Classify(nic.NetworkInterfaceType, nic.Name, nic.Description),
                    IsUp: nic.OperationalStatus == OperationalStatus.Up,
                    Status: nic.OperationalStatus.ToString(),
                    Metric: ReadMetric(nic.Id),
                    Gateway: ReadGateway(props),
                    Ipv4: ipv4,
                    Ipv6: ipv6));
            }
            catch
            {
                // An adapter that cannot be inspected is simply not described.
            }
        }

        return result;
    }

    /// <summary>The interface with the given name, or null when there is none.</summary>
    public static LocalInterfaceInfo? Find(IReadOnlyList<LocalInterfaceInfo> snapshot, string name)
        => snapshot.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    private static (List<string> Ipv4, List<string> Ipv6) ReadAddresses(IPInterfaceProperties props)
    {
        var ipv4 = new List<string>();
        var ipv6 = new List<string>();

        foreach (var unicast in props.UnicastAddresses)
        {
            var address = unicast.Address;
            // Only IPv4 and IPv6 unicast addresses are kept; other families are ignored.
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
                continue;

            // A Teredo service address is real but never a punch candidate.
            if (address.IsIPv6Teredo)
                continue;

            var text = address.ToString();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                // Duplicates reported by the OS are removed within one adapter while keeping the
                // first-seen order.
                if (!ipv4.Contains(text))
                    ipv4.Add(text);
            }
            else if (!ipv6.Contains(text))
                ipv6.Add(text);
        }

        return (ipv4, ipv6);
    }

    /// <summary>
    /// The interface metric for this adapter, taken from <see cref="MetricProvider"/>. The result is 0 when
    /// no provider is set, when the value is unknown or negative, or when the provider throws. Lower is
    /// preferred. When no provider is set, every adapter ties at 0 and <see cref="Ordered"/> falls through
    /// to the connection type and the name.
    /// </summary>
    private static long ReadMetric(string interfaceId)
    {
        // The provider is read once into a local. A concurrent set to null between the check and
        // the call therefore cannot cause a null call.
        var provider = MetricProvider;
        if (provider is null)
            return 0;

        try
        {
            var metric = provider(interfaceId);
            // Null (unknown) and negative values both become 0. That is also the best possible
            // metric, so such an adapter ties with the lowest-metric adapters.
            return metric is { } value && value >= 0 ? value : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Supplies the OS interface metric for an adapter id. The host sets it, so this catalog makes no
    /// platform calls of its own. Returning null means "unknown".
    /// </summary>
    public static Func<string, long?>? MetricProvider { get; set; }

    private static string? ReadGateway(IPInterfaceProperties props)
    {
        try
        {
            // Only the first IPv4 gateway counts, because the punch path is IPv4. An IPv6-only
            // gateway leaves the adapter without a gateway for ranking.
            var gateway = props.GatewayAddresses
                .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(g => g.Address.ToString())
                .FirstOrDefault();
            // An empty string is turned into null so that Ordered, Signature and ToString all
            // treat "no gateway" the same way.
            return string.IsNullOrEmpty(gateway) ? null : gateway;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// What kind of link an adapter is. It is decided from the OS type together with the adapter's own name
    /// and description. The name is what tells apart a VPN client or a hypervisor switch that the OS reports
    /// with a generic type.
    /// </summary>
    public static LinkKind Classify(NetworkInterfaceType type, string name, string description)
    {
        // The text is lower-cased once here, and Contains compares ordinally, so every needle
        // below must be written in lower case.
        var haystack = (name + " " + description).ToLowerInvariant();

        if (type == NetworkInterfaceType.Loopback || haystack.Contains("loopback"))
            return LinkKind.Loopback;

        // VPN clients usually present as ppp/tunnel adapters, so the name wins over the type.
        if (Contains(haystack, "vpn", "wireguard", "wintun", "openvpn", "nordvpn", "protonvpn",
                "anyconnect", "cisco secure", "fortinet", "sandboxie", "tun0", "tap-", "tap adapter", "tap windows"))
            return LinkKind.Vpn;

        // This check runs after the VPN name check, so a VPN that the OS reports as a tunnel is
        // still labelled Vpn.
        if (type == NetworkInterfaceType.Tunnel)
            return LinkKind.Tunnel;

        // This check runs before the Wi-Fi and wired checks, so a name such as "Hyper-V Virtual
        // Ethernet Adapter" becomes Virtual rather than Wired.
        if (Contains(haystack, "hyper-v", "vmware", "virtualbox", "virtual network", "veth", "vswitch",
                "network monitor", "kernel debug", "pseudo", "minifilter"))
            return LinkKind.Virtual;

        if (Contains(haystack, "cellular", "wwan", "broadband", "mobile", "unisoc", "evdo")
            || HasWord(haystack, "lte", "5g")
            || type is NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)
            return LinkKind.Cellular;

        if (type == NetworkInterfaceType.Wireless80211 || Contains(haystack, "wi-fi", "wifi", "wireless", "802.11"))
            return LinkKind.Wifi;

        if (type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
            || Contains(haystack, "ethernet", "gbe", "family controller"))
            return LinkKind.Wired;

        return LinkKind.Unknown;
    }

    private static bool Contains(string text, params string[] needles)
        => needles.Any(n => text.Contains(n, StringComparison.Ordinal));

    private static bool HasWord(string text, params string[] words)
        => text.Split(new[] { ' ', '-', '_', '(', ')', '/', ',', '#', '.' }, StringSplitOptions.RemoveEmptyEntries)
               .Any(token => words.Contains(token));

    /// <summary>
    /// The declaration order here has no effect on ranking; KindRank decides that.
    /// </summary>
    public enum LinkKind
    {
        Wired,
        Wifi,
        Cellular,
        Loopback,
        Tunnel,
        Vpn,
        Virtual,
        Unknown
    }

    /// <summary>
    /// One adapter as the OS describes it right now.
    /// </summary>
    public sealed record LocalInterfaceInfo(
        string Id,
        string Name,
        string Description,
        LinkKind Kind,
        bool IsUp,
        string Status,
        long Metric,
        string? Gateway,
        IReadOnlyList<string> Ipv4,
        IReadOnlyList<string> Ipv6)
    {
        /// <summary>True when <paramref name="address"/> is one this adapter currently holds.</summary>
        public bool Holds(string address)
            => !string.IsNullOrEmpty(address)
               && (Ipv4.Any(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase))
                   || Ipv6.Any(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// False only when both lists are empty. Plan then refuses the adapter with a single
        /// "(none)" row.
        /// </summary>
        public bool HasAddress => Ipv4.Count > 0 || Ipv6.Count > 0;

        public override string ToString()
            => $"{Name} [{Kind}] {(IsUp ? "up" : Status)} metric={Metric} gw={Gateway ?? "-"} "
               + $"ipv4=[{string.Join(" ", Ipv4)}] ipv6=[{string.Join(" ", Ipv6)}]";
    }

    /// <summary>
    /// One address together with whether it was accepted and why it was accepted or refused.
    /// </summary>
    public sealed record CandidateRoute(
        LocalInterfaceInfo Interface,
        string Address,
        bool Accepted,
        string Reason)
    {
        public override string ToString()
            => Accepted
                ? $"{Address} accepted via {Interface.Name}({Interface.Kind}, metric={Interface.Metric}, gw={Interface.Gateway ?? "-"}) — {Reason}"
                : $"{Address} via {Interface.Name}({Interface.Kind}) refused — {Reason}";
    }
}
