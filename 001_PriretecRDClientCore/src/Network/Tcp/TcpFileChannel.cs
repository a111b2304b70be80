/*
 * Owns one sealed frame connection between host and viewer. A start method (listen, dial, or a
 * relay role) opens the transport, keys TransportEncryption and runs the TcpFileAuth handshake.
 * Connected then starts the read loop and the heartbeat loop, which run until cancellation or a
 * fault. Every outgoing frame passes through one PrioritySendLane, so control frames overtake
 * queued data. FileMessage payloads go to OnPayload, and ObserveAck, ObserveLoss and ResetBudget
 * feed the Budget. State changes go through SetState, and Close or DisposeAsync tears the link
 * down.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using Priretec.RD.Client.Core.FileTransfer;

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// One authenticated file-link connection: a TCP socket (host listener or viewer dial) or the
/// server's WebSocket relay, carrying sealed <see cref="TcpFileFrame"/>s. It runs the handshake,
/// the read loop, the heartbeat, and the measured budget the transfer window is sized from.
/// </summary>
public sealed class TcpFileChannel : IAsyncDisposable, ITcpFrameTransport
{
    /// <summary>HKDF info for the link keys: both ends derive them from the password hash and the connection nonce.</summary>
    private const string KeyInfo = "Priretec.RD-tcpfile-v1";

    private readonly ILogger _logger;
    private readonly Guid _sessionId;
    /// <summary>
    /// Orders all writes, one frame at a time, serving waiting control frames before data frames.
    /// </summary>
    private readonly PrioritySendLane _lane = new();
    /// <summary>
    /// Cancelled by Close and DisposeAsync; the read loop, the heartbeat loop and every start
    /// method watch it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly object _budgetGate = new();
    private TcpListener? _listener;
    private Socket? _socket;
    private Stream? _stream;
    private TransportEncryption? _encryption;
    private long _sequence;
    private long _bytesWritten;
    /// <summary>
    /// Holds a TcpFileLinkState as an int so it can be swapped with Interlocked.
    /// </summary>
    private int _state;
    private int _disposed;
    /// <summary>
    /// Rate window start tick and acked bytes, smoothed rate in bits per second, and smoothed RTT
    /// and jitter in milliseconds; all guarded by _budgetGate.
    /// </summary>
    private long _rateTick, _rateBytes;
    private double _rateBps, _rttMs, _jitterMs;
    private long _ackedChunks, _retransmits, _ackSamples;

    public TcpFileChannel(ILogger logger, Guid sessionId)
    {
        _logger = logger;
        _sessionId = sessionId;
    }

    public TcpFileLinkState State => (TcpFileLinkState)Volatile.Read(ref _state);
    public IPEndPoint? LocalEndPoint { get; private set; }
    public TcpFileLinkKind LinkKind { get; private set; }
    public long BytesWritten => Interlocked.Read(ref _bytesWritten);
    public FileLinkHeartbeat Heartbeat { get; private set; } = new();
    public int PendingControlFrames => _lane.ControlWaiting;
    public int PendingDataFrames => _lane.DataWaiting;
    public long MeasuredAckSamples => Interlocked.Read(ref _ackSamples);

    /// <summary>Payloads of FileMessage frames, awaited in arrival order.</summary>
    public event Func<byte[], Task>? OnPayload;
    public event Action<TcpFileLinkState>? OnStateChanged;

    /// <summary>
    /// Binds the listener (LocalEndPoint is set before the first await), then completes once one
    /// peer has connected and passed the handshake. A preferred port already in use falls back
    /// to an ephemeral one.
    /// </summary>
    public async Task StartHostAsync(int port, string passwordHashHex, byte[] connectionNonce, CancellationToken ct)
    {
        SetState(TcpFileLinkState.Connecting);
        var listener = new TcpListener(IPAddress.Any, port);
        // A preferred port that is already taken falls back to a port the OS picks; any other
        // failure propagates.
        try { listener.Start(); }
        catch (SocketException ex) when (port != 0 && ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
        }
        _listener = listener;
        LocalEndPoint = (IPEndPoint)listener.LocalEndpoint;
        // Linking the caller's token with the channel's lets DisposeAsync end a pending accept
        // too.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // One peer is adopted; a dial that fails the handshake (a losing race leg, a stranger) is
        // dropped and the listener keeps waiting.
        while (true)
        {
            var socket = await listener.AcceptSocketAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // The stream owns the socket, so disposing the stream in CloseTransport also
                // closes the socket.
                await OpenAsync(socket, new NetworkStream(socket, ownsSocket: true), passwordHashHex, connectionNonce, isHost: true, linked.Token).ConfigureAwait(false);
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !linked.IsCancellationRequested)
            {
                // Every handshake failure except cancellation of the linked token lands here; the
                // failed connection is closed and the state goes back to Connecting for the next
                // accept.
                _logger.LogInformation("TCP file: a dial from {Peer} failed the handshake: {Error}", socket.RemoteEndPoint, ex.Message);
                CloseTransport();
                SetState(TcpFileLinkState.Connecting);
            }
        }
        // Stopping the listener after adoption means no second peer can connect.
        listener.Stop();
        _listener = null;
        // Heartbeat liveness depends on the peer address: a LAN or unknown address gets Direct,
        // any other gets DirectWan.
        Connected(TcpFileLinkKind.Direct, LivenessFor((_socket?.RemoteEndPoint as IPEndPoint)?.Address));
    }

    public async Task ConnectAsync(IPEndPoint endpoint, string passwordHashHex, byte[] connectionNonce, CancellationToken ct)
    {
        SetState(TcpFileLinkState.Connecting);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // A socket that fails to connect is disposed here, since nothing else holds it yet.
        try { await socket.ConnectAsync(endpoint, linked.Token).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }
        LocalEndPoint = socket.LocalEndPoint as IPEndPoint;
        await OpenAsync(socket, new NetworkStream(socket, ownsSocket: true), passwordHashHex, connectionNonce, isHost: false, linked.Token).ConfigureAwait(false);
        Connected(TcpFileLinkKind.Direct, LivenessFor(endpoint.Address));
    }

    public Task StartHostRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct)
        => StartRelayAsync(relayUri, passwordHashHex, connectionNonce, isHost: true, ct);

    public Task ConnectRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct)
        => StartRelayAsync(relayUri, passwordHashHex, connectionNonce, isHost: false, ct);

    private async Task StartRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, bool isHost, CancellationToken ct)
    {
        SetState(TcpFileLinkState.Connecting);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var ws = new ClientWebSocket();
        try { await ws.ConnectAsync(relayUri, linked.Token).ConfigureAwait(false); }
        catch { ws.Dispose(); throw; }
        await OpenAsync(null, new WebSocketStream(ws), passwordHashHex, connectionNonce, isHost, linked.Token).ConfigureAwait(false);
        // Relay links always use the Relay liveness settings.
        Connected(TcpFileLinkKind.Relay, FileLinkHeartbeat.Relay);
    }

    /// <summary>Keys the seal from the shared password hash and this connection's nonce, then runs the handshake.</summary>
    private async Task OpenAsync(Socket? socket, Stream stream, string passwordHashHex, byte[] nonce, bool isHost, CancellationToken ct)
    {
        // Nagle's algorithm is turned off so small control frames go out at once.
        if (socket is not null) socket.NoDelay = true;
        _socket = socket;
        _stream = stream;
        // The seal must exist before the handshake because handshake frames are sealed too; both
        // ends pass the same hash and nonce, and isHost picks this end's side.
        _encryption = TransportEncryption.FromEcdh(Convert.FromHexString(passwordHashHex), nonce, isHost, KeyInfo);
        SetState(TcpFileLinkState.Authenticating);
        // The channel passes itself, so the exchange runs on this stream before the read loop
        // starts.
        if (isHost) await TcpFileAuth.RunHostAsync(this, _sessionId, ct).ConfigureAwait(false);
        else await TcpFileAuth.RunViewerAsync(this, _sessionId, ct).ConfigureAwait(false);
    }

    private static FileLinkHeartbeat.Liveness LivenessFor(IPAddress? peer) =>
        peer is null || TcpFilePortLease.IsLanAddress(peer) ? FileLinkHeartbeat.Direct : FileLinkHeartbeat.DirectWan;

    private void Connected(TcpFileLinkKind kind, FileLinkHeartbeat.Liveness liveness)
    {
        LinkKind = kind;
        Heartbeat = new FileLinkHeartbeat(liveness);
        SetState(TcpFileLinkState.Connected);
        // Both loops run in the background and nothing awaits them; their failures show up through
        // Fault and OnStateChanged.
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(HeartbeatLoopAsync);
    }

    /// <summary>
    /// Used during the handshake: always on the control lane, and with no Connected check because
    /// the link is still Authenticating.
    /// </summary>
    public Task SendFrameAsync(TcpMessageType type, Guid transferId, byte[] payload, CancellationToken ct)
        => WriteFrameAsync(type, transferId, payload, control: true, ct);

    /// <summary>Reads the next frame during the handshake; replayed frames are dropped.</summary>
    public async Task<TcpFrame?> ReadFrameAsync(CancellationToken ct)
    {
        var stream = _stream ?? throw new InvalidOperationException("TCP file channel is not open");
        while (true)
        {
            var frame = await TcpFileFrame.ReadFrameAsync(stream, _encryption!, ct).ConfigureAwait(false);
            // A null result (end of stream) goes back to the caller; only replayed frames are
            // skipped.
            if (frame is not { Replayed: true }) return frame;
        }
    }

    /// <summary>Sends one payload on the live link; control frames go ahead of queued data frames.</summary>
    public Task SendAsync(byte[] payload, TcpMessageType type, Guid transferId, CancellationToken ct, bool control)
    {
        // Ordinary sends are refused unless the link is Connected.
        if (State != TcpFileLinkState.Connected) throw new IOException($"TCP file channel is {State}");
        return WriteFrameAsync(type, transferId, payload, control, ct);
    }

    private async Task WriteFrameAsync(TcpMessageType type, Guid transferId, byte[] payload, bool control, CancellationToken ct)
    {
        var stream = _stream ?? throw new IOException("TCP file channel is not open");
        // Holding the lane through both encoding and writing keeps sequence numbers in write order
        // and stops frames from interleaving.
        using (await _lane.EnterAsync(control, ct).ConfigureAwait(false))
        {
            byte[] frame;
            try
            {
                frame = TcpFileFrame.Encode(type, _sessionId, transferId, Interlocked.Increment(ref _sequence), payload, _encryption!);
                // A frame is written whole: cancelling half-way would leave the stream unframed.
                await stream.WriteAsync(frame, CancellationToken.None).ConfigureAwait(false);
                await stream.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or WebSocketException or ObjectDisposedException)
            {
                // A handshake write that fails is the start's failure; only a live link faults here.
                if (State == TcpFileLinkState.Connected) Fault($"write failed: {ex.Message}");
                throw new IOException("TCP file channel write failed", ex);
            }
            // Counts the encoded frame bytes, sealing overhead included, and only after a
            // successful write.
            Interlocked.Add(ref _bytesWritten, frame.Length);
        }
    }

    private async Task ReadLoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await TcpFileFrame.ReadFrameAsync(_stream!, _encryption!, ct).ConfigureAwait(false);
                // A null frame means the peer ended the stream, which closes the link rather than
                // faulting it.
                if (frame is null)
                {
                    Close(TcpFileLinkState.Closed, "peer closed the link");
                    return;
                }
                var f = frame.Value;
                // Replayed frames and frames for another session are ignored and do not count as
                // liveness.
                if (f.Replayed || f.SessionId != _sessionId) continue;
                var now = Environment.TickCount64;
                // Any accepted frame, data included, refreshes liveness, so a busy link stays
                // alive without pongs.
                Heartbeat.ObserveInbound(now);
                switch (f.Type)
                {
                    case TcpMessageType.Ping:
                        // Not awaited: a reader blocked on its own write could deadlock two full sockets.
                        _ = SendQuietlyAsync(TcpMessageType.Pong, f.Payload);
                        break;
                    case TcpMessageType.Pong:
                        // The pong carries back the ping's payload, which was built from the send
                        // tick, so the heartbeat can time the round trip.
                        Heartbeat.ObservePong(f.Payload, now);
                        break;
                    case TcpMessageType.FileMessage when OnPayload is { } handlers:
                        // Handlers are awaited one after another, so a slow handler delays reading
                        // the next frame, and a handler that throws faults the link.
                        foreach (var handler in handlers.GetInvocationList().Cast<Func<byte[], Task>>())
                            await handler(f.Payload).ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any other error, a throwing OnPayload handler included, faults the link.
            Fault($"read failed: {ex.Message}");
        }
    }

    private async Task HeartbeatLoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            // The loop stops once the link leaves Connected; after each interval it checks expiry
            // first, then sends a ping stamped with the current tick.
            while (!ct.IsCancellationRequested && State == TcpFileLinkState.Connected)
            {
                await Task.Delay(Heartbeat.PingIntervalMs, ct).ConfigureAwait(false);
                var now = Environment.TickCount64;
                if (Heartbeat.IsExpired(now))
                {
                    Fault($"heartbeat expired ({now - Heartbeat.LastInboundTick}ms silent)");
                    return;
                }
                _ = SendQuietlyAsync(TcpMessageType.Ping, FileLinkHeartbeat.PingPayload(now));
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendQuietlyAsync(TcpMessageType type, byte[] payload)
    {
        // Failures are only logged here; a write that fails on a live link has already faulted it
        // inside WriteFrameAsync.
        try { await SendAsync(payload, type, Guid.Empty, _cts.Token, control: true).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug("TCP file: {Type} not sent: {Error}", type, ex.Message); }
    }

    /// <summary>The link's measured capacity: rate from acked-byte progress, RTT and jitter from ack delay, loss from repairs.</summary>
    public FileLinkBudget Budget
    {
        get
        {
            lock (_budgetGate)
            {
                // Loss is retransmits per acked chunk, capped at 1: 5 repairs over 100 acked
                // chunks give 0.05.
                var loss = _ackedChunks == 0 ? 0 : Math.Min(1.0, (double)_retransmits / _ackedChunks);
                return new FileLinkBudget((long)_rateBps, _rttMs, _jitterMs, loss);
            }
        }
    }

    public void ObserveAck(long ackedBytes, double minAckDelayMs)
    {
        lock (_budgetGate)
        {
            var now = Environment.TickCount64;
            // The rate window restarts on the first sample, or when acked bytes fall below the
            // count at the window start.
            if (_rateTick == 0 || ackedBytes < _rateBytes) { _rateTick = now; _rateBytes = ackedBytes; }
            else if (now - _rateTick >= 100)
            {
                // A sample needs at least 100 ms: 125,000 bytes over 100 ms give 125000*8000/100 =
                // 10,000,000 bits per second, which is then blended 80/20 with the previous rate.
                var sample = (ackedBytes - _rateBytes) * 8000.0 / (now - _rateTick);
                _rateBps = _rateBps == 0 ? sample : _rateBps * 0.8 + sample * 0.2;
                _rateTick = now;
                _rateBytes = ackedBytes;
            }
            // An unusable delay skips the RTT update but keeps the rate update above.
            if (!double.IsFinite(minAckDelayMs) || minAckDelayMs < 0) return;
            var rtt = Math.Max(1, minAckDelayMs);
            // Jitter is updated against the old RTT before the RTT moves: RTT 40 and a 48 ms
            // sample give jitter 0*0.75+8*0.25 = 2 and RTT 40*0.875+48*0.125 = 41. The first
            // sample sets the RTT directly with jitter 0, and samples under 1 ms count as 1.
            _jitterMs = _rttMs == 0 ? 0 : _jitterMs * 0.75 + Math.Abs(rtt - _rttMs) * 0.25;
            _rttMs = _rttMs == 0 ? rtt : _rttMs * 0.875 + rtt * 0.125;
            _ackSamples++;
        }
    }

    public void ObserveLoss(int newlyAckedChunks, long retransmitsTotal)
    {
        lock (_budgetGate)
        {
            _ackedChunks += newlyAckedChunks;
            // retransmitsTotal is a running total, so the largest value seen is kept rather than
            // added.
            _retransmits = Math.Max(_retransmits, retransmitsTotal);
        }
    }

    /// <summary>Forgets the measurements: after a network change the old path's numbers are wrong.</summary>
    public void ResetBudget(string reason)
    {
        lock (_budgetGate)
        {
            _rateTick = _rateBytes = _ackedChunks = _retransmits = _ackSamples = 0;
            _rateBps = _rttMs = _jitterMs = 0;
        }
        _logger.LogDebug("TCP file: budget reset ({Reason})", reason);
    }

    private void SetState(TcpFileLinkState state)
    {
        // Subscribers hear only real changes; a subscriber that throws is logged and does not
        // reach the caller.
        if (Interlocked.Exchange(ref _state, (int)state) == (int)state) return;
        try { OnStateChanged?.Invoke(state); }
        catch (Exception ex) { _logger.LogError(ex, "TCP file: a state subscriber threw"); }
    }

    private void Fault(string reason) => Close(TcpFileLinkState.Faulted, reason);

    private void Close(TcpFileLinkState state, string reason)
    {
        // A link that is already Closed or Faulted keeps its state.
        if (State is TcpFileLinkState.Closed or TcpFileLinkState.Faulted) return;
        _logger.LogInformation("TCP file: link {State} for {SessionId}: {Reason}", state, _sessionId, reason);
        // Cancelling first ends the read loop, the heartbeat loop and any pending start.
        _cts.Cancel();
        CloseTransport();
        SetState(state);
    }

    private void CloseTransport()
    {
        // Each object is detached before it is disposed, so a second call finds null; errors from
        // Dispose are swallowed.
        try { Interlocked.Exchange(ref _stream, null)?.Dispose(); } catch { }
        try { Interlocked.Exchange(ref _socket, null)?.Dispose(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        // A relay link gets up to one second to send its WebSocket close before the stream is
        // dropped.
        if (_stream is WebSocketStream ws) await ws.CloseOutputAsync("closing", TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        CloseTransport();
        // Disposal reports Closed unless the link had already ended.
        if (State is not (TcpFileLinkState.Closed or TcpFileLinkState.Faulted)) SetState(TcpFileLinkState.Closed);
        _encryption?.Dispose();
    }
}
