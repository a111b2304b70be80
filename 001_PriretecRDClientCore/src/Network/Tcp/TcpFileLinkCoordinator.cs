using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network.Tcp;

public sealed partial class TcpFileLinkCoordinator : IAsyncDisposable {
    /// <summary>
    /// The viewer waits at most this long for the host's first endpoint before reporting a timeout.
    /// </summary>
    private static readonly TimeSpan EndpointDiscoveryTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultDirectDialTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EndpointPollInterval = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan EndpointPollTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DirectAttemptBudget = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan LateDirectListenBudget = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LateDirectUpgradeBudget = TimeSpan.FromSeconds(30);
    private const int MaxParallelDirectDials = 2;

    // The delay between reconnect attempts; past the end of the ladder the last step repeats.
    private static readonly TimeSpan[] ReconnectBackoff = [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(16),
        TimeSpan.FromSeconds(30),
    ];
    // One replacement attempt is bounded independently of the overall budget: a peer
    // can stay silent without closing, and a replacement that waits the whole budget
    // leaves the owner waiting the whole budget per attempt.
    private static readonly TimeSpan ReconnectAcceptBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Direct candidates are offered again unless the link being replaced was relayed and the retry
    /// option is off.
    /// </summary>
    internal static bool ShouldOfferDirectOnReconnect(TcpFileLinkKind kind, bool retryDirectOnRelayReconnect)
        => kind != TcpFileLinkKind.Relay || retryDirectOnRelayReconnect;

    /// <summary>
    /// Picks the wait before reconnect attempt number `attempt` (1-based), never longer than the
    /// budget left minus a reserve of 10s on the host or 6s on the viewer. An attempt of 0 or less
    /// uses the first step. For attempt 3, left 20s, host: step 4s, spare 10s, so 4s. For attempt
    /// 6, left 35s, viewer: step 30s, spare 29s, so 29s. For a host with 8s left the spare is zero,
    /// so the delay is zero.
    /// </summary>
    internal static TimeSpan ReconnectDelayFor(int attempt, TimeSpan left, bool isHost) {
        var step = ReconnectBackoff[Math.Clamp(attempt - 1, 0, ReconnectBackoff.Length - 1)];
        var serverReap = TimeSpan.FromSeconds(isHost ? 10 : 6);
        var spare = left > serverReap ? left - serverReap : TimeSpan.Zero;
        return step < spare ? step : spare;
    }
    internal bool RetryDirectOnRelayReconnect => _retryDirectOnRelayReconnect;
    public static TimeSpan ReconnectBudget => ReconnectTotalBudget;
    private static readonly TimeSpan ReconnectTotalBudget = TimeSpan.FromSeconds(50);
    private static readonly TimeSpan FirstListBudget = TimeSpan.FromSeconds(3);
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Guid _sessionId;
    private readonly string _peerId;
    private readonly string _passwordHashHex;
    private readonly Func<SignalingMessage, Task> _sendSignaling;
    // The peer's first TCP_FILE_ENDPOINT.
    private readonly TaskCompletionSource<SignalingMessage.TcpFileEndpoint> _endpointTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// The peer's TCP_FILE_RELAY_READY — the viewer's signal that it will not dial the
    /// endpoint and takes the relay instead.
    private TaskCompletionSource<bool> _relayRequestTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// Refreshed endpoints that arrive after the first one.
    private readonly Channel<SignalingMessage.TcpFileEndpoint> _endpointUpdates = Channel.CreateUnbounded<SignalingMessage.TcpFileEndpoint>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly Func<int, TransportCandidate[]> _candidateFactory;
    private readonly Func<IReadOnlyList<System.Net.IPAddress>>? _peerAddressProvider;
    private readonly Func<bool, Uri> _relayUriFactory;
    private readonly object _sessionGate = new();
    private readonly bool _advertisePublicCandidate;
    // Whether a reconnect after a relayed link offers direct candidates again.
    private readonly bool _retryDirectOnRelayReconnect;
    private readonly TimeSpan _directDialTimeout;
    // The upgrade watch beside a relayed link; a reconnect stops it before reading endpoints.
    private CancellationTokenSource? _upgradeWatchCts;
    private Task _upgradeWatch = Task.CompletedTask;

    // The nonce of the endpoint the current link was negotiated under; a reconnect
    // waits for an endpoint carrying a different one.
    private string? _linkNonceHex;
    // The gateway mapping this coordinator advertised; released when superseded or on dispose.
    private TcpFilePortLease? _publicLease;
    private int _directListening; // 1 while a direct listener accepts — a late public candidate has a door to open
    private int _heldListenerPort; // the port the final listener holds after a relay fallback, for the late public candidate
    private TcpFileTransferSession? _session;
    private long _linkEstablishedAtTick;
    private int _directCandidatesOffered;
    private int _disposed;

    /// The port the host is listening or last listened on. Zero before the first
    /// negotiation. This is the preferred port for the next host's bind on a reconnect:
    /// the peers' routers hold their outbound mappings on the old port, and a host that
    /// restarted on an ephemeral port advertises a candidate nobody can dial.
    private int _lastHostPort;
    public int HostListenPort => Volatile.Read(ref _lastHostPort);
    // The public property surface forwards to the current session, which a reconnect
    // swaps out from under the owner. Callers must re-read rather than hold one.
    public TcpFileTransferSession? Session => _session;
    public TcpFileLinkKind LinkKind => _session?.LinkKind ?? TcpFileLinkKind.Direct;
    public long LinkBytesWritten => _session?.BytesWritten ?? 0;
    public TcpFileLinkState LinkState => _session?.LinkState ?? TcpFileLinkState.Closed;
    /// <summary>
    /// With no session the getter reports 5s and the setter drops the value. A value set on one
    /// session does not carry over to a session that replaces it.
    /// </summary>
    public TimeSpan DrainOnDispose {
        get => _session?.DrainOnDispose ?? TimeSpan.FromSeconds(5);
        set { if (_session != null) _session.DrainOnDispose = value; }
    }
    public void NotifyNetworkChanged(string reason, bool pathLost = false) => _session?.NotifyNetworkChanged(reason, pathLost);
    public event EventHandler<FileTransferState>? TransferStarted;
    public event EventHandler<FileTransferState>? TransferProgress;
    public event EventHandler<FileTransferState>? TransferCompleted;
    public event EventHandler<FileTransferState>? TransferFailed;
    public event EventHandler<FileTransferState>? IncomingTransferRequest;

    public TcpFileLinkCoordinator(
        ILoggerFactory loggerFactory,
        Guid sessionId,
        string peerId,
        string passwordHashHex,
        Func<SignalingMessage, Task> sendSignaling,
        Func<bool, Uri> relayUriFactory,
        Func<int, TransportCandidate[]> candidateFactory,
        TimeSpan? directDialTimeout = null,
        bool advertisePublicCandidate = true,
        Func<IReadOnlyList<System.Net.IPAddress>>? peerAddressProvider = null,
        bool retryDirectOnRelayReconnect = false) {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<TcpFileLinkCoordinator>();
        _sessionId = sessionId;
        _peerId = peerId;
        _passwordHashHex = passwordHashHex;
        _sendSignaling = sendSignaling;
        _relayUriFactory = relayUriFactory;
        _candidateFactory = candidateFactory;
        _peerAddressProvider = peerAddressProvider;
        _retryDirectOnRelayReconnect = retryDirectOnRelayReconnect;
        _directDialTimeout = directDialTimeout ?? DefaultDirectDialTimeout;
        _advertisePublicCandidate = advertisePublicCandidate;
    }

    /// <summary>
    /// Host lifecycle: negotiate a link, adopt it, then supervise it. If the coordinator is
    /// disposed during negotiation, the negotiated session is closed here and the method returns
    /// without error.
    /// </summary>
    public async Task RunHostAsync(CancellationToken ct = default) {
        ThrowIfDisposed();
        var direct = new TcpFileTransferSession(_loggerFactory, _sessionId, FileTransferManager.DefaultMaxActiveTransfers);
        try {
            await NegotiateHostAsync(direct, ct).ConfigureAwait(false);
        } catch {
            await direct.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // Adoption fails only after DisposeAsync has run. That dispose could not see this session,
        // so it is closed here.
        if (!TryAdoptSession(direct)) { await direct.DisposeAsync().ConfigureAwait(false); return; }
        WireEvents(direct);
        // LateEndpointNotice reads this tick. Zero means no link has been established yet.
        Volatile.Write(ref _linkEstablishedAtTick, Environment.TickCount64);
        _logger.LogInformation("TCP_FILE_LINK_READY {SessionId} path={Path}", _sessionId, direct.LinkKind);
        await SuperviseLinkAsync(direct, isHost: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the listener, advertises it under a fresh nonce, then waits for whichever comes first:
    /// a direct accept or the viewer's relay request. On a relay request the same listener is
    /// handed to HoldKeptListenerForLateDialAsync, which then owns directCts and the listener.
    /// </summary>
    private async Task NegotiateHostAsync(TcpFileTransferSession direct, CancellationToken ct) {
        var nonce = NewNonce();
        var nonceHex = Convert.ToHexString(nonce);
        // The viewer decides for the relay after its own direct attempts; meanwhile the
        // listener stays open on the candidate port, so a dial that still arrives lands
        // on the kept listener.
        var directCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task acceptTask;
        IPEndPoint endpoint;
        try {
            // Prefers the port the previous host held, so a candidate the peers' routers
            // mapped on that port remains dialable; falls back to an ephemeral port rather
            // than failing the reconnect when the old listener cannot be bound again.
            var preferredPort = Volatile.Read(ref _lastHostPort);
            // The fallback left this listener bound on that port to catch a late
            // candidate; a replacement leg cannot share it.
            if (preferredPort != 0 && Volatile.Read(ref _heldListenerPort) == preferredPort)
                preferredPort = 0;
            try {
                acceptTask = direct.RestartHostAsync(preferredPort, _passwordHashHex, nonce, directCts.Token);
            } catch (SocketException) when (preferredPort != 0) {
                Volatile.Write(ref _lastHostPort, 0);
                acceptTask = direct.RestartHostAsync(0, _passwordHashHex, nonce, directCts.Token);
            }

            // This uses the caller's token, not directCts. The wait polls every 10ms and gives up
            // after 2s, which is about 200 checks.
            endpoint = await WaitForLocalEndpointAsync(direct, ct).ConfigureAwait(false);
            Volatile.Write(ref _lastHostPort, endpoint.Port);
        } catch {
            directCts.Dispose();
            throw;
        }

        // A fresh relay-request source is published before the endpoint goes out. A
        // TCP_FILE_RELAY_READY answering this endpoint then completes this negotiation's source,
        // not an earlier one.
        var relayRequest = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _relayRequestTcs, relayRequest);

        var candidates = _candidateFactory(endpoint.Port);
        // Zero here makes HoldKeptListenerForLateDialAsync return at once, because there is no
        // advertised port for a late dial to reach.
        Volatile.Write(ref _directCandidatesOffered, candidates.Length == 0 ? 0 : 1);
        _logger.LogInformation("TCP_FILE_DIRECT_ADVERTISED {SessionId} port={Port} candidates={Count}",
            _sessionId, endpoint.Port, candidates.Length);
        await _sendSignaling(new SignalingMessage.TcpFileEndpoint(_peerId, _sessionId.ToString(), candidates, nonceHex)).ConfigureAwait(false);
        // The listener accepts from here.
        Volatile.Write(ref _directListening, 1);
        // Not awaited: the router mapping only adds a later candidate and must not hold up the
        // accept/relay race below. It gives up on its own once _directListening is back to zero.
        if (_advertisePublicCandidate) AnnouncePublicCandidateAsync(endpoint.Port, nonceHex);

        var winner = await Task.WhenAny(acceptTask, relayRequest.Task).ConfigureAwait(false);
        if (winner == acceptTask && acceptTask.IsCompletedSuccessfully) {
            // The direct accept won; the listener is done.
            Volatile.Write(ref _directListening, 0);
            directCts.Dispose();
            return;
        }
        if (winner == acceptTask) {
            // The accept ended without a link. The viewer may still be deciding for the
            // relay, so its request gets a grace period before the accept's outcome stands.
            var grace = await Task.WhenAny(relayRequest.Task, Task.Delay(_directDialTimeout, ct)).ConfigureAwait(false);
            if (grace != relayRequest.Task) {
                try {
                    // Rethrows the accept's own fault or cancellation as this negotiation's
                    // outcome.
                    await acceptTask.ConfigureAwait(false);
                } finally {
                    directCts.Dispose();
                }
                return;
            }
        }

        // Once disposed, no relay is started. The accept is cancelled and its outcome is
        // swallowed.
        if (Volatile.Read(ref _disposed) != 0) {
            directCts.Cancel();
            directCts.Dispose();
            await ObserveQuietly(acceptTask).ConfigureAwait(false);
            return;
        }

        // One listener for the whole exchange, kept on the candidate port through the
        // relay fallback: a dial that lands after the relay is up is accepted on THIS
        // listener rather than on a second one no peer was told to dial.
        TcpFileChannel lateListener;
        try {
            lateListener = await direct.StartHostRelayKeepingListenerAsync(
                _relayUriFactory(true), _passwordHashHex, nonce, ct).ConfigureAwait(false);
        } catch {
            // The relay could not be reached after all; the direct accept is cancelled
            // instead of outliving this method.
            directCts.Cancel();
            directCts.Dispose();
            throw;
        }
        // Runs detached with CancellationToken.None: the held listener lives on its own deadline,
        // not the caller's token. It disposes directCts and the listener itself.
        _ = Task.Run(() => HoldKeptListenerForLateDialAsync(
            direct, lateListener, acceptTask, directCts, nonceHex, endpoint.Port), CancellationToken.None);
    }

    /// Tells the viewer to keep the relayed route: an endpoint without candidates under a
    /// fresh nonce.
    internal async Task<byte[]> AdvertiseRelayOnlyAsync() {
        // A fresh nonce makes this endpoint differ from the current link's nonce, which is what
        // the viewer's WaitForReconnectEndpointAsync waits for.
        var nonce = NewNonce();
        await _sendSignaling(new SignalingMessage.TcpFileEndpoint(
            _peerId, _sessionId.ToString(), Array.Empty<TransportCandidate>(), Convert.ToHexString(nonce))).ConfigureAwait(false);
        _logger.LogInformation("TCP_FILE_RECONNECT_RELAY_ONLY {SessionId} — the transfer keeps its relayed route", _sessionId);
        return nonce;
    }

    private async Task NegotiateHostReconnectAsync(TcpFileTransferSession session, TimeSpan budget, CancellationToken ct, bool relayOnly) {
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One attempt gets the smaller of the remaining budget and 10s. A 30s budget gives 10s; a
        // 4s budget gives 4s.
        attemptCts.CancelAfter(budget < ReconnectAcceptBudget ? budget : ReconnectAcceptBudget);
        if (relayOnly) {
            var nonce = await AdvertiseRelayOnlyAsync().ConfigureAwait(false);
            await session.RestartHostRelayAsync(_relayUriFactory(true), _passwordHashHex, nonce, attemptCts.Token).ConfigureAwait(false);
            return;
        }
        await NegotiateHostAsync(session, attemptCts.Token).ConfigureAwait(false);
    }

    private async Task NegotiateViewerReconnectAsync(TcpFileTransferSession session, TimeSpan budget, CancellationToken ct, bool relayOnly) {
        // The upgrade watch reads the same endpoint channel, so it is stopped first.
        var watchCts = Interlocked.Exchange(ref _upgradeWatchCts, null);
        if (watchCts != null) { watchCts.Cancel(); await _upgradeWatch.ConfigureAwait(false); watchCts.Dispose(); }
        // The viewer's wait for the replacement endpoint uses the whole budget, not the 10s
        // per-attempt cap the host applies.
        var endpoint = await WaitForReconnectEndpointAsync(budget, ct).ConfigureAwait(false);
        var nonce = Convert.FromHexString(endpoint.ConnectionNonce);
        var peers = relayOnly ? Array.Empty<IPEndPoint>() : SelectDirectPeers(endpoint.Candidates);
        if (peers.Length != 0)
            _logger.LogInformation("TCP_FILE_RECONNECT_DIRECT_ATTEMPT {SessionId} candidates={Count}", _sessionId, peers.Length);
        foreach (var peer in peers) {
            ct.ThrowIfCancellationRequested();
            try {
                // Candidates are dialled one after another, each under its own dial timeout,
                // rather than raced.
                using var dialCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                dialCts.CancelAfter(_directDialTimeout);
                await session.RestartConnectAsync(peer, _passwordHashHex, nonce, dialCts.Token).ConfigureAwait(false);
                // Records the nonce this link runs under, so the next reconnect waits for a
                // different one.
                _linkNonceHex = endpoint.ConnectionNonce;
                return;
            } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
                _logger.LogInformation(ex, "TCP_FILE_RECONNECT_DIAL_FAILED {SessionId} peer={Endpoint}", _sessionId, peer);
            }
        }
        _logger.LogInformation("TCP_FILE_RECONNECT_RELAY {SessionId}", _sessionId);
        // The relay request goes out before the relay connect, carrying the nonce of the endpoint
        // being answered.
        await _sendSignaling(new SignalingMessage.TcpFileRelayReady(_peerId, _sessionId.ToString(), endpoint.ConnectionNonce)).ConfigureAwait(false);
        await session.RestartConnectRelayAsync(_relayUriFactory(false), _passwordHashHex, nonce, ct).ConfigureAwait(false);
        _linkNonceHex = endpoint.ConnectionNonce;
    }

    /// Waits for an endpoint the host advertised for the replacement link: one whose
    /// nonce differs from the nonce the current link was negotiated under.
    private async Task<SignalingMessage.TcpFileEndpoint> WaitForReconnectEndpointAsync(TimeSpan budget, CancellationToken ct) {
        var deadline = Environment.TickCount64 + (long)budget.TotalMilliseconds;
        while (true) {
            ct.ThrowIfCancellationRequested();
            var remaining = TimeSpan.FromMilliseconds(deadline - Environment.TickCount64);
            if (remaining <= TimeSpan.Zero)
                throw new TimeoutException($"TCP file: no replacement endpoint within {budget.TotalSeconds:0.#}s");
            var update = await WaitForEndpointUpdateAsync(remaining, ct).ConfigureAwait(false);
            if (update == null)
                throw new TimeoutException($"TCP file: no replacement endpoint within {budget.TotalSeconds:0.#}s");
            // Hex case can differ between peers, so the comparison ignores case. An endpoint still
            // under the current nonce is skipped and the wait continues. This includes the held
            // listener's re-advertisement and the public-candidate advertisement.
            if (!string.Equals(update.ConnectionNonce, _linkNonceHex, StringComparison.OrdinalIgnoreCase)) return update;
        }
    }

    /// <summary>
    /// Viewer lifecycle: race the advertised candidates within a 6s total budget, taking refreshed
    /// lists as they arrive, then fall back to the relay. A relayed link keeps watching for a
    /// direct upgrade.
    /// </summary>
    public async Task RunViewerAsync(CancellationToken ct = default) {
        ThrowIfDisposed();
        SignalingMessage.TcpFileEndpoint endpoint;
        using (var discoveryCts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
            discoveryCts.CancelAfter(EndpointDiscoveryTimeout);
            try {
                endpoint = await _endpointTcs.Task.WaitAsync(discoveryCts.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                ThrowIfDisposed();
                throw new TimeoutException($"TCP file: no endpoint advertised within {EndpointDiscoveryTimeout.TotalSeconds}s");
            }
        }
        var nonce = Convert.FromHexString(endpoint.ConnectionNonce);
        _linkNonceHex = endpoint.ConnectionNonce;
        _logger.LogInformation("TCP_FILE_ENDPOINT_RECEIVED {SessionId} candidates={Count}", _sessionId, endpoint.Candidates.Length);

        // Each candidate is dialled at most once; a refreshed list adds only the ones not yet tried.
        var tried = new ConcurrentDictionary<IPEndPoint, bool>();
        var clock = Stopwatch.StartNew();
        var firstPass = true;
        while (true) {
            var remaining = DirectAttemptBudget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) break;
            var peers = SelectDirectPeers(endpoint.Candidates).Where(p => !tried.ContainsKey(p)).ToArray();
            if (peers.Length != 0) {
                // The first list gets at most 3s of the 6s budget. The rest stays for candidates
                // that arrive later, such as a public candidate the host advertises after mapping
                // its router. With 6s remaining, the first pass gets 3s and later passes share
                // what is left.
                var listBudget = firstPass && remaining > FirstListBudget ? FirstListBudget : remaining;
                using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                budgetCts.CancelAfter(listBudget);
                var dialed = new ConcurrentDictionary<IPEndPoint, TcpFileTransferSession>();
                var startedBefore = tried.Count;
                _logger.LogInformation("TCP_FILE_DIRECT_RACE {SessionId} candidates={Count} parallel={Parallel} budget={Budget}s",
                    _sessionId, peers.Length, MaxParallelDirectDials, listBudget.TotalSeconds);
                IPEndPoint? winner;
                try {
                    winner = await UdpCandidateRace.RaceAsync(
                        peers, MaxParallelDirectDials, _directDialTimeout,
                        async (peer, timeout, token) => {
                            // A candidate counts as tried once its dial starts. Candidates the
                            // race never reached before the budget expired stay eligible for the
                            // next pass.
                            tried.TryAdd(peer, true);
                            var session = await TryDialAsync(peer, nonce, timeout, token).ConfigureAwait(false);
                            if (session == null) return null;
                            dialed[peer] = session;
                            return peer;
                        },
                        budgetCts.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                    winner = null;
                }
                // Every dialled session except the winner is closed before the winner is adopted.
                foreach (var lost in dialed.Keys) {
                    if (winner != null && lost.Equals(winner)) continue;
                    if (dialed.TryRemove(lost, out var loser)) await loser.DisposeAsync().ConfigureAwait(false);
                }
                if (winner != null && dialed.TryRemove(winner, out var direct)) {
                    if (!TryAdoptSession(direct)) {
                        await direct.DisposeAsync().ConfigureAwait(false);
                        return;
                    }
                    WireEvents(direct);
                    Volatile.Write(ref _linkEstablishedAtTick, Environment.TickCount64);
                    _logger.LogInformation("TCP_FILE_LINK_READY {SessionId} path=Direct peer={Peer}", _sessionId, winner);
                    await SuperviseLinkAsync(direct, isHost: false, ct).ConfigureAwait(false);
                    return;
                }
                _logger.LogInformation("TCP_FILE_DIRECT_EXHAUSTED {SessionId} candidates={Count} within {Budget}s",
                    _sessionId, peers.Length, listBudget.TotalSeconds);
                // No dial started in this pass, so another pass over the same list could not make
                // progress.
                if (tried.Count == startedBefore) break;
            }
            firstPass = false;
            remaining = DirectAttemptBudget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) break;
            // The loop waits for a refreshed list only when every known candidate has been tried.
            // A null update means the budget ran out or the channel was completed by DisposeAsync.
            if (!SelectDirectPeers(endpoint.Candidates).Any(p => !tried.ContainsKey(p))) {
                var update = await WaitForEndpointUpdateAsync(remaining, ct).ConfigureAwait(false);
                if (update == null) break;
                endpoint = update;
                _logger.LogInformation("TCP_FILE_ENDPOINT_UPDATED {SessionId} candidates={Count}", _sessionId, endpoint.Candidates.Length);
            }
        }

        if (Volatile.Read(ref _disposed) != 0) return;
        _logger.LogInformation("TCP_FILE_RELAY_FALLBACK {SessionId}", _sessionId);
        await _sendSignaling(new SignalingMessage.TcpFileRelayReady(_peerId, _sessionId.ToString(), endpoint.ConnectionNonce)).ConfigureAwait(false);
        var relay = new TcpFileTransferSession(_loggerFactory, _sessionId, FileTransferManager.DefaultMaxActiveTransfers);
        try {
            await relay.ConnectRelayAsync(_relayUriFactory(false), _passwordHashHex, nonce, ct).ConfigureAwait(false);
        } catch {
            await relay.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        if (!TryAdoptSession(relay)) {
            await relay.DisposeAsync().ConfigureAwait(false);
            return;
        }
        WireEvents(relay);
        Volatile.Write(ref _linkEstablishedAtTick, Environment.TickCount64);
        _logger.LogInformation("TCP_FILE_LINK_READY {SessionId} path=Relay", _sessionId);
        // Not awaited: the upgrade watch runs beside supervision of the relayed link and ends by
        // itself.
        var upgradeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _upgradeWatchCts = upgradeCts;
        _upgradeWatch = UpgradeToDirectWhenOfferedAsync(relay, upgradeCts.Token);
        await SuperviseLinkAsync(relay, isHost: false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// DisposeAsync sets _disposed before taking this lock and snapshots _session under it. A
    /// session is therefore either adopted before the snapshot, and closed by dispose, or refused
    /// here, and closed by the caller.
    /// </summary>
    private bool TryAdoptSession(TcpFileTransferSession session) {
        lock (_sessionGate) {
            if (Volatile.Read(ref _disposed) != 0) return false;
            _session = session;
            return true;
        }
    }

    public void HandleSignaling(SignalingMessage message) {
        switch (message) {
            case SignalingMessage.TcpFileEndpoint endpoint:
                // Endpoints for another session, or with an unparseable session id, are ignored.
                if (!Guid.TryParse(endpoint.SessionId, out var endpointSessionId) || endpointSessionId != _sessionId) return;
                // Only the first endpoint completes _endpointTcs and is not queued. Every later
                // one goes to _endpointUpdates. After DisposeAsync completes the channel, TryWrite
                // fails and the endpoint is dropped.
                if (!_endpointTcs.TrySetResult(endpoint)) {
                    LateEndpointNotice(endpoint);
                    _endpointUpdates.Writer.TryWrite(endpoint);
                }
                return;
            case SignalingMessage.TcpFileRelayReady relayReady:
                if (!Guid.TryParse(relayReady.SessionId, out var relaySessionId) || relaySessionId != _sessionId) return;
                // Completes whichever relay-request source the latest host negotiation published.
                // A repeat request on an already-completed source has no effect.
                Volatile.Read(ref _relayRequestTcs).TrySetResult(true);
                return;
        }
    }

    private void LateEndpointNotice(SignalingMessage.TcpFileEndpoint endpoint) {
        var establishedAt = Volatile.Read(ref _linkEstablishedAtTick);
        _logger.LogInformation("TCP_FILE_ENDPOINT_LATE {SessionId} candidates={Count} — arrived {Elapsed}ms after the link was negotiated, current path={Path}; a list that lands after the relay is up can be dialled only if the host still holds its listener (its advertisement then carries candidates)",
            _sessionId, endpoint.Candidates.Length,
            establishedAt == 0 ? -1 : Environment.TickCount64 - establishedAt,
            establishedAt == 0 ? "still negotiating" : "established");
    }

    /// Parks the direct listener the relay fallback kept open, under its own deadline. The
    /// relay is already serving the transfer, so an unresolved direct endpoint here costs
    /// nothing but the listener it would otherwise hold until the session closed. A peer
    /// that never dials changes nothing: the listener idles out and closes itself.
    private async Task HoldKeptListenerForLateDialAsync(
        TcpFileTransferSession session, TcpFileChannel listener, Task accept,
        CancellationTokenSource acceptCts, string nonceHex, int port) {
        await Task.Yield();
        var attached = false;
        try {
            // Returning here still runs the finally block, which cancels the accept and closes the
            // listener.
            if (listener == null || Volatile.Read(ref _directCandidatesOffered) == 0) return;
            // The accept was started under directCts, so this deadline bounds the late listener to
            // 30s.
            acceptCts.CancelAfter(LateDirectListenBudget);
            // The kept port is advertised again under the same nonce, so a peer can still
            // dial it after the relay took over.
            Volatile.Write(ref _heldListenerPort, port);
            var candidates = _candidateFactory(port);
            if (candidates.Length != 0) {
                await _sendSignaling(new SignalingMessage.TcpFileEndpoint(_peerId, _sessionId.ToString(), candidates, nonceHex)).ConfigureAwait(false);
                _logger.LogInformation("TCP_FILE_LATE_LISTEN {SessionId} port={Port} candidates={Count} — the listener the relay fallback used to close stays bound, so a candidate that arrives after the relay took over has a door",
                    _sessionId, port, candidates.Length);
            }
            // The deadline expiring surfaces here as OperationCanceledException and is logged as
            // idle.
            await accept.WaitAsync(acceptCts.Token).ConfigureAwait(false);
            if (Volatile.Read(ref _disposed) != 0) return;
            // The link must still be relayed and still connected — a dial that landed
            // after the session moved on is closed rather than grafted onto a foreign
            // lifecycle.
            if (session.LinkKind != TcpFileLinkKind.Relay || session.LinkState != TcpFileLinkState.Connected) {
                _logger.LogInformation("TCP_FILE_LATE_LISTEN_LATE {SessionId} — a dial landed after the link moved to {Kind}/{State}; the socket is not adopted",
                    _sessionId, session.LinkKind, session.LinkState);
                return;
            }
            // After attaching, the session owns the listener. The attached flag keeps the finally
            // block from cancelling the accept or closing the listener.
            session.AttachReplacementChannel(listener);
            attached = true;
            session.RecordTimeline("upgrade", "relay → direct (same listener kept open)");
            _logger.LogInformation("TCP_FILE_DIRECT_UPGRADE {SessionId} port={Port} — a late direct dial landed on the listener the relay fallback kept open; the session is direct and the transfer continues from its acknowledged offset",
                _sessionId, port);
        }
        catch (OperationCanceledException) {
            _logger.LogInformation("TCP_FILE_LATE_LISTEN_IDLE {SessionId} — no direct dial within {Seconds}s; the listener is closed and the relay keeps the copy",
                _sessionId, LateDirectListenBudget.TotalSeconds);
        }
        catch (Exception ex) {
            _logger.LogInformation(ex, "TCP_FILE_LATE_LISTEN_FAILED {SessionId}", _sessionId);
        }
        finally {
            // Clearing the held port lets the next host bind prefer that port again.
            Volatile.Write(ref _heldListenerPort, 0);
            Volatile.Write(ref _directListening, 0);
            if (!attached) {
                try { acceptCts.Cancel(); } catch (ObjectDisposedException) { }
            }
            acceptCts.Dispose();
            if (!attached && listener != null) {
                // The listener is closed before the accept is awaited, so the await cannot wait on
                // a socket that stays open.
                await listener.DisposeAsync().ConfigureAwait(false);
                await ObserveQuietly(accept).ConfigureAwait(false);
            }
        }
    }

    /// Keeps listening for the peer's refreshed candidates after a relay fallback, and
    /// races what it learns onto the live relayed link.
    ///
    /// The dial is bounded and allowed to lose: a lost race, an attach that finds the
    /// link already moved on, or a window that passes without a candidate leaves the
    /// relayed session alone.
    private async Task UpgradeToDirectWhenOfferedAsync(
        TcpFileTransferSession session, CancellationToken ct) {
        // The 30s window is measured from when the relay link was adopted, not from each endpoint
        // update.
        var deadline = Environment.TickCount64 + (long)LateDirectUpgradeBudget.TotalMilliseconds;
        try {
            while (!ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0) {
                // Once the session is direct or no longer connected, a late upgrade has nothing to
                // replace.
                if (session.LinkKind != TcpFileLinkKind.Relay || session.LinkState != TcpFileLinkState.Connected)
                    return;
                var left = TimeSpan.FromMilliseconds(deadline - Environment.TickCount64);
                if (left <= TimeSpan.Zero) {
                    _logger.LogInformation("TCP_FILE_UPGRADE_WINDOW_CLOSED {SessionId} — no direct candidate within {Seconds}s; the relay keeps the copy",
                        _sessionId, LateDirectUpgradeBudget.TotalSeconds);
                    return;
                }
                var update = await WaitForEndpointUpdateAsync(left, ct).ConfigureAwait(false);
                if (update == null) return;
                // An endpoint read after the link moved on belongs to the reconnect; it is queued again.
                if (session.LinkKind != TcpFileLinkKind.Relay || session.LinkState != TcpFileLinkState.Connected) {
                    _endpointUpdates.Writer.TryWrite(update);
                    return;
                }
                var peers = SelectDirectPeers(update.Candidates);
                // An endpoint with no usable candidate, such as a relay-only advertisement, does
                // not use up the window's dial budget. The loop keeps waiting.
                if (peers.Length == 0) continue;
                var nonce = Convert.FromHexString(update.ConnectionNonce);
                // A dial never runs past the upgrade window: its budget is the smaller of the time
                // left and the dial timeout.
                var budget = left < _directDialTimeout ? left : _directDialTimeout;
                _logger.LogInformation("TCP_FILE_UPGRADE_RACE {SessionId} candidates={Count} parallel={Parallel} budget={Budget}s",
                    _sessionId, peers.Length, MaxParallelDirectDials, budget.TotalSeconds);
                var won = await RaceDirectUpgradeAsync(session, peers, nonce, budget, ct).ConfigureAwait(false);
                if (won == null) {
                    _logger.LogInformation("TCP_FILE_UPGRADE_RACE_LOST {SessionId} candidates={Count} — the relay keeps the copy",
                        _sessionId, peers.Length);
                    continue;
                }
                var (peer, channel) = won.Value;
                // The session refuses the channel when it has moved on in the meantime. The
                // dialled channel is then closed and the relay stays.
                if (!session.TryAttachUpgradedChannel(channel, peer)) {
                    await channel.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                // A reconnect waits for an endpoint under a nonce other than this one.
                _linkNonceHex = update.ConnectionNonce;
                session.RecordTimeline("upgrade", $"relay → direct ({peer})");
                _logger.LogInformation("TCP_FILE_DIRECT_UPGRADE {SessionId} peer={Peer} — a late candidate won the race; the copy continues on the direct link",
                    _sessionId, peer);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) {
            _logger.LogInformation(ex, "TCP_FILE_UPGRADE_FAILED {SessionId} — the relay keeps the copy", _sessionId);
        }
    }

    /// Races the candidates through the shared dial race: bounded concurrency, a single
    /// shared budget bounding every dial, first success wins, every loser is disposed.
    private async Task<(IPEndPoint Peer, TcpFileChannel Channel)?> RaceDirectUpgradeAsync(
        TcpFileTransferSession session, IPEndPoint[] peers, byte[] nonce, TimeSpan budget, CancellationToken ct) {
        var dialed = new ConcurrentDictionary<IPEndPoint, TcpFileChannel>();
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        raceCts.CancelAfter(budget);
        IPEndPoint? winner;
        try {
            winner = await UdpCandidateRace.RaceAsync(
                peers, MaxParallelDirectDials, _directDialTimeout,
                async (peer, timeout, token) => {
                    using var dialCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each dial gets the smaller of the race's per-candidate timeout and the
                    // configured dial timeout.
                    dialCts.CancelAfter(timeout < _directDialTimeout ? timeout : _directDialTimeout);
                    var channel = await session.DialDirectChannelAsync(peer, _passwordHashHex, nonce, dialCts.Token).ConfigureAwait(false);
                    if (channel == null) return null;
                    dialed[peer] = channel;
                    return peer;
                },
                raceCts.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            winner = null;
        }
        foreach (var lost in dialed.Keys) {
            if (winner != null && lost.Equals(winner)) continue;
            if (dialed.TryRemove(lost, out var loser)) await loser.DisposeAsync().ConfigureAwait(false);
        }
        // Null when the budget ran out or every dial failed. Either way the losers are already
        // closed.
        return winner != null && dialed.TryRemove(winner, out var win) ? (winner, win) : null;
    }

    // Wildcard and otherwise-invalid candidates are skipped rather than thrown: a list
    // can carry both a concrete LAN address and a bind-everything entry, and the
    // concrete entry is still worth dialling.
    private IPEndPoint[] SelectDirectPeers(TransportCandidate[] candidates) {
        if (candidates.Length == 0) return [];
        var peers = new List<IPEndPoint>(candidates.Length);
        var seen = new HashSet<IPEndPoint>();
        foreach (var candidate in candidates) {
            if (!IPAddress.TryParse(candidate.IP, out var address)) {
                _logger.LogWarning("TCP file: skipping unparseable candidate {IP}", candidate.IP);
                continue;
            }
            var wildcard = address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
            // Port 0 and ports above 65535 are skipped before IPEndPoint would reject them.
            if (wildcard || candidate.Port is < 1 or > 65535) {
                _logger.LogInformation("TCP file: skipping wildcard/invalid candidate {IP}:{Port}", candidate.IP, candidate.Port);
                continue;
            }
            // A link-local candidate needs the local zone id to name the interface, and
            // address candidates do not carry it, so the peer-provided link-local address
            // is skipped and the candidate set's other paths carry the connection.
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal) {
                _logger.LogInformation("TCP file: skipping IPv6 link-local candidate {IP} — its zone/scope id is not advertised, so a dial cannot name the interface", candidate.IP);
                continue;
            }
            var endpoint = new IPEndPoint(address, candidate.Port);
            // The same address and port listed twice is dialled once.
            if (seen.Add(endpoint)) peers.Add(endpoint);
        }
        // LAN peers first; the other paths still race in the same window
        // (UdpCandidateRace), so this is an ordering, not an exclusion.
        return [.. peers.OrderBy(p => TcpFilePortLease.IsLanAddress(p.Address) ? 0 : 1)];
    }

    /// Maps an edge on this host's own router and, once confirmed, advertises it together
    /// with the host candidates. The initial negotiation is committed before this runs,
    /// so mapping availability controls only a later acceleration candidate. A lease
    /// this coordinator already holds for the port is reused rather than requested anew.
    private async Task AnnouncePublicCandidateAsync(int localPort, string nonceHex) {
        TcpFilePortLease? acquired = null;
        // Reusing a still-valid lease avoids a second mapping request to the router for the same
        // port on a reconnect.
        var existing = ExistingLeaseFor(localPort);
        TcpFilePortLease lease;
        if (existing != null) {
            lease = existing;
            _logger.LogInformation("TCP_FILE_PUBLIC_HELD {SessionId} port={Port} public={Public} — this coordinator already holds the lease for this port, so no new mapping is asked from the router",
                _sessionId, localPort, existing.PublicEndPoint);
        } else {
            acquired = await TcpFilePortLease.AcquireAsync(localPort, _logger).ConfigureAwait(false);
            lease = acquired!;
            // A null lease means no mapping was obtained. The host candidates already advertised
            // stand alone.
            if (lease == null) return;
        }
        try {
            // Checked after the mapping await: by now the direct accept may have won, or the held
            // listener may have closed. Either way there is no listener to advertise.
            if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _directListening) == 0) return;

            // A peer with an address on the candidate's subnet is reachable over the LAN,
            // and the WAN edge is then not offered beside the LAN candidate.
            var peerAddresses = PeerAddresses();
            var hostCandidates = _candidateFactory(localPort);
            // The public candidate is advertised under the same nonce as the listener it maps to,
            // so a viewer still racing this negotiation can use it.
            if (!PublicCandidateAllowed(hostCandidates, peerAddresses, lease.PublicEndPoint)) return;

            var candidates = lease.Combine(hostCandidates);
            await _sendSignaling(new SignalingMessage.TcpFileEndpoint(
                _peerId, _sessionId.ToString(), candidates.ToArray(), nonceHex)).ConfigureAwait(false);
            _logger.LogInformation("TCP_FILE_PUBLIC_ADVERTISED {SessionId} public={Public} candidates={Count}",
                _sessionId, lease.PublicEndPoint, candidates.Count);
            // A lease this coordinator already held stays where it is; only a lease
            // requested here changes hands.
            if (existing != null) return;
            TcpFilePortLease? replaced = null;
            // The swap happens under the same lock DisposeAsync uses to take the lease. Clearing
            // acquired hands ownership to the coordinator. If dispose got there first, acquired
            // stays set and the finally block releases it.
            lock (_sessionGate) {
                if (Volatile.Read(ref _disposed) == 0) {
                    replaced = _publicLease;
                    _publicLease = lease;
                    acquired = null;
                }
            }
            // Release the superseded lease only once the new edge has been advertised, so
            // there is no window in which neither the old edge nor a new one is advertised.
            if (replaced != null) await replaced.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) {
            _logger.LogInformation(ex, "TCP_FILE_PUBLIC_FAILED {SessionId} — the relay fallback is unaffected", _sessionId);
        }
        finally {
            if (acquired != null) await acquired.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// Whether the WAN edge should be advertised. It is offered only when this host has
    /// no LAN candidate the other peer can use.
    internal bool PublicCandidateAllowed(
        TransportCandidate[] hostCandidates,
        IReadOnlyList<System.Net.IPAddress>? peerAddresses,
        IPEndPoint publicEndPoint) {
        // No usable LAN candidate: the WAN edge is the only path this host can name.
        if (!TcpFilePortLease.HasUsableLan(hostCandidates, peerAddresses)) return true;

        _logger.LogInformation(
            "TCP_FILE_PUBLIC_SKIPPED {SessionId} public={Public} — the peer advertises an address on this candidate's subnet ({Peer}), so the WAN endpoint is not offered beside it",
            _sessionId, publicEndPoint,
            peerAddresses is { Count: > 0 } ? string.Join(",", peerAddresses) : "none");
        return false;
    }

    /// What this host believes the other peer's LAN addresses are, for the private
    /// candidate classification. Unknown means the peer is treated as remote.
    private IReadOnlyList<System.Net.IPAddress> PeerAddresses() {
        // A failing or missing provider yields no peer addresses, so the peer is treated as remote
        // and the WAN edge can be offered.
        try { return _peerAddressProvider?.Invoke() ?? Array.Empty<System.Net.IPAddress>(); }
        catch (Exception ex) {
            _logger.LogDebug(ex, "TCP file: the peer address provider failed; treating the peer as remote");
            return Array.Empty<System.Net.IPAddress>();
        }
    }

    /// The lease this coordinator already holds for the port, provided the router's lease
    /// still has time left; an expired one is not reused, so a fresh mapping is requested.
    private TcpFilePortLease? ExistingLeaseFor(int localPort) {
        var now = DateTimeOffset.UtcNow;
        lock (_sessionGate) {
            var held = _publicLease;
            // A lease held for a different local port is never reused for this one.
            if (held == null || held.LocalPort != localPort) return null;
            if (TcpFilePortLease.HasTimeLeft(held.MappedAt, now)) return held;

            _logger.LogInformation("TCP_FILE_PUBLIC_EXPIRED {SessionId} port={Port} public={Public} mapped={MappedAt:O} expires={ExpiresAt:O} — the router's lease no longer covers this reconnect, so a fresh mapping is requested instead of re-announcing it",
                _sessionId, localPort, held.PublicEndPoint, held.MappedAt, held.ExpiresAt);
            return null;
        }
    }

    private async Task<SignalingMessage.TcpFileEndpoint?> WaitForEndpointUpdateAsync(
        TimeSpan budget, CancellationToken ct) {
        // A zero or negative budget returns null without reading, even when an update is already
        // queued.
        if (budget <= TimeSpan.Zero) return null;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(budget);
        try {
            // The channel is created with SingleReader, which assumes only one pending read at a
            // time.
            return await _endpointUpdates.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            return null;
        } catch (ChannelClosedException) {
            return null;
        }
    }

    private async Task<TcpFileTransferSession?> TryDialAsync(IPEndPoint endpoint, byte[] nonce, TimeSpan candidateTimeout, CancellationToken ct) {
        // On any failure, cancellation included, the session is closed here and null is returned,
        // so the race only ever sees a live session or null.
        var session = new TcpFileTransferSession(_loggerFactory, _sessionId, FileTransferManager.DefaultMaxActiveTransfers);
        try {
            using var dialCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dialCts.CancelAfter(candidateTimeout < _directDialTimeout ? candidateTimeout : _directDialTimeout);
            await session.ConnectAsync(endpoint, _passwordHashHex, nonce, dialCts.Token).ConfigureAwait(false);
            return session;
        }
        catch (Exception ex) {
            _logger.LogInformation(ex, "TCP_FILE_DIRECT_FAILED {SessionId} peer={Endpoint}", _sessionId, endpoint);
            await session.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Handlers re-raise each session's events with the coordinator as sender. Owners subscribe
    /// once and keep their subscription through reconnects.
    /// </summary>
    private void WireEvents(TcpFileTransferSession session) {
        session.TransferStarted += (_, e) => TransferStarted?.Invoke(this, e);
        session.TransferProgress += (_, e) => TransferProgress?.Invoke(this, e);
        session.TransferCompleted += (_, e) => TransferCompleted?.Invoke(this, e);
        session.TransferFailed += (_, e) => TransferFailed?.Invoke(this, e);
        session.IncomingTransferRequest += (_, e) => IncomingTransferRequest?.Invoke(this, e);
    }

    private static async Task<IPEndPoint> WaitForLocalEndpointAsync(TcpFileTransferSession session, CancellationToken ct) {
        // Deadline on wall-clock time: 2s in total, polled every 10ms.
        var deadline = DateTime.UtcNow + EndpointPollTimeout;
        while (DateTime.UtcNow < deadline) {
            ct.ThrowIfCancellationRequested();
            if (session.LocalEndPoint != null) return session.LocalEndPoint;
            await Task.Delay(EndpointPollInterval, ct).ConfigureAwait(false);
        }
        throw new TimeoutException("TCP file: host listener did not bind an endpoint");
    }

    private static byte[] NewNonce() {
        // 32 random bytes, which is 64 hex characters once encoded.
        var nonce = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
        return nonce;
    }

    /// Lets a displaced accept finish without its outcome becoming this lifecycle's fault.
    private static async Task ObserveQuietly(Task task) {
        try { await task.ConfigureAwait(false); }
        catch {
            // The displaced listener's outcome is not this lifecycle's business.
        }
    }

    private void ThrowIfDisposed() {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(TcpFileLinkCoordinator));
    }

    public async ValueTask DisposeAsync() {
        // Only the first call does the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Pending waits are cancelled and the update channel completed before the session is
        // snapshotted. Viewer and host negotiations then stop reading and fail their adoption.
        _endpointTcs.TrySetCanceled();
        Volatile.Read(ref _relayRequestTcs).TrySetCanceled();
        _endpointUpdates.Writer.TryComplete();
        TcpFileTransferSession? session;
        TcpFilePortLease? lease;
        lock (_sessionGate) {
            session = _session;
            lease = _publicLease;
            _publicLease = null;
        }
        // The lease is released before the session is closed.
        if (lease != null) await lease.DisposeAsync().ConfigureAwait(false);
        if (session != null) await session.DisposeAsync().ConfigureAwait(false);
    }
}
