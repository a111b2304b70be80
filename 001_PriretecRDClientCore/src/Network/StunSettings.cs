namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Operator-tunable, ordered STUN server list plus timeouts/retries for
/// reflexive-address discovery. Lets a caller pin to a known server first or
/// override the list entirely without a code change.
///
/// Server entries are <c>host:port</c>, optionally prefixed with <c>stun:</c>
/// (RFC 7064); a bare <c>host</c> defaults to port 3478. Examples:
/// <c>"stun.l.google.com:19302"</c>, <c>"stun.cloudflare.com:3478"</c>,
/// <c>"stun:stun.cloudflare.com:3478"</c>.
/// </summary>
public sealed record StunSettings
{
    /// <summary>
    /// Built-in default public STUN servers, in priority order.
    /// </summary>
    public static IReadOnlyList<string> DefaultServers { get; } = new[]
    {
        "stun.l.google.com:19302",
        "stun.cloudflare.com:3478",
        "stun.nextcloud.com:443",
        "stun1.l.google.com:19302",
        "stun2.l.google.com:19302"
    };

    /// <summary>
    /// Default candidates as parsed (host, port) tuples, in priority order. Entries that
    /// cannot be parsed are left out.
    /// </summary>
    public static IReadOnlyList<(string Host, int Port)> DefaultCandidates { get; } =
        DefaultServers.Select(static entry => TrySplit(entry, out var h, out var p) ? (Host: h, Port: p) : (Host: string.Empty, Port: 0))
                      .Where(static entry => entry.Host.Length > 0)
                      .ToArray();

    /// <summary>
    /// Ordered list of <c>host:port</c> entries to consult, in priority order.
    /// </summary>
    public List<string> Servers { get; set; } = new(DefaultServers);

    /// <summary>
    /// Per-server DNS-resolution timeout in milliseconds. Default 1500 ms.
    /// </summary>
    public int DnsTimeoutMs { get; set; } = 1500;

    /// <summary>
    /// Per-attempt ask timeout in milliseconds. Default 2000 ms.
    /// </summary>
    public int AskTimeoutMs { get; set; } = 2000;

    /// <summary>
    /// Number of attempts per server before moving to the next entry. Default 2.
    /// </summary>
    public int AttemptsPerServer { get; set; } = 2;

    /// <summary>
    /// Wait between successive attempts against the <em>same</em> server, in milliseconds.
    /// Default 200 ms.
    /// </summary>
    public int RetryBackoffMs { get; set; } = 200;

    /// <summary>
    /// Number of verification asks. Default 2.
    /// </summary>
    public int VerificationAsks { get; set; } = 2;

    /// <summary>
    /// Wall-clock budget for a single full probe, in milliseconds. Default 6000 ms.
    /// </summary>
    public int TotalBudgetMs { get; set; } = 6000;

    /// <summary>
    /// The configured servers as parsed (host, port) tuples, in order; unparsable entries are skipped.
    /// </summary>
    public IEnumerable<(string Host, int Port)> Candidates()
    {
        // A null Servers yields no candidates instead of throwing.
        foreach (var entry in Servers ?? new List<string>())
        {
            // Order is kept and duplicates are not removed; unparsable entries are dropped
            // silently.
            if (TrySplit(entry, out var host, out var port)) yield return (host, port);
        }
    }

    /// <summary>
    /// Copy constructor that record with-expressions call; it carries over every settable property.
    /// </summary>
    private StunSettings(StunSettings original)
    {
        Servers = original.Servers;
        DnsTimeoutMs = original.DnsTimeoutMs;
        AskTimeoutMs = original.AskTimeoutMs;
        AttemptsPerServer = original.AttemptsPerServer;
        RetryBackoffMs = original.RetryBackoffMs;
        VerificationAsks = original.VerificationAsks;
        TotalBudgetMs = original.TotalBudgetMs;
    }

    /// <summary>
    /// Starts from a fresh copy of DefaultServers, so editing Servers never alters the shared
    /// defaults.
    /// </summary>
    public StunSettings()
    {
        Servers = new List<string>(DefaultServers);
    }

    /// <summary>
    /// Parses one <c>host:port</c> entry. The first <c>:</c> separates host and port.
    /// Bare hosts default to port 3478.
    /// </summary>
    internal static bool TrySplit(string? value, out string host, out int port)
    {
        // Out values must be set before any early return; a failed parse leaves an empty host and
        // port 0.
        host = "";
        port = 0;

        var trimmed = (value ?? "").Trim();
        // Whitespace inside an entry rejects it, so "host :3478" is skipped.
        if (trimmed.Length == 0 || trimmed.Any(char.IsWhiteSpace)) return false;

        // RFC 7064 supports a `stun:` URI scheme on the host part. Strip it defensively
        // for any value an operator may have copy-pasted.
        var colon = trimmed.IndexOf(':');
        // Requiring colon > 0 means a leading ':' is never taken as a scheme; the match ignores
        // case, so "STUN:host:3478" becomes "host:3478".
        if (colon > 0 && trimmed[..colon].Equals("stun", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[(colon + 1)..];
        }

        if (trimmed.StartsWith("//"))
        {
            trimmed = trimmed[2..];
        }

        // Only the first ':' splits; any later ':' stays in the port text and makes the port parse
        // fail.
        var separator = trimmed.IndexOf(':');
        host = (separator >= 0 ? trimmed[..separator] : trimmed).Trim();
        var portText = separator >= 0 ? trimmed[(separator + 1)..] : "";
        if (host.Length == 0) return false;
        // A trailing colon, as in "host:", also gets port 3478.
        if (portText.Length == 0) { port = 3478; return true; }

        // Trailing query-string-ish pieces (`?transport=udp`, `;ipv6=…`) are common in
        // operator copy-paste; drop them rather than refusing the whole entry.
        var cut = portText.IndexOfAny(new[] { '?', ';' });
        // "3478?transport=udp" becomes "3478"; if nothing precedes the cut, the empty text fails
        // the parse below.
        if (cut >= 0) { portText = portText[..cut]; }

        // Port 0 and values above 65535 are rejected.
        if (!int.TryParse(portText, out port) || port is < 1 or > 65535) return false;
        return true;
    }
}
