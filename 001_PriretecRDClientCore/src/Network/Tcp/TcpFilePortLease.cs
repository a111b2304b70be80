using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// A router port mapping for the host's file listener, advertised as an extra public candidate,
/// plus the address rules the coordinator orders and filters candidates by. <see cref="AcquireAsync"/>
/// stands in for the router mapping (README, "Stand-ins"): no gateway is reachable here.
/// </summary>
public sealed class TcpFilePortLease : IAsyncDisposable
{
    /// <summary>How long a mapping is asked for; a lease is reused only while time is left on it.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromMinutes(5);

    private TcpFilePortLease(IPEndPoint publicEndPoint, int localPort, DateTimeOffset mappedAt)
    {
        PublicEndPoint = publicEndPoint;
        LocalPort = localPort;
        MappedAt = mappedAt;
    }

    public IPEndPoint PublicEndPoint { get; }
    public int LocalPort { get; }
    public DateTimeOffset MappedAt { get; }
    public DateTimeOffset ExpiresAt => MappedAt + Lifetime;

    /// <summary>
    /// Asks the gateway for a mapping of <paramref name="localPort"/>. No NAT-PMP or UPnP
    /// gateway is reachable here, so no lease is obtained and the host candidates stand alone.
    /// </summary>
    public static Task<TcpFilePortLease?> AcquireAsync(int localPort, ILogger logger)
    {
        logger.LogDebug("TCP file: no gateway port mapping for {Port}", localPort);
        return Task.FromResult<TcpFilePortLease?>(null);
    }

    /// <summary>The host candidates followed by the mapped public endpoint.</summary>
    public List<TransportCandidate> Combine(TransportCandidate[] hostCandidates)
    {
        var list = new List<TransportCandidate>(hostCandidates);
        list.Add(new TransportCandidate(PublicEndPoint.Address.ToString(), PublicEndPoint.Port, "srflx"));
        return list;
    }

    /// <summary>Private (RFC 1918), unique-local, link-local or loopback: reachable without crossing the internet.</summary>
    public static bool IsLanAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) ||
               (b[0] == 169 && b[1] == 254);
    }

    /// <summary>Whether a host LAN candidate shares a /24 (IPv4) or /64 (IPv6) with one of the peer's addresses.</summary>
    public static bool HasUsableLan(TransportCandidate[] hostCandidates, IReadOnlyList<IPAddress>? peerAddresses)
    {
        if (peerAddresses is not { Count: > 0 }) return false;
        foreach (var candidate in hostCandidates)
        {
            if (!IPAddress.TryParse(candidate.IP, out var host) || !IsLanAddress(host) || IPAddress.IsLoopback(host)) continue;
            var hostBytes = host.GetAddressBytes();
            var prefix = hostBytes.Length == 4 ? 3 : 8;
            foreach (var peer in peerAddresses)
            {
                var peerBytes = (peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer).GetAddressBytes();
                if (peerBytes.Length == hostBytes.Length && peerBytes.AsSpan(0, prefix).SequenceEqual(hostBytes.AsSpan(0, prefix)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>A lease mapped at <paramref name="mappedAt"/> still covers a reconnect at <paramref name="now"/>.</summary>
    public static bool HasTimeLeft(DateTimeOffset mappedAt, DateTimeOffset now) => now < mappedAt + Lifetime - RenewalMargin;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
