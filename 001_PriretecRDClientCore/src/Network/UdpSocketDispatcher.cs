using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The single owner of a UDP socket's receive loop.
/// <para>
/// A socket allows one <see cref="UdpClient.ReceiveAsync(System.Threading.CancellationToken)"/>
/// at a time, so every consumer of the socket goes through this dispatcher instead of
/// reading the socket itself.
/// </para>
/// <para>
/// The dispatcher owns the read loop once started and routes each datagram: STUN traffic
/// to the <see cref="Router"/>, TURN ChannelData unwrapped and attributed to the bound
/// peer, and control, validation and media traffic to whichever waiter asked for it and
/// then to the peer-datagram handler. A datagram is given to at most one waiter.
/// </para>
/// <para>
/// Close the socket only after the dispatcher has stopped.
/// </para>
/// </summary>
public sealed class UdpSocketDispatcher
{
    private readonly UdpClient _socket;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<Guid, Waiter> _waiters = new();
    private readonly ConcurrentDictionary<Guid, Collector> _collectors = new();
    private readonly CancellationTokenSource _closed = new();
    // Datagrams shipped on a TURN ChannelData channel: channel -> peer. The peer is what
    // a datagram arrived behind, so control and media for the channel are attributed to
    // it instead of the server's address.
    private readonly ConcurrentDictionary<ushort, IPEndPoint> _turnChannels = new();
    private long _stun;
    /// <summary>
    /// Counters are only changed through Interlocked and read with Interlocked.Read, so the public
    /// counts can be read from any thread.
    /// </summary>
    private long _channelData;
    private long _control;
    private long _validation;
    private long _media;
    private long _unclassified;
    private long _waiterMatches;
    private long _datalessEchoes;
    private long _lastUnclassifiedLogTick;
    private bool _stopping;
    private Task? _loop;
    /// <summary>
    /// The peer-datagram processing queue capacity.
    /// </summary>
    private const int HandlerQueueCapacity = 512;

    /// <summary>
    /// Processing pipeline: the receive loop drains the socket into this queue and
    /// STUN-routes at wire speed; a worker pops back-to-back into the handler.
    /// </summary>
    private readonly Channel<Pending> _inbox;
    private Task? _worker;
    private long _handlerDrops;

    /// <summary>
    /// A datagram plus, for <see cref="DeliverAsync"/>, the completion the caller awaits
    /// until the handler has processed it. Null for datagrams queued by the receive loop.
    /// </summary>
    private readonly record struct Pending(PeerDatagram Datagram, TaskCompletionSource? Done);

    public UdpSocketDispatcher(UdpClient socket, ILogger logger)
    {
        _socket = socket;
        _logger = logger;
        Router = new StunTransactionRouter(logger);
        // Wait mode makes TryWrite fail when the queue is full instead of discarding silently, so
        // Enqueue decides per kind what to drop. Only DrainAsync reads, but the receive loop,
        // DeliverAsync callers and the delayed-enqueue tasks all write.
        _inbox = Channel.CreateBounded<Pending>(new BoundedChannelOptions(HandlerQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });
    }

    /// <summary>Peer-datagram processing queue depth.</summary>
    public int HandlerBacklog => _inbox.Reader.Count;

    /// <summary>Datagrams dropped because the handler backlog was full.</summary>
    public long HandlerDropped => Interlocked.Read(ref _handlerDrops);

    /// <summary>
    /// The router STUN datagrams received on this socket are delivered to.
    /// </summary>
    public StunTransactionRouter Router { get; }

    /// <summary>
    /// Make <paramref name="peer"/> the source of the datagrams that arrive on
    /// <paramref name="channel"/>.
    /// </summary>
    public void BindTurnChannel(ushort channel, IPEndPoint peer) => _turnChannels[channel] = peer;

    /// <summary>
    /// Remove the channel→peer binding.
    /// </summary>
    public void UnbindTurnChannel(ushort channel)
    {
        _turnChannels.TryRemove(channel, out _);
    }

    /// <summary>Unbinds every TURN channel (allocation released).</summary>
    public void ClearTurnChannels() => _turnChannels.Clear();

    /// <summary>Number of TURN channels currently bound (control-plane diagnostics).</summary>
    public int TurnChannelCount => _turnChannels.Count;

    /// <summary>
    /// The TURN server's address. Only ChannelData arriving from it is interpreted behind
    /// a channel number, so the mapping is never applied to an unrelated peer that happens
    /// to send a datagram that looks like one.
    /// </summary>
    public IPEndPoint? TurnServerEndPoint { get; set; }

    /// <summary>
    /// Where peer datagrams — ChannelData payloads, peer control, peer validation, peer
    /// media — are delivered.
    /// <para>
    /// Invoked in queue order by a single worker, one datagram at a time. Set it once
    /// before <see cref="Start"/> and do not change it while running.
    /// </para>
    /// </summary>
    public Func<PeerDatagram, Task>? OnPeerDatagram { get; set; }

    public long StunCount => Interlocked.Read(ref _stun);
    public long ChannelDataCount => Interlocked.Read(ref _channelData);
    public long ControlCount => Interlocked.Read(ref _control);
    public long ValidationCount => Interlocked.Read(ref _validation);
    public long MediaCount => Interlocked.Read(ref _media);
    public long UnclassifiedCount => Interlocked.Read(ref _unclassified);
    public long WaiterMatchCount => Interlocked.Read(ref _waiterMatches);
    /// <summary>Dataless "echoes" of an earlier send (ICMP port-unreachable) absorbed by the loop — not a fault.</summary>
    public long DatalessEchoCount => Interlocked.Read(ref _datalessEchoes);

    public int WaiterCount => _waiters.Count;
    public int CollectorCount => _collectors.Count;

    /// <summary>
    /// Raised from the receive loop's finally block when the loop stops — with the
    /// fault when the socket read itself failed.
    /// </summary>
    public event Action<Exception?>? ReaderStopped;

    /// <summary>
    /// Start the read loop. The loop runs until <see cref="StopAsync"/> or until the
    /// socket is closed underneath it.
    /// </summary>
    public void Start()
    {
        var loop = _loop;
        // Calling Start while the loop runs does nothing. After the loop has ended, a new loop
        // starts but the existing worker is kept.
        if (loop is not null && !loop.IsCompleted) return;
        _worker ??= Task.Run(() => DrainAsync(_closed.Token));
        _loop = Task.Run(() => RunAsync(_closed.Token));
    }

    /// <summary>
    /// Stop the read loop and wait for it to finish. The socket is <b>not</b> closed —
    /// whoever owns the socket disposes it, and only after this returns.
    /// </summary>
    public async Task StopAsync()
    {
        _stopping = true;
        // Cancelling first unblocks the pending ReceiveAsync so the loop can be awaited below.
        if (!_closed.IsCancellationRequested) _closed.Cancel();
        // After this, nothing new can be queued, including delayed control and validation writes.
        _inbox.Writer.TryComplete();
        // Waiters and collectors end now instead of each running out its own timeout.
        CompleteAllWaiters();
        Router.Close();
        var loop = _loop;
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
            catch (SocketException) { }
            catch (Exception ex) { _logger.LogDebug(ex, "[UDP-DISPATCH] receive loop ended"); }
        }
        var worker = _worker;
        if (worker is not null)
        {
            // A handler stuck on one datagram can hold StopAsync for at most two seconds. WhenAny
            // never rethrows the worker's exception.
            try { await Task.WhenAny(worker, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "[UDP-DISPATCH] handler worker ended"); }
        }
    }

    /// <summary>
    /// True for the WinSock errors a UDP socket reports from a receive call as the
    /// shadow of an earlier send's ICMP answer — 995 included.
    /// </summary>
    public static bool IsDatalessEcho(SocketException ex) =>
        ex.SocketErrorCode is SocketError.OperationAborted
            or SocketError.Interrupted
            or SocketError.NetworkUnreachable
            or SocketError.NetworkReset
            or SocketError.ConnectionAborted
            or SocketError.ConnectionReset
            or SocketError.HostUnreachable;

    private async Task RunAsync(CancellationToken ct)
    {
        Exception? fault = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _socket.ReceiveAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException ex) when (IsDatalessEcho(ex))
                {
                    // Not a socket fault: ICMP port-unreachable and similar answers to an
                    // earlier send surface on the next receive. Absorb and continue reading.
                    var echoes = Interlocked.Increment(ref _datalessEchoes);
                    // Other socket errors fall through to the outer catch, end the loop and are
                    // reported as a fault.
                    if (echoes <= 3 || echoes % 100 == 0)
                        _logger.LogDebug("[UDP-DIAG] receive on the session socket returned the echo of an unanswered send (win32 {Win32}, {Code}) — continuing to read (count={Count})",
                            ex.ErrorCode, ex.SocketErrorCode, echoes);
                    // The echo counter and the log only cover these absorbed errors. Logging
                    // happens for the first three and then every hundredth: 1, 2, 3, 100, 200 and
                    // so on.
                    continue;
                }
                var data = result.Buffer;
                try
                {
                    // A throw while routing one datagram is logged and the loop keeps reading, so
                    // one bad datagram never ends the socket's only reader.
                    Handle(data, data.Length, result.RemoteEndPoint);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[UDP-DISPATCH] datagram handler threw for {Len}byte packet from {Source}",
                        data.Length, result.RemoteEndPoint);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            fault = ex;
            _logger.LogWarning(ex, "[UDP-DISPATCH] the socket's only reader stopped ({Stun} STUN, {Media} media, {Control} control, {Unclassified} unclassified datagram(s) dispatched so far) (reason={Code})",
                Interlocked.Read(ref _stun), Interlocked.Read(ref _media), Interlocked.Read(ref _control), Interlocked.Read(ref _unclassified), "UDP_SOCKET_ERROR");
        }
        finally
        {
            // A socket read that threw is a fault the owner must hear; a benign loop end
            // during stopping is not reported.
            if (fault is not null || !_stopping)
            {
                try { ReaderStopped?.Invoke(fault); }
                catch (Exception ex) { _logger.LogWarning(ex, "[UDP-DISPATCH] ReaderStopped handler threw"); }
            }
        }
    }

    private void Handle(byte[] data, int length, IPEndPoint source)
    {
        // A ChannelData datagram shipped on a TURN channel arrives from the TURN server
        // with the channel number in its first two bytes. The channels are checked only
        // for datagrams from the server.
        PeerDatagram datagram;
        {
            ushort? turnChannel = null;
            IPEndPoint? turnPeer = null;
            // The cheap count check comes first. Five bytes means the 4-byte channel header plus
            // at least one payload byte.
            if (_turnChannels.Count > 0 && TurnServerEndPoint is not null
                && TurnServerEndPoint.Equals(source) && length >= UdpWireProtocol.TurnChannelDataHeaderSize + 1)
            {
                var candidate = UdpWireProtocol.ReadUInt16(data, 0);
                if (_turnChannels.TryGetValue(candidate, out var peer))
                {
                    turnChannel = candidate;
                    turnPeer = peer;
                }
            }

            var kind = UdpWireProtocol.Classify(data, length, turnChannel);
            switch (kind)
            {
                case DatagramKind.Stun:
                    Interlocked.Increment(ref _stun);
                    Router.TryDeliver(data, length, source);
                    return;
                case DatagramKind.TurnChannelData:
                    Interlocked.Increment(ref _channelData);
                    // The payload is attributed to the peer bound to the channel.
                    var payloadLength = (int)UdpWireProtocol.ReadUInt16(data, 2);
                    var payload = new byte[payloadLength];
                    Buffer.BlockCopy(data, UdpWireProtocol.TurnChannelDataHeaderSize, payload, 0, payloadLength);
                    var payloadKind = UdpWireProtocol.Classify(payload, payloadLength);
                    // The payload is copied into its own exact-size array. It is attributed to the
                    // bound peer, falling back to the server address when no binding was found.
                    Enqueue(new PeerDatagram(payloadKind, payload, payloadLength, turnPeer ?? source));
                    return;
                case DatagramKind.PeerControl:
                    Interlocked.Increment(ref _control);
                    break;
                case DatagramKind.PeerValidation:
                    Interlocked.Increment(ref _validation);
                    break;
                case DatagramKind.Media:
                    Interlocked.Increment(ref _media);
                    break;
                default:
                    Interlocked.Increment(ref _unclassified);
                    LogUnclassified(data, length, source);
                    return;
            }
            datagram = new PeerDatagram(kind, data, length, source);
        }
        Enqueue(datagram);
    }

    /// <summary>
    /// Deliver one datagram to the waiters and the handler, and wait until the handler
    /// has processed it.
    /// </summary>
    public async Task DeliverAsync(PeerDatagram datagram, CancellationToken ct = default)
    {
        ClaimWaiter(datagram);
        if (OnPeerDatagram is null) return;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // If StopAsync has completed the writer, this write throws instead of queueing.
        await _inbox.Writer.WriteAsync(new Pending(datagram, done), ct).ConfigureAwait(false);
        await done.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Hand a classified datagram to the processing worker — the receive loop must
    /// never block behind handler work.
    /// </summary>
    private void Enqueue(PeerDatagram datagram)
    {
        // Collectors and waiters see the datagram before the handler check and before any drop, so
        // they still match when no handler is set or the queue is full.
        ClaimWaiter(datagram);
        if (OnPeerDatagram is null) return;
        if (_inbox.Writer.TryWrite(new Pending(datagram, null))) return;

        // The processing queue was full — the worker is stalled behind handler work.
        //   Media is dropped rather than holding the receive loop.
        //   Control and validation get a bounded wait for room before being dropped.
        if (datagram.Kind == DatagramKind.Media)
        {
            var dropped = Interlocked.Increment(ref _handlerDrops);
            if (dropped <= 3 || dropped % 500 == 0)
                _logger.LogWarning("[UDP-DISPATCH] processing backlog is {Depth} deep — dropped a media datagram (count={Count}, reason={Code})",
                    _inbox.Reader.Count, dropped, "DATAGRAM_UNCLASSIFIED");
        }
        else
        {
            // Control and validation wait up to 500 ms on their own task. A datagram that got in
            // this way can reach the handler after later datagrams that found room straight away.
            _ = EnqueueWhenThereIsRoomAsync(new Pending(datagram, null));
        }
    }

    private async Task EnqueueWhenThereIsRoomAsync(Pending item)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        cts.CancelAfter(TimeSpan.FromMilliseconds(500));
        try
        {
            await _inbox.Writer.WriteAsync(item, cts.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            var dropped = Interlocked.Increment(ref _handlerDrops);
            if (dropped <= 3 || dropped % 500 == 0)
                _logger.LogWarning("[UDP-DISPATCH] processing backlog stayed full — dropped a {Kind} datagram (count={Count}, reason={Code})",
                    item.Datagram.Kind, dropped, "DATAGRAM_UNCLASSIFIED");
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var item in _inbox.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var handler = OnPeerDatagram;
                    if (handler is not null) await handler(item.Datagram).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[UDP-DISPATCH] peer datagram handler failed");
                }
                finally
                {
                    // The caller of DeliverAsync is released even when the handler throws.
                    item.Done?.TrySetResult();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopping: release DeliverAsync callers whose datagrams were still queued. The
            // writer is completed by StopAsync, so this ends once the queue is empty.
            await foreach (var rest in _inbox.Reader.ReadAllAsync().ConfigureAwait(false))
                rest.Done?.TrySetResult();
        }
    }

    /// <summary>
    /// Wait for the first peer datagram matching <paramref name="match"/>, up to
    /// <paramref name="timeout"/>. Completes with <c>null</c> on timeout. A datagram is
    /// given to at most one waiter.
    /// </summary>
    public async Task<PeerDatagram?> WaitForAsync(
        Func<PeerDatagram, bool> match,
        TimeSpan timeout,
        string name = "",
        CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var completion = new TaskCompletionSource<PeerDatagram?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var waiter = new Waiter(id, match, completion, name);
        // The waiter is registered before the timeout is armed, so a datagram arriving during
        // setup can already be claimed.
        _waiters[id] = waiter;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        cts.CancelAfter(timeout);
        using var registration = cts.Token.Register(() =>
        {
            // Timed out (or cancelled): take ourselves out of the queue before reporting,
            // otherwise a datagram arriving a moment later would be given to a waiter
            // that is no longer there and silently lost.
            if (_waiters.TryRemove(id, out var expired))
            {
                _logger.LogDebug("[UDP-DISPATCH] {Who} got no matching datagram within {Timeout}ms", string.IsNullOrEmpty(expired.Name) ? "a waiter" : expired.Name, timeout.TotalMilliseconds);
                expired.Completion.TrySetResult(null);
            }
        });

        try
        {
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Covers cancellation of the caller's own await path. A waiter claimed by a datagram
            // or expired by the callback is already gone, so this remove is a no-op.
            _waiters.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Collect every matching datagram that arrives during <paramref name="window"/>.
    /// A collector observes — it takes no datagram out of circulation — so it stacks on
    /// top of whatever the waiters match. Completes at the deadline, after
    /// <paramref name="stopAfter"/> matches, on cancellation or when the dispatcher
    /// stops, returning whatever was collected.
    /// </summary>
    public async Task<IReadOnlyList<PeerDatagram>> CollectAsync(
        Func<PeerDatagram, bool> match,
        TimeSpan window,
        string name = "",
        CancellationToken ct = default,
        int stopAfter = 0)
    {
        var id = Guid.NewGuid();
        var collector = new Collector(match, name);
        _collectors[id] = collector;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            return await collector.CollectAsync(window, cts.Token, stopAfter).ConfigureAwait(false);
        }
        finally
        {
            _collectors.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Offer one datagram to the collectors first — every matching collector takes a
    /// copy — and then to the waiters, the first matching waiter claiming it.
    /// </summary>
    private void ClaimWaiter(PeerDatagram datagram)
    {
        foreach (var collector in _collectors.Values)
            collector.Offer(datagram);

        // The first match follows dictionary enumeration order, which is not necessarily
        // registration order.
        foreach (var waiter in _waiters.Values)
        {
            if (!Waiter.MatchesSafely(waiter, datagram)) continue;
            // The timeout callback may have removed this waiter first. Losing that race means the
            // datagram goes to the next matching waiter rather than to none.
            if (!_waiters.TryRemove(waiter.Id, out var claimed)) continue;
            Interlocked.Increment(ref _waiterMatches);
            claimed.Completion.TrySetResult(datagram);
            return;
        }
    }

    /// <summary>
    /// The socket is going away: nobody will ever answer any of them, so complete them
    /// all now rather than letting each one time out on its own.
    /// </summary>
    private void CompleteAllWaiters()
    {
        foreach (var id in _waiters.Keys)
        {
            if (_waiters.TryRemove(id, out var waiter))
                waiter.Completion.TrySetResult(null);
        }
        // Wake the collectors so none keeps running for its whole window.
        foreach (var id in _collectors.Keys)
        {
            if (_collectors.TryRemove(id, out var collector))
                collector.Wake();
        }
    }

    private void LogUnclassified(byte[] data, int length, IPEndPoint source)
    {
        // Rate-limited: a swarm of unknown datagrams must not become a log storm, but
        // the first one and a steady trickle both carry signal.
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastUnclassifiedLogTick);
        // The first log always goes out because the tick starts at 0. After that, at most one line
        // per second: a log at tick 5000 suppresses 5400 and allows 6000.
        if (now - last < 1_000 && last != 0) return;
        // Only the thread that wins the swap logs, so concurrent callers in the same second
        // produce a single line.
        if (Interlocked.CompareExchange(ref _lastUnclassifiedLogTick, now, last) != last) return;
        _logger.LogInformation(
            "[UDP-DISPATCH] {Count} datagram(s) from {Source} of {Len} bytes are not STUN, not ChannelData, not control and not a fragment (first byte 0x{First:X2}) (reason={Code})",
            Interlocked.Read(ref _unclassified), source, length, length > 0 ? data[0] : (byte)0, "DATAGRAM_UNCLASSIFIED");
    }

    private sealed record Waiter(
        Guid Id,
        Func<PeerDatagram, bool> Match,
        TaskCompletionSource<PeerDatagram?> Completion,
        string Name)
    {
        /// <summary>
        /// A match predicate that throws must not kill the receive loop. A datagram it
        /// throws on simply does not belong to that waiter.
        /// </summary>
        public static bool MatchesSafely(Waiter waiter, PeerDatagram datagram)
        {
            // A predicate that throws counts as no match, so ClaimWaiter goes on to the next
            // waiter.
            try { return waiter.Match(datagram); }
            catch { return false; }
        }
    }

    /// <summary>
    /// A collector registered for one <see cref="UdpSocketDispatcher.CollectAsync"/> call,
    /// accumulating every match until the collection ends.
    /// </summary>
    private sealed class Collector
    {
        private readonly Func<PeerDatagram, bool> _match;
        private readonly ConcurrentQueue<PeerDatagram> _items = new();
        private readonly object _gate = new();
        private TaskCompletionSource _signal = New();

        public Collector(Func<PeerDatagram, bool> match, string name)
        {
            _match = match;
            Name = name;
        }

        public string Name { get; }

        private static TaskCompletionSource New() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Offer(PeerDatagram datagram)
        {
            bool matched;
            // A predicate that throws is treated as no match, so a bad collector cannot stop
            // delivery to the others or to the waiters.
            try { matched = _match(datagram); }
            catch { return; }
            if (!matched) return;
            _items.Enqueue(datagram);
            // Completing under the gate pairs with the snapshot and re-arm in CollectAsync, so a
            // signal is never completed just after being replaced and lost.
            lock (_gate) _signal.TrySetResult();
        }

        public void Wake()
        {
            lock (_gate) _signal.TrySetResult();
        }

        /// <param name="stopAfter">Complete as soon as this many datagrams have
        /// matched (0 = wait the whole window).</param>
        public async Task<IReadOnlyList<PeerDatagram>> CollectAsync(
            TimeSpan window, CancellationToken ct, int stopAfter = 0)
        {
            // The window is floored at 1 ms, so a zero or negative window still drains whatever is
            // queued once and then ends almost at once.
            var deadline = Environment.TickCount64 + Math.Max(1, (long)window.TotalMilliseconds);
            var result = new List<PeerDatagram>();
            while (true)
            {
                TaskCompletionSource signal;
                // The signal is taken before the queue is drained. An Offer that lands after the
                // drain completes this same instance and wakes the wait at once. Reading it after
                // the drain could leave that datagram waiting until the deadline.
                lock (_gate) signal = _signal;
                while (_items.TryDequeue(out var item)) result.Add(item);
                // With stopAfter at 0 only the deadline, cancellation or Wake ends collection.
                if (stopAfter > 0 && result.Count >= stopAfter) break;

                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0) break;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromMilliseconds(remaining));
                try
                {
                    await signal.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }

                // A signal completed during the wait is replaced only if nobody swapped it
                // already. Items that arrived meanwhile are still in the queue and are picked up
                // on the next pass.
                lock (_gate)
                {
                    // Re-arm for the next burst.
                    if (ReferenceEquals(_signal, signal)) _signal = New();
                }
            }
            while (_items.TryDequeue(out var rest)) result.Add(rest);
            return result;
        }
    }
}
