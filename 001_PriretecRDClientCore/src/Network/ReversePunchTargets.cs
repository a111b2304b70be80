using System;
using System.Collections.Generic;
using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Which assessment codes signal one-way media, and which endpoints a
/// reverse punch is aimed at.
/// </summary>
public static class ReversePunchTargets
{
    /// <summary>
    /// Session-layer assessment code for a path whose UDP traffic flows in
    /// one direction only.
    /// </summary>
    public const string PathUdpOneWay = "PATH_UDP_ONE_WAY";

    /// <summary>
    /// Exact, case-sensitive match. A null code falls through to default and gives false.
    /// </summary>
    public static bool IsOneWayCode(string code)
    {
        switch (code)
        {
            case "UDP_ONE_WAY_HOST_TO_VIEWER":
            case "UDP_ONE_WAY_VIEWER_TO_HOST":
            case "UDP_MEDIA_STALLED":
            case PathUdpOneWay:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The endpoint remote reflexive probes arrived from, then the keepalive
    /// target, deduplicated by address and port. Either may be null; invalid
    /// ports and unspecified addresses are dropped.
    /// </summary>
    public static IPEndPoint[] Combine(IPEndPoint keepaliveTarget, IPEndPoint probeSource)
    {
        var targets = new List<IPEndPoint>(2);
        // The probe source goes in first, so it leads the result and wins any duplicate.
        AddNormalized(targets, probeSource);
        AddNormalized(targets, keepaliveTarget);
        return targets.ToArray();
    }

    private static IPEndPoint Normalize(IPEndPoint endpoint)
    {
        if (endpoint == null || endpoint.Port <= 0 || endpoint.Port > 65535)
            return null;
        var address = endpoint.Address;
        // Wildcard addresses are not reachable targets.
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return null;
        // An IPv4-mapped IPv6 address is unmapped so it deduplicates against the plain IPv4 form
        // of the same peer. A new endpoint is built, and the caller's is left untouched.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return new IPEndPoint(address, endpoint.Port);
    }

    internal static void AddNormalized(List<IPEndPoint> into, IPEndPoint candidate)
    {
        var normalized = Normalize(candidate);
        if (normalized == null)
            return;
        // Compared after normalisation by address and port, so the first occurrence is kept.
        foreach (var existing in into)
            if (existing.Address.Equals(normalized.Address) && existing.Port == normalized.Port)
                return;
        into.Add(normalized);
    }
}
