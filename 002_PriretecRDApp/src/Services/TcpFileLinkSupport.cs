/*
 * Helpers for the file transfer link: one builds the relay WebSocket URI, the other lists the
 * local IPv4 addresses a direct TCP connection could be offered on.
 */
using System.Net;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services;

internal static class TcpFileLinkSupport
{
    public static Uri BuildFileRelayUri(string serverUrl, Guid sessionId, bool isHost, string clientId,
        string registrationPasswordHash)
    {
        // Keeps the server's scheme, host and port, replacing path and query with session, role,
        // escaped client id and a proof computed from the password hash and session.
        var b = new UriBuilder(new Uri(serverUrl))
        {
            Path = "/ws-file",
            Query = string.Join("&",
                $"session={sessionId}",
                "role=" + (isHost ? "host" : "viewer"),
                "client=" + Uri.EscapeDataString(clientId),
                "proof=" + TcpFileRelayProof.Compute(registrationPasswordHash, sessionId))
        };
        return b.Uri;
    }

    public static TransportCandidate[] GatherDirectCandidates(int port)
    {
        var plan = NetworkInterfaceCatalog.Plan(NetworkInterfaceCatalog.Snapshot());
        // Only addresses the interface plan accepts are kept, duplicates are removed and non-IPv4
        // entries are dropped.
        return plan.Where(r => r.Accepted)
            .Select(r => r.Address)
            .Distinct()
            .Where(ip => IPAddress.TryParse(ip, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(ip => new TransportCandidate(ip, port, "host"))
            .ToArray();
    }
}
