using Priretec.RD.Common.Protocol;
using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Deterministically orders and bounds UDP candidates, independent of Android or
/// WinUI transport timing.
/// </summary>
public static class UdpCandidatePolicy
{
    /// <summary>
    /// Maximum number of IPv4 direct candidates kept (before any extra budget).
    /// </summary>
    public const int MaxDirectCandidates = 4;
    /// <summary>Public IPv6 exploration budget. IPv4 direct candidates never
    /// consume this pool.</summary>
    public const int MaxIpv6DirectCandidates = 2;
    /// <summary>
    /// Totals 4 IPv4 direct + 2 IPv6 direct + 1 relay = 7.
    /// </summary>
    public const int MaxRelayCandidates = 1;
    public const int MaxCandidates = 7;

    /// <summary>
    /// Bounds the number of candidates inspected, so a very large collection
    /// never funds an unbounded loop.
    /// </summary>
    private const int MaxCandidatesInspected = 64;

    /// <summary>Rank given to every candidate that is not a known direct type.</summary>
    private const int RelayRank = 6;

    public static TransportCandidate[] Select(IEnumerable<TransportCandidate> candidates) =>
        SelectCore(candidates, extraDirectBudget: 0);

    /// <summary>
    /// Selects a remote peer's candidates with the same ordering and limits as
    /// <see cref="Select"/>, allowing one extra IPv4 direct candidate.
    /// </summary>
    public static TransportCandidate[] SelectRemote(IEnumerable<TransportCandidate> candidates) =>
        SelectCore(candidates, extraDirectBudget: 1);

    /// <summary>
    /// Lower ranks come first: upnp 1, srflx 2, srflx-p 3, IPv4 host 4, IPv6 host 5. Any other
    /// type, "relay" included, gets 6. Type matching ignores case, and a host whose IP does not
    /// parse ranks 4.
    /// </summary>
    public static int Rank(TransportCandidate candidate)
    {
        var type = candidate.Type;
        if (string.Equals(type, "upnp", StringComparison.OrdinalIgnoreCase)) return 1;
        if (string.Equals(type, "srflx", StringComparison.OrdinalIgnoreCase)) return 2;
        if (string.Equals(type, "srflx-p", StringComparison.OrdinalIgnoreCase)) return 3;
        if (string.Equals(type, "host", StringComparison.OrdinalIgnoreCase))
        {
            // IPv6 host addresses rank after every other host address.
            var accepted = System.Net.IPAddress.TryParse(candidate.IP, out var parsed);
            if (accepted && parsed!.AddressFamily == AddressFamily.InterNetworkV6) return 5;
            return 4;
        }
        return RelayRank;
    }

    /// <summary>
    /// Relay and unknown types are not direct.
    /// </summary>
    public static bool IsDirect(TransportCandidate candidate) => Rank(candidate) < RelayRank;

    private static TransportCandidate[] SelectCore(IEnumerable<TransportCandidate>? candidates, int extraDirectBudget)
    {
        // A null collection yields an empty array.
        if (candidates == null) return Array.Empty<TransportCandidate>();

        // A negative extra budget is treated as 0.
        var maxDirect = MaxDirectCandidates + Math.Max(0, extraDirectBudget);
        var selected = new List<TransportCandidate>(MaxCandidates);
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int direct = 0;
        int direct6 = 0;
        int relay = 0;
        int inspected = 0;

        // Order by rank, then run a greedy, budgeted dedup over the result.
        foreach (var candidate in candidates.Where(c => c != null).OrderBy(Rank))
        {
            // Rejected candidates count toward the 64-candidate inspection limit too.
            inspected++;
            // Stop once the inspection limit is reached or every budget is spent.
            if (inspected > MaxCandidatesInspected ||
                (direct >= maxDirect && direct6 >= MaxIpv6DirectCandidates && relay >= MaxRelayCandidates))
            {
                break;
            }

            var parsed = candidate != null;
            // Only ports 1–65535 are accepted.
            if (parsed && (candidate!.Port < 1 || candidate.Port > 65535)) parsed = false;
            if (!parsed || !IPAddress.TryParse(candidate!.IP, out var ip) || !IsUsable(ip)) continue;

            // Relays also rank 6, so they are considered after every direct candidate.
            var isRelay = string.Equals(candidate.Type, "relay", StringComparison.OrdinalIgnoreCase);
            // Only relay candidates and known direct types are admitted.
            if (!isRelay && !IsDirect(candidate)) continue;

            var ipv6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            if (isRelay && relay >= MaxRelayCandidates) continue;
            // IPv6 direct candidates draw only on their own budget of 2, whatever their type.
            if (!isRelay && (ipv6 ? direct6 >= MaxIpv6DirectCandidates : direct >= maxDirect)) continue;

            // Duplicates are dropped by type, normalized address and port.
            var key = $"{candidate.Type.ToLowerInvariant()}:{ip}/{candidate.Port}";
            // The key uses the parsed address, so differently written forms of one address
            // collapse. A duplicate is dropped before it consumes any budget.
            if (!unique.Add(key)) continue;

            // The output always carries the normalized address text and a lowercase type.
            selected.Add(new TransportCandidate(
                ip.ToString(),
                candidate.Port,
                isRelay ? "relay" : candidate.Type.ToLowerInvariant()));
            if (isRelay) relay++;
            else if (ipv6) direct6++;
            else direct++;
        }

        return selected.ToArray();
    }

    /// <summary>
    /// Order-insensitive comparison of type, IP text and port; null equals empty. IP strings are
    /// compared as written, not parsed.
    /// </summary>
    public static bool SameEndpoints(IReadOnlyList<TransportCandidate>? first, IReadOnlyList<TransportCandidate>? second)
    {
        var left = first ?? Array.Empty<TransportCandidate>();
        var right = second ?? Array.Empty<TransportCandidate>();
        if (left.Count != right.Count) return false;

        string Endpoint(TransportCandidate candidate) =>
            $"{candidate.Type.ToLowerInvariant()}|{candidate.IP}|{candidate.Port}";

        return left.Select(Endpoint).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).SequenceEqual(
            right.Select(Endpoint).OrderBy(k => k, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsUsable(IPAddress ip)
    {
        // Rejects loopback, unspecified, broadcast and multicast addresses.
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) ||
            ip.Equals(IPAddress.None) || ip.Equals(IPAddress.IPv6None)) return false;
        // Only multicast is rejected beyond the checks above.
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) return !ip.IsIPv6Multicast;

        var b = ip.GetAddressBytes();
        // An IPv4 address always yields 4 bytes here. A first byte of 224 or more (multicast and
        // above) is rejected.
        return b[0] < 224 && !(b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255);
    }
}
