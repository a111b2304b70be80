/*
 * Splits a turn: or turns: URI into host, port, TLS flag and transport, and can write it back in
 * one canonical form. TryParse checks the scheme, then the query, then host and port, then the
 * transport that scheme and query allow together. The first step that fails returns false, puts a
 * reason in detail and leaves endpoint at default.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// A TURN server URI taken apart (RFC 7065): <c>turn:host[:port][?transport=udp|tcp]</c> or
/// <c>turns:host[:port][?transport=tls|tcp]</c>. The scheme decides TLS; the port defaults to 3478, or
/// 5349 for turns.
/// </summary>
public readonly record struct TurnEndpoint(string Host, int Port, bool IsSecure, TurnTransportKind Transport)
{
    /// <summary>Why a plain <c>turn:</c> URI never speaks TLS, for the logs.</summary>
    public const string TransportRule =
        "turn: is plain (UDP, or TCP with ?transport=tcp); only turns: is TLS over TCP";

    /// <summary>
    /// A host that still holds a colon can only have come in brackets, so it gets them back: host
    /// ::1 on port 3478 gives [::1]:3478.
    /// </summary>
    public string Authority => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

    /// <summary>
    /// The transport is always written, so turns:h?transport=tcp, parsed to TlsOverTcp, comes out
    /// as turns:h:5349?transport=tls, which parses back to the same value.
    /// </summary>
    public string CanonicalUri => $"{(IsSecure ? "turns" : "turn")}:{Authority}?transport={TransportName(Transport)}";

    public static string TransportName(TurnTransportKind kind) => kind switch
    {
        TurnTransportKind.Tcp => "tcp",
        TurnTransportKind.TlsOverTcp => "tls",
        _ => "udp",
    };

    public static bool TryParse(string? uri, out TurnEndpoint endpoint) => TryParse(uri, out endpoint, out _);

    public static bool TryParse(string? uri, out TurnEndpoint endpoint, out string detail)
    {
        endpoint = default;
        var text = (uri ?? "").Trim();
        var colon = text.IndexOf(':');
        var scheme = colon < 0 ? "" : text[..colon].ToLowerInvariant();
        if (scheme is not ("turn" or "turns"))
        {
            detail = $"'{text}' does not start with turn: or turns:";
            return false;
        }
        bool secure = scheme == "turns";
        var rest = text[(colon + 1)..];
        var query = "";
        if (rest.IndexOf('?') is var q and >= 0)
            (rest, query) = (rest[..q], rest[(q + 1)..].ToLowerInvariant());

        // An IPv6 literal comes in brackets; the port follows the last colon outside them.
        string host = rest, portText = "";
        // Brackets count only when the text starts with one. For [::1]:3479, close is 4, the host
        // is ::1 and the port text is 3479. For [::1] alone the port text is empty and the default
        // port stands.
        int close = rest.StartsWith('[') ? rest.IndexOf(']') : -1;
        int portColon = rest.LastIndexOf(':');
        if (close > 0)
        {
            host = rest[1..close];
            portText = rest.Length > close + 1 && rest[close + 1] == ':' ? rest[(close + 2)..] : rest[(close + 1)..];
        }
        else if (portColon >= 0)
            (host, portText) = (rest[..portColon], rest[(portColon + 1)..]);

        int port = secure ? 5349 : 3478;
        // An unbracketed host may not keep a colon: turn:a:b:3478 splits at the last colon and
        // leaves host a:b, which is rejected.
        if (host.Length == 0 || host.Contains('/') || (close < 0 && host.Contains(':')))
        {
            detail = $"'{text}' names no usable host";
            return false;
        }
        if (portText.Length > 0 && !(int.TryParse(portText, out port) && port is > 0 and <= 65535))
        {
            detail = $"'{portText}' is not a port between 1 and 65535";
            return false;
        }

        // The lowercased query must match one whole value. turn: takes none or udp (UDP) or tcp;
        // turns: takes none, tcp or tls, all meaning TLS over TCP. Any other pairing, or extra
        // parameters, gives null.
        TurnTransportKind? transport = query switch
        {
            "" => secure ? TurnTransportKind.TlsOverTcp : TurnTransportKind.Udp,
            "transport=udp" when !secure => TurnTransportKind.Udp,
            "transport=tcp" => secure ? TurnTransportKind.TlsOverTcp : TurnTransportKind.Tcp,
            "transport=tls" when secure => TurnTransportKind.TlsOverTcp,
            _ => null,
        };
        if (transport is null)
        {
            detail = $"'?{query}' is not a transport {scheme}: can use";
            return false;
        }

        endpoint = new TurnEndpoint(host, port, secure, transport.Value);
        detail = "";
        return true;
    }
}
