using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Durable note after a confirmed healthy direct tunnel fails its transport
/// progress deadline. The hint deliberately lives only a few minutes: it helps a
/// second client on the same LAN bypass one predictable false-LAN miss, but it
/// never becomes an indefinite relay preference.
/// </summary>
public static class WeakLinkHint
{
    public static readonly TimeSpan DefaultFreshness = TimeSpan.FromMinutes(10);
    public const int MaxPeers = 32;
    public static string? OverrideFilePath { get; set; }
    private static readonly object Gate = new();

    public static string FilePath
    {
        get
        {
            var overridePath = OverrideFilePath;
            // An empty override falls back to the default location.
            if (!string.IsNullOrEmpty(overridePath)) return overridePath;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Priretec.RD");
            return Path.Combine(dir, "weak-link-hint.json");
        }
    }

    public static void Record(string reason, string? peerId = null)
    {
        try
        {
            var directory = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(directory);
            lock (Gate)
            {
                // Load takes Gate again. Monitor locks are re-entrant, so the read-modify-write
                // stays one locked step within this process.
                var doc = Load();
                if (string.IsNullOrWhiteSpace(peerId))
                {
                    doc = doc with
                    {
                        Global = new Hint(DateTimeOffset.UtcNow, reason),
                    };
                }
                else
                {
                    // Any older entry for this peer is dropped, so each peer appears once, newest
                    // first. With 32 entries already present, adding a new peer removes the
                    // oldest.
                    var peers = doc.Peers
                        .Where(p => !string.Equals(p.PeerId, peerId, StringComparison.Ordinal))
                        .ToList();
                    peers.Insert(0, new PeerHint(peerId, DateTimeOffset.UtcNow, reason));
                    if (peers.Count > MaxPeers) peers.RemoveRange(MaxPeers, peers.Count - MaxPeers);
                    doc = doc with { Peers = peers };
                }
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, JsonOptions), new System.Text.UTF8Encoding(false));
            }
        }
        // A diagnostic hint must never break connection cleanup or UI shutdown.
        catch { /* hint persistence is best-effort */ }
    }

    public static bool IsFresh(TimeSpan? maxAge = null) => IsFresh(null, maxAge);

    public static bool IsFresh(string? peerId, TimeSpan? maxAge = null)
    {
        try
        {
            var doc = Load();
            var age = maxAge ?? DefaultFreshness;
            if (!string.IsNullOrWhiteSpace(peerId))
            {
                var peer = doc.Peers
                    .Where(p => string.Equals(p.PeerId, peerId, StringComparison.Ordinal))
                    .OrderByDescending(p => p.Utc)
                    .FirstOrDefault();
                // A peer's own entry decides alone. A stale peer entry returns false even when the
                // global hint is fresh. The global hint is used only when the peer has no entry or
                // no id is given.
                if (peer != null) return DateTimeOffset.UtcNow - peer.Utc <= age;
            }
            var hint = doc.Global;
            // With the default ten minutes, a hint nine minutes old is fresh and one eleven
            // minutes old is not.
            return hint != null && DateTimeOffset.UtcNow - hint.Utc <= age;
        }
        catch { return false; }
    }

    /// <summary>
    /// Relay-first is allowed exactly when automatic relay fallback is enabled.
    /// </summary>
    public static bool AllowsRelayFirst(bool automaticRelayFallback) => automaticRelayFallback;

    /// <summary>
    /// This removes the global hint and all peer hints together.
    /// </summary>
    public static void Clear()
    {
        lock (Gate)
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { /* ignore */ }
    }

    private static Document Load()
    {
        lock (Gate)
        try
        {
            // A missing file reads as an empty version 2 document.
            if (!File.Exists(FilePath)) return new Document(2, null, []);
            var json = File.ReadAllText(FilePath);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Migration: v1 had {"Utc":...,"Reason":...} at the root. v2 has
            // Global/Peers so a diagnostic from one peer never blocks another.
            if (!root.TryGetProperty("Peers", out _) && root.TryGetProperty("Reason", out _))
            {
                var legacyHint = JsonSerializer.Deserialize<Hint>(json);
                // The legacy root becomes the global hint, and no peer hints carry over.
                return new Document(2, legacyHint, []);
            }

            var v2 = JsonSerializer.Deserialize<Document>(json, JsonOptions);
            // Null Peers is normalised to an empty list so callers can enumerate it without
            // checks.
            return v2 == null
                ? new Document(2, null, [])
                : v2 with { Version = 2, Peers = v2.Peers ?? [] };
        }
        catch { return new Document(2, null, []); }
    }

    private static JsonSerializerOptions JsonOptions { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record Hint(DateTimeOffset Utc, string Reason);
    private sealed record PeerHint(string PeerId, DateTimeOffset Utc, string Reason);
    private sealed record Document(int Version, Hint? Global, List<PeerHint> Peers);
}
