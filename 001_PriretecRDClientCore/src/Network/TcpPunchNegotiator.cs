using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Negotiates a direct TCP path between two peers. Both ends run the same loop: listen on
/// an ephemeral port, announce up to <see cref="TcpPunchEndpoints.MaxCandidates"/> local
/// interface addresses, then keep dialling every peer candidate and accepting inbound
/// sockets until the first matching greeting in the agreed direction, or the budget
/// expires.
/// </summary>
public sealed class TcpPunchNegotiator : IAsyncDisposable
{
    readonly Socket _listener;
    readonly ILogger _logger;
    readonly int _port;
    readonly long _generation;
    readonly byte[] _nonce;
    readonly byte[] _greeting;
    readonly List<Socket> _dialSockets = new();
    bool _disposed;

    TcpPunchNegotiator(Socket listener, int port, long generation, byte[] nonce, ILogger logger)
    {
        _listener = listener;
        _port = port;
        _generation = generation;
        _nonce = nonce;
        // Built once from this side's own nonce and sent on every socket, inbound and outbound
        // alike.
        _greeting = TcpPunchWire.Greeting(generation, nonce);
        _logger = logger;
    }

    public int Port => _port;
    public long Generation => _generation;

    /// <summary>The candidates this side announces — see <see cref="LocalAddresses"/>.</summary>
    public IReadOnlyList<TcpPunchEndpoint> Candidates { get; private set; } = Array.Empty<TcpPunchEndpoint>();

    /// <summary>Starts an IPv4 listener on an ephemeral port (on <paramref name="bindAddress"/>
    /// or any address) and builds the announced candidates from the local interface
    /// addresses on that port.</summary>
    public static TcpPunchNegotiator Start(
        long generation, byte[] nonce, ILogger logger, IPAddress? bindAddress = null)
    {
        var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Port 0 lets the OS pick an ephemeral port. The listener is IPv4 only.
        listener.Bind(new IPEndPoint(bindAddress ?? IPAddress.Any, 0));
        listener.Listen(4);
        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        var negotiator = new TcpPunchNegotiator(listener, port, generation, nonce, logger);
        // Every local IPv4 address is announced with the listener's port, then cut to at most four by
        // Filter.
        negotiator.Candidates = TcpPunchEndpoints.Filter(
            LocalAddresses().Select(a => new TcpPunchEndpoint(a, port)).Where(e => !e.IsIpv6));
        logger.LogInformation("[TCP-PUNCH] listening on {Port} generation={Generation} candidates=[{Candidates}] {Flags}",
            port, generation, TcpPunchEndpoints.Describe(negotiator.Candidates), TransportDiversityOptions.Describe());
        return negotiator;
    }

    /// <summary>
    /// Runs dial+accept against every peer candidate until one genuine greeting matches
    /// in the agreed direction, or the wall-clock budget expires. Candidates are redialled
    /// every 500 ms; the first socket in the agreed direction to produce a validated
    /// greeting wins.
    /// </summary>
    public async Task<TcpPunchOutcome> ConnectAsync(
        IReadOnlyList<TcpPunchEndpoint> remoteCandidates, int budgetMs, byte[] peerNonce, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Peer candidates are filtered again here, so any announced list is bounded to four
        // parseable entries.
        var candidates = TcpPunchEndpoints.Filter(remoteCandidates);
        var attempts = 0;
        // Both sides compute the same ordering of the two hex nonces: the side with the
        // lower nonce keeps its outbound socket, the other keeps the inbound one, so
        // exactly one socket survives.
        var preferOutbound = string.CompareOrdinal(
            TcpPunchWire.ToHex(_nonce), TcpPunchWire.ToHex(peerNonce)) < 0;
        // In-flight handshakes; inbound sockets are only taken while fewer than eight are pending.
        var pending = new List<Task<ValueTuple<TcpPunchConnection?, bool>>>();
        // Only one accept is outstanding at a time; it is replaced as soon as it is consumed.
        var accept = _listener.AcceptAsync(ct).AsTask();
        // Starting at -1000 makes the first pass dial at once, since 0 - (-1000) ≥ 500.
        long lastDial = -1_000;
        try
        {
            while (!ct.IsCancellationRequested && clock.ElapsedMilliseconds < budgetMs)
            {
                // With eight handshakes pending, a completed accept waits in place and is taken on
                // a later pass.
                if (accept.IsCompletedSuccessfully && pending.Count < 8)
                {
                    pending.Add(HandshakeSocketAsync(accept.Result, peerNonce, ct, outbound: false));
                    accept = _listener.AcceptAsync(ct).AsTask();
                }
                // A faulted/cancelled accept must not spin the loop: park the slot.
                else if (accept.IsFaulted || accept.IsCanceled)
                {
                    // This replacement completes only when ct is cancelled, and at that point the
                    // loop ends anyway.
                    accept = Task.Delay(Timeout.Infinite, ct).ContinueWith<Socket?>(_ => null, ct);
                }
                if (pending.Count > 0)
                {
                    // Wakes on the first finished handshake or after 50 ms, whichever comes first.
                    // A cancelled delay does not throw here.
                    await Task.WhenAny(Task.WhenAny(pending), Task.Delay(50, ct)).ConfigureAwait(false);
                    foreach (var finished in pending.Where(t => t.IsCompleted).ToList())
                    {
                        pending.Remove(finished);
                        TcpPunchConnection? connection = null;
                        var outbound = false;
                        try
                        {
                            (connection, outbound) = await finished.ConfigureAwait(false);
                        }
                        catch (Exception) { /* this candidate lost; the others keep racing */ }
                        if (connection is null) continue;
                        // Each TCP connection is outbound for one peer and inbound for the other.
                        // Dropping the unwanted direction on both sides therefore leaves the same
                        // single connection standing.
                        if (outbound != preferOutbound)
                        {
                            _logger.LogInformation(
                                "[TCP-PUNCH] releasing the {Direction} socket from {Peer} - the agreed direction is {Wanted}",
                                outbound ? "outbound" : "inbound", connection.PeerEndpoint,
                                preferOutbound ? "outbound" : "inbound");
                            await connection.DisposeAsync().ConfigureAwait(false);
                            continue;
                        }
                        _logger.LogInformation("[TCP-PUNCH] connected {Direction} peer={Peer} attempts={Attempts} elapsed={Elapsed}ms",
                            outbound ? "outbound" : "inbound", connection.PeerEndpoint, attempts, clock.ElapsedMilliseconds);
                        return new TcpPunchOutcome
                        {
                            Connected = true, Code = "TCP_PUNCH_SUCCEEDED",
                            PeerEndpoint = connection.PeerEndpoint,
                            ElapsedMs = clock.ElapsedMilliseconds, Attempts = attempts,
                            Connection = connection,
                        };
                    }
                }
                // All candidates are dialled again every 500 ms, and attempts counts each dial.
                // For example, four candidates over a 4 s budget give about 8 rounds × 4 = 32
                // attempts.
                if (clock.ElapsedMilliseconds - lastDial >= 500)
                {
                    lastDial = clock.ElapsedMilliseconds;
                    foreach (var candidate in candidates)
                    {
                        attempts++;
                        // Dial tasks are added without the cap of eight that applies to accepted
                        // sockets.
                        pending.Add(DialAndHandshakeAsync(candidate, peerNonce, ct));
                    }
                }
                // On cancellation this delay throws, so the caller sees OperationCanceledException
                // rather than a TCP_PUNCH_TIMEOUT outcome.
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            return new TcpPunchOutcome
            {
                Connected = false, Code = "TCP_PUNCH_TIMEOUT",
                ElapsedMs = clock.ElapsedMilliseconds, Attempts = attempts,
            };
        }
        finally
        {
            // Any connection still pending is disposed when it lands.
            foreach (var task in pending)
                task.ContinueWith(t =>
                {
                    // The returned winner was removed from pending before the return, so it is not
                    // disposed here.
                    if (t.Status == TaskStatus.RanToCompletion && t.Result.Item1 is not null)
                        _ = t.Result.Item1.DisposeAsync();
                }, TaskScheduler.Default);
        }
    }

    async Task<(TcpPunchConnection? Connection, bool Outbound)> DialAndHandshakeAsync(
        TcpPunchEndpoint candidate, byte[] peerNonce, CancellationToken ct)
    {
        var socket = new Socket(candidate.Family, SocketType.Stream, ProtocolType.Tcp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Connect and cancellation exceptions are caught below; any other exception propagates to
        // the loop, which treats the candidate as lost.
        if (candidate.IsIpv6) socket.DualMode = false; // the v6 leg is a v6 socket, not dual-stack
        try
        {
            // Each connect attempt is bounded to 400 ms.
            using (var dial = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                dial.CancelAfter(TimeSpan.FromMilliseconds(400));
                await socket.ConnectAsync(candidate.ToEndPoint(), dial.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            try { socket.Dispose(); } catch (Exception) { /* nothing to close */ }
            // A failed dial still reports outbound; the null connection makes the loop skip it.
            return (null, true);
        }
        var connection = await HandshakeSocketAsync(socket, peerNonce, ct, outbound: true).ConfigureAwait(false);
        return (connection.Connection, true);
    }

    /// <summary>Runs the greeting exchange on a connected socket; a socket that fails it
    /// is logged and closed.</summary>
    async Task<(TcpPunchConnection? Connection, bool Outbound)> HandshakeSocketAsync(
        Socket socket, byte[] peerNonce, CancellationToken ct, bool outbound)
    {
        // Uses the direction word as the label when the remote endpoint is unavailable.
        var connection = new TcpPunchConnection(socket, socket.RemoteEndPoint?.ToString() ?? (outbound ? "outbound" : "inbound"));
        if (await connection.HandshakeAsync(_greeting, _generation, peerNonce, ct).ConfigureAwait(false))
            return (connection, outbound);
        _logger.LogInformation("[TCP-PUNCH] socket from {Peer} failed the handshake for generation {Generation} - closed ({Why})",
            connection.PeerEndpoint, _generation, connection.HandshakeFailure);
        // A failed handshake closes the socket here, so callers only ever receive validated
        // connections.
        await connection.DisposeAsync().ConfigureAwait(false);
        return (null, outbound);
    }

    /// <summary>Usable interface addresses on every UP non-loopback interface: IPv4 always;
    /// IPv6 only with the flag and never link-local. Falls back to the IPv4 loopback when
    /// nothing is found.</summary>
    public static IReadOnlyList<string> LocalAddresses()
    {
        var kept = new List<string>();
        var ipv6 = TransportDiversityOptions.Ipv6PunchEnabled;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (ip.AddressFamily == AddressFamily.InterNetwork) kept.Add(ip.ToString());
                    else if (ipv6 && ip.AddressFamily == AddressFamily.InterNetworkV6 && !ip.IsIPv6LinkLocal)
                        kept.Add(ip.ToString());
                }
            }
        }
        catch (NetworkInformationException)
        {
            /* fall through to the loopback default */
        }
        if (kept.Count == 0)
            kept.Add(IPAddress.Loopback.ToString());
        return kept;
    }

    public ValueTask DisposeAsync()
    {
        // A second call is a no-op.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Closing the listener also ends any outstanding accept.
        try { _listener.Dispose(); } catch (Exception) { /* closing a never-bound socket is fine */ }
        lock (_dialSockets)
        {
            foreach (var socket in _dialSockets)
            {
                try { socket.Dispose(); } catch (Exception) { /* already closed by losing the race */ }
            }
            _dialSockets.Clear();
        }
        return ValueTask.CompletedTask;
    }
}
