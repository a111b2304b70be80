using System.Net;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Switches for the transport-diversity paths: a direct TCP punch, IPv6 punch candidates
/// and WebRTC media. Each is read from an environment variable and defaults to off.
/// </summary>
public static class TransportDiversityOptions
{
    public const string TcpPunchFlag = "TransportDiversity.TcpPunch";
    public const string Ipv6PunchFlag = "TransportDiversity.Ipv6Punch";
    public const string WebRtcMediaFlag = "TransportDiversity.WebRtcMedia";
    public const string TcpPunchVariable = "Priretec.RD_TRANSPORT_TCP_PUNCH"; // Environment
    public const string Ipv6PunchVariable = "Priretec.RD_TRANSPORT_IPV6_PUNCH"; // Environment
    public const string WebRtcMediaVariable = "Priretec.RD_TRANSPORT_WEBRTC"; // Environment

    /// <summary>
    /// Default OFF; enabled by "1", "true" or "on" in the environment variable.
    /// </summary>
    public static bool TcpPunchEnabled => IsTcpPunchEnabled(Environment.GetEnvironmentVariable(TcpPunchVariable));

    /// <summary>
    /// Trims and lowercases before comparing, so " TRUE " or "On" enable it; null or any other text
    /// leaves it off.
    /// </summary>
    public static bool IsTcpPunchEnabled(string? rawValue)
        => rawValue?.Trim().ToLowerInvariant() is "1" or "true" or "on";

    /// <summary>Eligibility, named at the call site: only the websocket relay layer
    /// qualifies, and a disabled switch admits nothing.</summary>
    public static bool TcpPunchEligible(TransportLayer layer)
        => TcpPunchEligible(layer, TcpPunchEnabled);

    /// <summary>
    /// Takes the switch as a parameter so the rule can be checked without reading the environment.
    /// </summary>
    public static bool TcpPunchEligible(TransportLayer layer, bool enabled)
        => enabled && layer == TransportLayer.WebSocketRelay;

    /// <summary>The IPv6 candidates default off; only the exact value "1" enables them.</summary>
    public static bool Ipv6PunchEnabled => Read(Ipv6PunchVariable);

    /// <summary>
    /// Uses the stricter exact-"1" rule, unlike the TCP punch switch: "true" leaves this off.
    /// </summary>
    public static bool WebRtcMediaEnabled => Read(WebRtcMediaVariable);

    /// <summary>How long one TCP punch may take, clamped to 1–15 seconds, 4 seconds by default.</summary>
    public static int TcpPunchBudgetMs
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("Priretec.RD_TRANSPORT_TCP_PUNCH_MS");
            // Unset or non-numeric text gives 4000; "500" becomes 1000 and "20000" becomes 15000.
            // It is read on every access, so a changed variable applies to the next punch.
            return int.TryParse(raw, out var ms) ? Math.Clamp(ms, 1000, 15000) : 4000;
        }
    }

    /// <summary>
    /// Every switch is read again from the environment on each call.
    /// </summary>
    public static string Describe()
        => $"{TcpPunchFlag}={TcpPunchEnabled} (default off), {Ipv6PunchFlag}={Ipv6PunchEnabled}, {WebRtcMediaFlag}={WebRtcMediaEnabled}";

    static bool Read(string variable)
        => string.Equals(Environment.GetEnvironmentVariable(variable), "1", StringComparison.Ordinal);
}

/// <summary>One TCP punch candidate: an address and a port announced by a peer.</summary>
public readonly record struct TcpPunchEndpoint(string Address, int Port)
{
    /// <summary>
    /// Any colon marks IPv6. This runs on raw peer text as well as on parsed addresses.
    /// </summary>
    public bool IsIpv6 => Address.Contains(':', StringComparison.Ordinal);

    public System.Net.Sockets.AddressFamily Family
        => IsIpv6 ? System.Net.Sockets.AddressFamily.InterNetworkV6 : System.Net.Sockets.AddressFamily.InterNetwork;

    /// <summary>Parses one peer-declared candidate; an unparseable address, a port outside
    /// 1..65535 or an IPv6 link-local address is refused, so a bad payload cannot make this
    /// client throw.</summary>
    public static bool TryParse(string? address, int port, out TcpPunchEndpoint endpoint)
    {
        endpoint = default;
        if (port is < 1 or > 65535 || string.IsNullOrWhiteSpace(address)) return false;
        if (!IPAddress.TryParse(address, out var ip)) return false;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.IsIPv6LinkLocal) return false;
        // Stores IPAddress's normalized text, so two spellings of one IPv6 address compare equal
        // afterwards.
        endpoint = new TcpPunchEndpoint(ip.ToString(), port);
        return true;
    }

    /// <summary>
    /// Precondition: Address must parse. Values built by TryParse always do; one built directly
    /// with bad text throws here.
    /// </summary>
    public IPEndPoint ToEndPoint() => new(IPAddress.Parse(Address), Port);
}

/// <summary>
/// Candidate-list helpers for the TCP punch.
/// </summary>
public static class TcpPunchEndpoints
{
    /// <summary>Up to how many candidates are kept from one announced set.</summary>
    public const int MaxCandidates = 4;

    /// <summary>
    /// Filters a set to connectable candidates: IPv6 entries are dropped unless the IPv6
    /// switch is on, each remaining entry must parse, duplicates are removed, and at most
    /// <see cref="MaxCandidates"/> are kept.
    /// </summary>
    public static IReadOnlyList<TcpPunchEndpoint> Filter(IEnumerable<TcpPunchEndpoint> candidates)
    {
        // Read once so the whole set is filtered under a single switch value.
        var ipv6 = TransportDiversityOptions.Ipv6PunchEnabled;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<TcpPunchEndpoint>();
        foreach (var candidate in candidates)
        {
            // Checked on the raw text before parsing, so with the switch off no IPv6 text reaches
            // TryParse.
            if (candidate.IsIpv6 && !ipv6) continue;
            if (!TcpPunchEndpoint.TryParse(candidate.Address, candidate.Port, out var endpoint)) continue;
            // The key uses the normalized address, so "2001:db8:0::5" and "2001:db8::5" on the
            // same port count once.
            if (!seen.Add($"{endpoint.Address}/{endpoint.Port}")) continue;
            kept.Add(endpoint);
            // Input order decides which four survive; later candidates are never examined.
            if (kept.Count == MaxCandidates) break;
        }
        return kept;
    }

    /// <summary>Log-line description, e.g. `192.0.2.1/55514,2001:db8::5/55514`.</summary>
    public static string Describe(IEnumerable<TcpPunchEndpoint> candidates)
        => string.Join(",", candidates.Select(c => $"{c.Address}/{c.Port}"));
}

/// <summary>The wire of the TCP punch, pure so the framing and the identity greeting
/// test without a socket: each side sends a fixed 28-byte greeting (magic, generation and
/// a 16-byte nonce) before any payload, and payload frames carry a 4-byte big-endian
/// length prefix.</summary>
public static class TcpPunchWire
{
    public const int HeaderBytes = 4;
    /// <summary>
    /// 4 bytes of magic + 8 of generation + 16 of nonce = 28.
    /// </summary>
    public const int GreetingBytes = 28;
    /// <summary>
    /// 4 MiB = 4,194,304 bytes. A larger or non-positive header is rejected on read.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;
    public static ReadOnlySpan<byte> Magic => "DGPT"u8;

    public static void WriteHeader(Span<byte> destination, int length)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(destination, length);

    public static int ReadHeader(ReadOnlySpan<byte> header)
        => System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);

    public static byte[] Greeting(long generation, byte[] nonce)
    {
        var greeting = new byte[GreetingBytes];
        // Layout: bytes 0–3 magic, 4–11 generation, 12–27 nonce.
        Magic.CopyTo(greeting);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(greeting.AsSpan(4), generation);
        // A nonce shorter than 16 bytes leaves the remaining bytes zero; a longer one is cut to
        // 16.
        nonce.AsSpan(0, Math.Min(nonce.Length, 16)).CopyTo(greeting.AsSpan(12));
        return greeting;
    }

    /// <summary>
    /// Each side checks the peer's greeting against the peer's nonce and the shared generation.
    /// Both sides must therefore agree on the generation and have exchanged nonces beforehand.
    /// </summary>
    public static bool MatchesGreeting(ReadOnlySpan<byte> greeting, long generation, byte[] nonce)
    {
        if (greeting.Length < GreetingBytes) return false;
        if (!greeting.Slice(0, 4).SequenceEqual(Magic)) return false;
        if (System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(greeting.Slice(4, 8)) != generation) return false;
        // The expected nonce must be at least 16 bytes or AsSpan throws. The fixed-time comparison
        // keeps timing independent of how many nonce bytes match.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            greeting.Slice(12, 16), nonce.AsSpan(0, 16));
    }

    public static byte[] NewNonce() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);

    /// <summary>
    /// Lowercase hex. The negotiator orders nonces by comparing these strings, which for
    /// equal-length values follows byte order.
    /// </summary>
    public static string ToHex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

    public static byte[] FromHex(string value) => Convert.FromHexString(value);
}

/// <summary>What a punch attempt resolved to. Connected carries a socket on which the
/// greeting exchange has already succeeded; every other outcome carries its reason code.</summary>
public sealed class TcpPunchOutcome
{
    public bool Connected { get; init; }
    public string Code { get; init; } = "TCP_PUNCH_FAILED";
    public string? PeerEndpoint { get; init; }
    public long ElapsedMs { get; init; }
    public int Attempts { get; init; }
    public TcpPunchConnection? Connection { get; init; }
}

/// <summary>
/// One punched TCP path: a 28-byte greeting is written before anything else and a valid
/// peer greeting must arrive before any payload frame.
/// </summary>
public sealed class TcpPunchConnection : IAsyncDisposable
{
    readonly System.Net.Sockets.Socket _socket;
    readonly System.Net.Sockets.NetworkStream _stream;

    public TcpPunchConnection(System.Net.Sockets.Socket socket, string peerEndpoint)
    {
        _socket = socket;
        // The stream does not own the socket, so DisposeAsync closes the stream and the socket
        // separately.
        _stream = new System.Net.Sockets.NetworkStream(socket, ownsSocket: false);
        PeerEndpoint = peerEndpoint;
    }

    public string PeerEndpoint { get; }
    public string? HandshakeFailure { get; private set; }
    public bool IsConnected => _socket.Connected;

    /// <summary>Bounded by the caller's cancellation. Length-prefixed: TCP has no message
    /// boundaries.</summary>
    public async Task WriteFrameAsync(byte[] data, int offset, int length, CancellationToken ct)
    {
        var header = new byte[TcpPunchWire.HeaderBytes];
        TcpPunchWire.WriteHeader(header, length);
        // Header and payload are two separate writes. Concurrent callers must serialize around
        // this method or their frames interleave.
        await _stream.WriteAsync(header, ct).ConfigureAwait(false);
        await _stream.WriteAsync(data.AsMemory(offset, length), ct).ConfigureAwait(false);
    }

    public async Task<byte[]?> ReadFrameAsync(CancellationToken ct)
    {
        var header = new byte[TcpPunchWire.HeaderBytes];
        // A stream that ends before or partway through the header yields null, and callers treat
        // that as a clean close.
        if (!await ReadExactAsync(header, ct).ConfigureAwait(false)) return null;
        var length = TcpPunchWire.ReadHeader(header);
        // Zero, negative and oversized lengths are all rejected before any buffer is allocated.
        if (length is <= 0 or > TcpPunchWire.MaxFrameBytes)
            throw new System.IO.InvalidDataException($"framed length {length} is outside 1..{TcpPunchWire.MaxFrameBytes}");
        var payload = new byte[length];
        if (!await ReadExactAsync(payload, ct).ConfigureAwait(false))
            throw new System.IO.EndOfStreamException("the stream ended inside a framed message");
        return payload;
    }

    async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>The greeting exchange that proves this socket is ours (two seconds): writes
    /// the prepared greeting first, then reads until either
    /// <see cref="TcpPunchWire.GreetingBytes"/> have arrived — a stray payload before them
    /// simply fails the match — or the bound expires.</summary>
    public async Task<bool> HandshakeAsync(byte[] greeting, long generation, byte[] nonce, CancellationToken ct)
    {
        var hello = new byte[TcpPunchWire.GreetingBytes];
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(2000));
        try
        {
            // Writing first means both ends send before they read, so neither waits on the other.
            await _stream.WriteAsync(greeting, timeout.Token).ConfigureAwait(false);
            var read = 0;
            while (read < hello.Length)
            {
                var n = await _stream.ReadAsync(hello.AsMemory(read), timeout.Token).ConfigureAwait(false);
                // The peer closed before a full greeting arrived. HandshakeFailure stays unset on
                // this path.
                if (n == 0) return false;
                read += n;
            }
        }
        catch (OperationCanceledException)
        {
            // Also reached when the caller's token is cancelled, since the timeout token is linked
            // to it.
            HandshakeFailure = "greeting timeout";
            return false;
        }
        catch (System.IO.IOException ex)
        {
            HandshakeFailure = "io: " + ex.Message;
            return false;
        }
        if (!TcpPunchWire.MatchesGreeting(hello, generation, nonce))
        {
            // The hex of the 28 bytes received reaches the log through the negotiator.
            HandshakeFailure = "greeting mismatch: got " + Convert.ToHexString(hello);
            return false;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        try { _stream.Dispose(); } catch (Exception) { }
        try { _socket.Dispose(); } catch (Exception) { }
        await Task.CompletedTask;
    }
}

/// <summary>
/// The control message a client sends to its own daemon when the peer leaves:
/// <c>{"peerBye":"&lt;reason&gt;"}</c>.
/// </summary>
public static class TeardownNotice
{
    /// <summary>
    /// The serializer escapes the reason, so quotes or control characters in it still produce valid
    /// JSON.
    /// </summary>
    public static string ControlJson(string reason)
        => JsonSerializer.Serialize(new { peerBye = reason });
}
