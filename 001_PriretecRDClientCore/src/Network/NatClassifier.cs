using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Decides OUR OWN NAT type from the observed reflexive endpoints. The socket agent observes;
/// this judges. RFC 4787 terminology: mapping (Endpoint-Independent / Address-Dependent /
/// Address and Port-Dependent) versus filtering (the inbound part, which the client CANNOT observe
/// without a cooperating unsolicited-inbound tester — so Full / Restricted / Port-Restricted are
/// recorded as known-unknown rather than guessed).
/// </summary>
public static class NatClassifier
{
    /// <summary>RFC 6598 carrier-grade shared address space, 100.64.0.0/10. A NAT here is a CGNAT.</summary>
    public static bool IsSharedAddressSpace(IPAddress address)
    {
        // Only IPv4 can fall in this range. An IPv6 address, including an IPv4-mapped one, reports
        // InterNetworkV6 and returns false. Null also returns false, so a caller can pass the
        // address of an absent local endpoint.
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var b = address.GetAddressBytes();
        return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
    }

    /// <summary>A routable, globally reachable IPv4 address.</summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        // This runs first so that a 100.64/10 address is never counted as public, because none of
        // the later tests would exclude it.
        if (IsSharedAddressSpace(address))
        {
            return false;
        }
        var b = address.GetAddressBytes();
        if (b[0] == 0 || b[0] == 10 || b[0] == 127)
        {
            return false;
        }
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
        {
            return false;
        }
        if (b[0] == 192 && b[1] == 168)
        {
            return false;
        }
        if (b[0] == 169 && b[1] == 254)
        {
            return false;
        }
        // 224 and up covers multicast, the 240/4 reserved block and the limited broadcast address.
        if (b[0] >= 224)
        {
            return false;
        }
        return true;
    }

    /// <summary>Classifies the NAT type. Pure: the reachability poller does the sampling, this judges.</summary>
    public static NatClassification Classify(NatEvidence evidence)
    {
        // A null list is treated as no answers, which ends at Unknown below.
        var mappings = evidence.Mappings ?? Array.Empty<NatMapping>();

        // One mapping per responding server: the answer that carried the reflexive endpoint.
        var reflexivePerServer = mappings
            .Where(m => m.Reflexive != null)
            .GroupBy(m => m.Server, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        int answered = reflexivePerServer.Count;
        if (answered == 0)
        {
            // No reflexive answer at all is Indeterminate, not Blocked.
            return new NatClassification(NatType.Unknown,
                "No STUN server gave a verified reflexive answer, so the NAT type cannot be determined.", false, 0);
        }

        // The first server's endpoint stands in for all of them in the Open test and the cone
        // message. Whenever sameMapping is true they are all equal anyway.
        var reflexive = reflexivePerServer[0].Reflexive;
        bool sameMapping = answered >= 2 && AllSame(reflexivePerServer);

        // CGNAT is visible either as our own address or as the observed reflexive address.
        bool ownAddressIsCgnat = IsSharedAddressSpace(evidence.LocalEndPoint?.Address);
        bool observedIsCgnat = reflexivePerServer.Any(m => IsSharedAddressSpace(m.Reflexive!.Address));
        // CGNAT takes precedence over every later outcome, including Open and Symmetric.
        if (ownAddressIsCgnat || observedIsCgnat)
        {
            // With a single answer, neither flag is set, so the message ends with a plain full
            // stop and the mapping is reported as not shown to be the same.
            bool destinationDependent = answered >= 2 && !sameMapping;
            return new NatClassification(
                NatType.Cgnat,
                "The socket sits in carrier-grade shared address space (RFC 6598 100.64.0.0/10)"
                + (destinationDependent
                    ? "; the mapping is also destination-dependent (symmetric), so hole punching is unreliable."
                    : sameMapping
                        ? "; the mapping is endpoint-independent, so a direct path may still be possible."
                        : "."),
                sameMapping,
                answered);
        }

        // Open Internet: our own public, routable address and the observed endpoint is the same
        // address:port. Requires the BOUND address too — see NatEvidence.LocalEndPoint.
        if (evidence.LocalEndPoint != null
            && IsPublicAddress(evidence.LocalEndPoint.Address)
            && evidence.LocalEndPoint.Equals(reflexive))
        {
            // Equality covers both address and port. A public bound address whose port was
            // rewritten falls through to the multi-server comparison.
            return new NatClassification(NatType.Open,
                "The bound public endpoint, including its port, matches the reflexive endpoint; no endpoint translation was observed.",
                true, answered);
        }

        // This is reached only when the endpoint is neither CGNAT nor Open.
        if (answered < 2)
        {
            // One sample cannot separate cone from symmetric without guessing. Unknown beats wrong.
            return new NatClassification(NatType.Unknown,
                "Only one STUN server answered; mapping behaviour needs at least two servers to compare.",
                false, answered);
        }

        if (!sameMapping)
        {
            return new NatClassification(NatType.Symmetric,
                "Different STUN servers saw different reflexive endpoints (" + Describe(reflexivePerServer)
                + "): the NAT assigns a destination-dependent mapping, which hole punching cannot reliably traverse.",
                false, answered);
        }

        // Endpoint-independent mapping observed by multiple different servers: a cone NAT. Reported
        // as endpoint-independent MAPPING only — the filtering half cannot be proven from here, so
        // it is named Unknown rather than Restricted/Port-Restricted. See class notes.
        return new NatClassification(NatType.Unknown,
            $"The same reflexive endpoint came back from {answered} servers ({reflexive}): the mapping is "
            + "endpoint-independent (a cone NAT, so P2P is worth attempting), but Full / Restricted / Port-Restricted "
            + "cannot be told apart without an unsolicited-inbound test.",
            true, answered);
    }

    /// <summary>
    /// Relies on a non-empty list whose entries all carry a Reflexive, which the filter in Classify
    /// guarantees.
    /// </summary>
    private static bool AllSame(List<NatMapping> m) => m.All(x => x.Reflexive!.Equals(m[0].Reflexive));

    private static string Describe(List<NatMapping> m) =>
        string.Join(", ", m.Select(x => $"{x.Server}→{x.Reflexive}"));
}

/// <summary>
/// Decides when our OWN reflexive endpoint has moved, which makes the published endpoints stale.
///
/// THIS IS OUR OWN ROUTER, NOT THE PEER'S PUBLIC OBSERVATION. A NAT move invalidates every endpoint
/// we advertised, and we receive no signal for it.
/// </summary>
public static class NatEndpointChange
{
    /// <summary>True when address OR port differs. An identical endpoint is NOT a change — re-advertising
    /// identical endpoints would churn the rendezvous record for nothing.</summary>
    public static bool Moved(IPEndPoint? previous, IPEndPoint current) =>
        previous != null && !previous.Equals(current);

    /// <summary>True only when the address survived but the port did not. That combination is the
    /// failure a sequential NAT causes — the host is still addressable while the old port's mapping
    /// has expired.</summary>
    public static bool PortOnly(IPEndPoint? previous, IPEndPoint current) =>
        previous != null && previous.Address.Equals(current.Address) && previous.Port != current.Port;
}
