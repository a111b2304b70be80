/*
 * Takes the source address of an incoming probe and decides whether it should join the list of
 * endpoints being punched. Select normalizes the address, drops wildcards and bad ports, and
 * compares the result against the existing targets after normalizing them too. Merge appends the
 * survivor to a copy of the list. The result is only a list of targets to try.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Gives peer-reflexive candidates somewhere to go.
///
/// <para>A symmetric NAT hands a peer a new mapping for each destination, so punching only
/// the advertised endpoints can leave a real answer unprobed. This type turns the observed
/// source of a probe into an additional target.</para>
///
/// <para>This builds <i>candidates</i>, not commits.</para>
/// </summary>
public static class PeerReflexiveTargets
{
    /// <summary>
    /// The single candidate worth adding for one observed probe, or <c>null</c>.
    /// <para>Null for: no source; a wildcard address or an out-of-range port (not a usable
    /// transmit target); or a source already in <paramref name="alreadyTargeted"/>.</para>
    /// </summary>
    public static IPEndPoint Select(IPEndPoint probeSource, IEnumerable<IPEndPoint> alreadyTargeted)
    {
        if (probeSource == null) return null;
        // Port 0 is not a usable destination, so it is dropped along with anything above 65535.
        if (probeSource.Port <= 0 || probeSource.Port > ushort.MaxValue) return null;

        var address = Normalize(probeSource.Address);
        if (address == null) return null;

        var candidate = new IPEndPoint(address, probeSource.Port);

        // Null entries and wildcard targets are skipped. A match needs both the normalized address
        // and the port to agree.
        foreach (var known in alreadyTargeted)
        {
            if (known == null) continue;
            var knownAddress = Normalize(known.Address);
            if (knownAddress != null && knownAddress.Equals(candidate.Address) && known.Port == candidate.Port)
            {
                return null;
            }
        }

        return candidate;
    }

    /// <summary>
    /// The target list with the observed source appended.
    /// <para>Returns the <b>same instance</b> when there is nothing to add, so callers can see no
    /// change. <c>Merge(targets, null)</c> is the same instance.</para>
    /// </summary>
    public static IReadOnlyList<IPEndPoint> Merge(IReadOnlyList<IPEndPoint> targets, IPEndPoint probeSource)
    {
        var added = Select(probeSource, targets);
        if (added == null) return targets;

        // Copies instead of mutating, so the caller's list is untouched and a different reference
        // signals that a target was added.
        var merged = new List<IPEndPoint>(targets.Count + 1);
        foreach (var target in targets) merged.Add(target);
        merged.Add(added);
        return merged;
    }

    /// <summary>
    /// The address with IPv4-mapped IPv6 turned into IPv4, or <c>null</c> for a wildcard.
    /// <para>Dual-mode sockets present IPv4 sources as <c>::ffff:a.b.c.d</c>, which does not
    /// compare equal to the advertised <c>a.b.c.d</c>; without this the dedup above would miss
    /// and the same destination would be targeted twice.</para>
    /// </summary>
    static IPAddress Normalize(IPAddress address)
    {
        if (address == null) return null;
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return null;
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }
}
