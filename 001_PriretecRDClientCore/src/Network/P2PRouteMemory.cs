/*
 * Remembers the last working endpoint for each peer in a JSON file, by default under local
 * application data, so that later sessions can try it again. Remember does its read, change and
 * write under a lock. TryGet and KeepAliveTargets read the file without that lock and skip routes
 * that are too old or have an address or port that can't be used. Load returns an empty document
 * when the file is missing or unreadable, and Save ignores write errors, so a failure only loses
 * stored routes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Priretec.RD.Common.Protocol;
namespace Priretec.RD.Client.Core.Network;
public static class P2PRouteMemory
{
    public static readonly TimeSpan DefaultFreshness = TimeSpan.FromDays(7);
    public const int MaxPeers = 32;
    public static string? OverrideFilePath { get; set; }
    public static string FilePath => OverrideFilePath is { Length: > 0 } overridden ? overridden : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priretec.RD", "p2p-routes.json");
    private static readonly object Gate = new();
    private sealed record Route(string PeerId, string IP, int Port, string Type, string Nat, DateTimeOffset Utc);
    private sealed record Document(int Version, List<Route> Routes);
    public static bool TryGet(string? peerId, out TransportCandidate? candidate, TimeSpan? maxAge = null)
    {
        candidate = null;
        if (string.IsNullOrWhiteSpace(peerId)) return false;
        // Takes the newest route for this peer that is within maxAge, which defaults to 7 days.
        // Peer ids are compared ordinally, so case matters.
        var route = Load().Routes.Where(r => string.Equals(r.PeerId, peerId, StringComparison.Ordinal)).Where(r => DateTimeOffset.UtcNow - r.Utc <= (maxAge ?? DefaultFreshness)).OrderByDescending(r => r.Utc).FirstOrDefault();
        if (route is null || route.Port is < 1 or > 65535) return false;
        if (!IPAddress.TryParse(route.IP, out _)) return false;
        candidate = new TransportCandidate(route.IP, route.Port, route.Type);
        return true;
    }
    public static void Remember(string? peerId, IPEndPoint? endpoint, NatType nat)
    {
        if (string.IsNullOrWhiteSpace(peerId) || endpoint is null) return;
        // Private and loopback addresses are labelled "host" and all others "srflx". The NAT type
        // is stored by its enum name.
        var route = new Route(peerId, endpoint.Address.ToString(), endpoint.Port, IsPrivate(endpoint.Address) ? "host" : "srflx", nat.ToString(), DateTimeOffset.UtcNow);
        lock (Gate)
        {
            var doc = Load();
            // Removing the peer's old entry and then inserting the new one at index 0 keeps one
            // route per peer, newest first. The trim then drops the least recently remembered
            // peers. For example, a 33rd entry at index 32 is removed.
            doc.Routes.RemoveAll(r => string.Equals(r.PeerId, peerId, StringComparison.Ordinal));
            doc.Routes.Insert(0, route);
            if (doc.Routes.Count > MaxPeers) doc.Routes.RemoveRange(MaxPeers, doc.Routes.Count - MaxPeers);
            Save(doc);
        }
    }
    public static IReadOnlyList<IPEndPoint> KeepAliveTargets()
    {
        var targets = new List<IPEndPoint>();
        foreach (var route in Load().Routes)
        {
            if (DateTimeOffset.UtcNow - route.Utc > DefaultFreshness) continue;
            if (!IPAddress.TryParse(route.IP, out var address) || route.Port is < 1 or > 65535) continue;
            targets.Add(new IPEndPoint(address, route.Port));
        }
        return targets;
    }
    private static bool IsPrivate(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        return address.AddressFamily == AddressFamily.InterNetwork && (b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }
    private static Document Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Document(1, []);
            // A null result or missing Routes gives an empty document. Version is always reset to
            // 1.
            return JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath)) is { Routes: { } } doc ? doc with { Version = 1 } : new Document(1, []);
        }
        catch { return new Document(1, []); }
    }
    private static void Save(Document document)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(document), new System.Text.UTF8Encoding(false));
        }
        catch { }
    }
}
