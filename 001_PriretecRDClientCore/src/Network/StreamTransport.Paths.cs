using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// How a session finds its path and keeps it. Both sides run the same negotiation, numbered by
/// a generation: gather, exchange candidates, then step down the ladder direct UDP → TURN over
/// UDP → TURN over TCP/TLS → the server's WebSocket relay. After each step both sides tell each
/// other whether they got through, and a step is taken only when both did. A tick then judges
/// the active path (TransportHealthEvaluator), moves off a failed one (TransportPathPlanner,
/// PathFailureDecision) and, on a relay, tries better layers again on the recovery planner's
/// schedule (TransportRecoveryPlanner, PathSwitchPlanner).
/// </summary>
public sealed partial class StreamTransport
{
    private const string StepDirect = "direct";
    private const string StepTurn = "turn";
    private const string StepTurnStream = "turn-stream";

    private readonly ConcurrentDictionary<long, TaskCompletionSource<SignalingMessage.TransportCandidates>> _peerCandidates = new();
    private readonly ConcurrentDictionary<(long, string), TaskCompletionSource<bool>> _peerResults = new();
    private readonly PathSwitchPlanner _switchPlanner = new();
    private readonly PathSwitchSequence _switchSequence = new();
    private readonly TcpPunchCoordinator _tcpPunchCoordinator;
    private readonly List<TransportLayer> _attemptedInWindow = new();

    private UdpTransportBackend? _udp;
    private TurnStreamClient? _turnStream;
    private TurnStreamRelayBackend? _turnStreamBackend;
    private TcpPunchBackend? _tcpPunch;
    private Timer? _healthTimer;
    private long _generation;
    private int _negotiating;
    private bool _started;
    private long _switchGeneration;
    private TransportLayer _switchFrom;
    private long _layerSinceTick;
    private bool _peerHasDirect, _peerHasRelay;
    private int _failedTicks, _unstableTicks, _ticking, _tcpPunching;
    private bool _demoted;
    private long _recoveryDueTick, _recoveryWindowStartTick;
    private int _recoveryAttempts, _recoveryAttemptsInWindow;
    private long _peerMediaReceived, _sentAtPreviousReport, _lastReportTick;
    private bool _peerReportsDead;
    private double? _peerDelivery;
    private long _lastCompleted, _lastExpired;
    private string _interfaceSignature = "";
    private long _networkChangeTick, _networkChanges, _natMappingChanges;
    private IPEndPoint? _lastReflexive;
    private TurnConfig? _offeredTurn;

    public IReadOnlyList<NetworkInterfaceCatalog.LocalInterfaceInfo> LocalInterfaces { get; private set; } =
        Array.Empty<NetworkInterfaceCatalog.LocalInterfaceInfo>();
    public string InterfaceSelectionTrace => NetworkInterfaceCatalog.Describe(NetworkInterfaceCatalog.Plan(LocalInterfaces));
    public long NatMappingChangeCount => Interlocked.Read(ref _natMappingChanges);
    public long NetworkChangeCount => Interlocked.Read(ref _networkChanges);
    public double? MillisecondsSinceNetworkChange =>
        _networkChangeTick == 0 ? null : Environment.TickCount64 - _networkChangeTick;

    /// <summary>
    /// Finds the session's first path and starts the health tick. Both sides call it; the host
    /// and the viewer run generation 1 together. False when not even the server relay is live.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        Interlocked.Exchange(ref _generation, 1);
        _started = true;
        _media.TryTransition(MediaSessionState.SignalingConnected, "SIGNALING_CONNECTED");
        _control.Start();
        var tickMs = Math.Max(100, _config.KeepAlive.IntervalMs);
        _healthTimer = new Timer(_ => _ = TickAsync(), null, tickMs, tickMs);
        await NegotiateAsync(1, TransportLayer.DirectUdp, "session-start", ct).ConfigureAwait(false);
        return IsConnected;
    }

    /// <summary>
    /// The viewer's "retry direct path": runs a new negotiation from the direct step when the
    /// retry policy says one is worth asking for. True when the session ends up on direct UDP.
    /// </summary>
    public async Task<bool> RetryDirectAsync(bool automatic = false)
    {
        var resolution = P2PRetryPolicy.Resolve(IsConnected, _signaling.IsConnected, MediaState, _layer);
        if (resolution != P2PRetryResolution.NegotiateDirect) return resolution == P2PRetryResolution.AlreadyDirect;
        P2PRetryChain.RequestSent(_logger, _peerId, _layer);
        await NegotiateAsync(Interlocked.Read(ref _generation) + 1, TransportLayer.DirectUdp, "retry", _life.Token).ConfigureAwait(false);
        P2PRetryChain.Probe(_logger, Side, automatic, IsDirectUdp, _layer);
        return IsDirectUdp;
    }

    /// <summary>The peer's signalling messages that belong to the transport (candidates, step results, TCP punch).</summary>
    private void OnSignaling(SignalingMessage message)
    {
        if (message.FromId != _peerId || _disposed) return;
        switch (message)
        {
            case SignalingMessage.TransportCandidates candidates:
                Slot(_peerCandidates, candidates.Generation).TrySetResult(candidates);
                // A peer that starts a newer negotiation is followed; the first one is started by ConnectAsync.
                if (_started && candidates.Generation > Interlocked.Read(ref _generation))
                {
                    P2PRetryChain.RequestReceived(_logger, _peerId, _layer);
                    _ = NegotiateAsync(candidates.Generation, ParseLayer(candidates.StartLayer), "peer-request", _life.Token);
                }
                break;
            case SignalingMessage.TransportPathResult result:
                Slot(_peerResults, (result.Generation, result.Step)).TrySetResult(result.Ok);
                break;
            case TcpPunchRequest request:
                _ = RunTcpPunchAsync(request.Generation, request);
                break;
            case TcpPunchResponse response:
                _tcpPunchCoordinator.OnResponse(response);
                break;
            case TcpPunchReady ready:
                _tcpPunchCoordinator.OnReady(ready);
                break;
        }
    }

    private Task SendSignalingAsync(SignalingMessage message) => _signaling.SendAsync(message, _life.Token);

    private static TaskCompletionSource<T> Slot<TKey, T>(ConcurrentDictionary<TKey, TaskCompletionSource<T>> slots, TKey key)
        where TKey : notnull =>
        slots.GetOrAdd(key, _ => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously));

    private static TransportLayer ParseLayer(string text) => Enum.TryParse<TransportLayer>(text, out var layer) ? layer : TransportLayer.DirectUdp;

    private async Task NegotiateAsync(long generation, TransportLayer startAt, string cause, CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _negotiating, 1, 0) != 0) return;
        try
        {
            Interlocked.Exchange(ref _generation, Math.Max(generation, Interlocked.Read(ref _generation)));
            var negotiation = _config.Negotiation;
            var local = await GatherAsync(ct).ConfigureAwait(false);
            await SendSignalingAsync(new SignalingMessage.TransportCandidates(_peerId, generation, local, startAt.ToString())).ConfigureAwait(false);
            var peer = await WaitAsync(Slot(_peerCandidates, generation).Task, negotiation.ClampRemoteWait(), ct).ConfigureAwait(false);
            var remote = UdpCandidatePolicy.SelectRemote(peer?.Candidates ?? []);
            P2PRetryChain.Candidates(_logger, Side, remote);
            _peerHasDirect = remote.Any(UdpCandidatePolicy.IsDirect);
            var peerRelay = remote.Where(c => c.Type == "relay").Select(ToEndPoint).FirstOrDefault();
            _peerHasRelay = peerRelay is not null;

            if (startAt <= TransportLayer.DirectUdp && await TryDirectAsync(generation, remote, ct).ConfigureAwait(false)) return;
            if (startAt <= TransportLayer.TurnRelay && await TryTurnAsync(generation, peerRelay, ct).ConfigureAwait(false)) return;
            if (_layer is TransportLayer.WebSocketRelay or TransportLayer.TurnRelay || !_relay.IsActive)
            {
                // Already on a relay, or no floor: an upgrade that failed leaves the session where it was.
                if (_active is null) _state = TransportState.Disconnected;
                return;
            }
            _media.TryTransition(MediaSessionState.WebSocketRelayPendingAck, "WEBSOCKET_RELAY_ACTIVATED");
            Switch(TransportLayer.WebSocketRelay, _relay, cause == "session-start" ? TransportState.RelayActive : TransportState.RelayActiveAfterFallback,
                "no direct or TURN path got through", NetworkEventCodes.RelayFallback);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TRANSPORT] Negotiation {Generation} failed", generation);
        }
        finally
        {
            Volatile.Write(ref _negotiating, 0);
        }
    }

    private static async Task<T?> WaitAsync<T>(Task<T> task, int timeoutMs, CancellationToken ct) where T : class
    {
        var done = await Task.WhenAny(task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
        return done == task ? await task.ConfigureAwait(false) : null;
    }

    private static IPEndPoint? ToEndPoint(TransportCandidate c) =>
        IPAddress.TryParse(c.IP, out var ip) ? new IPEndPoint(ip, c.Port) : null;

    /// <summary>
    /// Binds (or keeps) the punch socket, learns the reflexive address and takes TURN relays,
    /// then lists this side's candidates under the candidate policy's bounds.
    /// </summary>
    private async Task<TransportCandidate[]> GatherAsync(CancellationToken ct)
    {
        var list = new List<TransportCandidate>();
        LocalInterfaces = NetworkInterfaceCatalog.Snapshot();
        _interfaceSignature = NetworkInterfaceCatalog.Signature(LocalInterfaces);
        var udpTurn = await TurnServerAsync(stream: false, ct).ConfigureAwait(false);
        if (_config.HolePunch.Enabled || udpTurn is not null)
        {
            // A backend whose socket died (or was disposed) is replaced; a live one keeps its pinhole.
            if (_udp is { IsAlive: false })
            {
                await _udp.DisposeAsync().ConfigureAwait(false);
                _udp = null;
            }
            var fresh = _udp is null;
            if (fresh)
            {
                _udp = new UdpTransportBackend(_logger);
                _udp.ApplyNetworkConfig(_config);
                var udp = _udp;
                udp.OnDataReceived += (data, length, evidence) => OnFrame(udp, data, length, evidence);
                udp.OnDisconnected += () => OnBackendLost(udp);
                udp.TurnLeaseLost += OnTurnLeaseLost;
            }
            if (!IsUdpLayer(_layer))
            {
                await _udp!.InitializeAsync(udpTurn?.Uri, udpTurn?.Username, udpTurn?.Password, null, ct, rebindSocket: fresh)
                    .ConfigureAwait(false);
            }
            var port = _udp!.LocalEndPoint?.Port ?? 0;
            foreach (var address in NetworkInterfaceCatalog.CandidateAddresses(LocalInterfaces))
                list.Add(new TransportCandidate(address, port, "host"));
            if (_udp.ReflexiveEndPoint is { } srflx) list.Add(new TransportCandidate(srflx.Address.ToString(), srflx.Port, "srflx"));
            else if (_udp.UnverifiedReflexiveEndPoint is { } srflxP) list.Add(new TransportCandidate(srflxP.Address.ToString(), srflxP.Port, "srflx-p"));
            if (_udp.ReflexiveEndPoint is { } seen && _lastReflexive is not null && !seen.Equals(_lastReflexive))
                Interlocked.Increment(ref _natMappingChanges);
            _lastReflexive = _udp.ReflexiveEndPoint ?? _lastReflexive;
            if (_udp.TurnIsAllocated && _udp.TurnRelayEndPoint is { } relay)
                list.Add(new TransportCandidate(relay.Address.ToString(), relay.Port, "relay"));
        }
        if (_turnStream is not { IsAllocated: true } && await TurnServerAsync(stream: true, ct).ConfigureAwait(false) is { } streamTurn
            && TurnEndpoint.TryParse(streamTurn.Uri, out var endpoint))
        {
            if (_turnStream is not null) await _turnStream.DisposeAsync().ConfigureAwait(false);
            _turnStream = new TurnStreamClient(_logger, endpoint, streamTurn.Username, streamTurn.Password,
                TimeSpan.FromMilliseconds(_config.Negotiation.ClampTurnBudget()));
            try
            {
                await _turnStream.ConnectAsync(ct).ConfigureAwait(false);
                await _turnStream.AllocateAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "[TRANSPORT] TURN over {Transport} to {Server} gave no relay (reason={Code})",
                    TurnEndpoint.TransportName(endpoint.Transport), endpoint.Authority, NetworkEventCodes.TurnAllocationFailed);
            }
        }
        if (_udp is not { TurnIsAllocated: true } && _turnStream is { IsAllocated: true, RelayEndPoint: { } streamRelay })
            list.Add(new TransportCandidate(streamRelay.Address.ToString(), streamRelay.Port, "relay"));
        return UdpCandidatePolicy.Select(list);
    }

    /// <summary>
    /// The TURN relay of the wanted kind (UDP, or TCP/TLS): in Manual mode the first enabled
    /// configured server with its stored password, in Automatic mode the one the signalling server
    /// offers with its credentials.
    /// </summary>
    private async Task<(string Uri, string Username, string Password)?> TurnServerAsync(bool stream, CancellationToken ct)
    {
        bool OfKind(string uri) => TurnEndpoint.TryParse(uri, out var endpoint) && (endpoint.Transport != TurnTransportKind.Udp) == stream;
        if (_config.Turn.Mode == TurnMode.Manual)
            foreach (var server in _config.Turn.Candidates().Where(s => OfKind(s.Uri)))
            {
                TurnCredentialStore.TryGetPassword(server.Id, out var password);
                return (server.Uri, server.Username, password);
            }
        if (_config.Turn.Mode == TurnMode.Automatic && await OfferedTurnAsync(ct).ConfigureAwait(false) is { Enabled: true } offered)
            foreach (var uri in offered.Urls.Where(OfKind))
                return (uri, offered.Username ?? "", offered.Credential ?? "");
        return null;
    }

    /// <summary>What the signalling server offers at /api/turn-config, asked once per transport.</summary>
    private async Task<TurnConfig> OfferedTurnAsync(CancellationToken ct)
    {
        if (_offeredTurn is not null) return _offeredTurn;
        var url = SignalingHttpOrigin.FromWebSocketUrl(_signaling.ServerUrl) + "/api/turn-config";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            _offeredTurn = await http.GetFromJsonAsync<TurnConfig>(url, ct).ConfigureAwait(false) ?? TurnConfig.Disabled;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            _logger.LogInformation("[TRANSPORT] No TURN offer from {Url}: {Error}", url, ex.Message);
            _offeredTurn = TurnConfig.Disabled;
        }
        return _offeredTurn;
    }

    private static bool IsUdpLayer(TransportLayer layer) => layer is TransportLayer.DirectUdp or TransportLayer.TurnRelay;

    /// <summary>Punch and race the peer's direct candidates; the path is taken only when both sides validated one.</summary>
    private async Task<bool> TryDirectAsync(long generation, TransportCandidate[] remote, CancellationToken ct)
    {
        var targets = remote.Where(UdpCandidatePolicy.IsDirect).Select(ToEndPoint).OfType<IPEndPoint>().ToList();
        // The endpoint that carried an earlier session with this peer is tried too: its mapping may still be open.
        if (P2PRouteMemory.TryGet(_peerId, out var remembered) && ToEndPoint(remembered!) is { } known)
        {
            _logger.LogInformation("[TRANSPORT] Remembered direct route {Endpoint} to {Peer} joins the targets", known, _peerId);
            if (!targets.Contains(known)) targets.Add(known);
        }
        IPEndPoint? winner = null;
        var udp = _udp;
        if (_config.HolePunch.Enabled && udp is not null && targets.Count > 0 && !IsUdpLayer(_layer))
        {
            Interlocked.Increment(ref _directAttempts);
            _media.TryTransition(MediaSessionState.DirectNegotiating, "DIRECT_NEGOTIATION_STARTED");
            _state = TransportState.UdpProbing;
            var budgetMs = _config.Negotiation.DirectBudgetFor(udp.Nat);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(budgetMs);
            try
            {
                await udp.PunchAsync(targets, budget.Token, HolePunchPlan.For(udp.Nat, _config.HolePunch)).ConfigureAwait(false);
                var deadline = Environment.TickCount64 + budgetMs;
                winner = await UdpCandidateRace.RaceAsync(targets, 1,
                    TimeSpan.FromMilliseconds(Math.Max(500, budgetMs / targets.Count)),
                    (ep, timeout, token) => udp.ProbeAsync(ep, timeout, token, deadline), budget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            _state = TransportState.UdpValidating;
        }
        if (!await AgreeAsync(generation, StepDirect, winner is not null, _config.Negotiation.DirectBudgetFor(NatClassification), ct).ConfigureAwait(false))
            return false;
        Interlocked.Increment(ref _directSuccesses);
        udp!.ConnectToPeer(winner!);
        _media.TryTransition(MediaSessionState.DirectPendingFrameAck, "DIRECT_PROBE_CONFIRMED");
        Switch(TransportLayer.DirectUdp, udp, _layer == TransportLayer.None ? TransportState.UdpActive : TransportState.UdpActiveAfterRecovery,
            $"direct path to {winner} validated", NetworkEventCodes.P2pRecoverySuccess);
        P2PRouteMemory.Remember(_peerId, winner, udp.Nat.Type);
        return true;
    }

    /// <summary>TURN over UDP first, then over TCP/TLS; each is taken only when both sides got through the relay.</summary>
    private async Task<bool> TryTurnAsync(long generation, IPEndPoint? peerRelay, CancellationToken ct)
    {
        var turnMs = _config.Negotiation.ClampTurnBudget();
        var udp = _udp;
        var viaUdp = false;
        if (peerRelay is not null && udp is { TurnIsAllocated: true } && _layer != TransportLayer.TurnRelay)
        {
            _media.TryTransition(MediaSessionState.TurnNegotiating, "TURN_NEGOTIATION_STARTED");
            viaUdp = await udp.PrepareTurnPeerAsync(peerRelay, TimeSpan.FromMilliseconds(turnMs)).ConfigureAwait(false)
                && await udp.ProbeViaTurnRelayAsync(peerRelay, TimeSpan.FromMilliseconds(turnMs), ct).ConfigureAwait(false);
        }
        if (await AgreeAsync(generation, StepTurn, viaUdp, turnMs * 2, ct).ConfigureAwait(false))
        {
            udp!.ConnectToPeer(peerRelay!, useTurnRelay: true);
            _media.TryTransition(MediaSessionState.TurnPendingFrameAck, "TURN_PROBE_CONFIRMED");
            Switch(TransportLayer.TurnRelay, udp, TransportState.TurnRelayActive, "TURN relay over UDP carries the session",
                NetworkEventCodes.TurnRelayFallback);
            return true;
        }

        var stream = _turnStream;
        var viaStream = peerRelay is not null && stream is { IsAllocated: true } && _layer != TransportLayer.TurnRelay
            && await stream.CreatePermissionAsync(peerRelay, ct).ConfigureAwait(false);
        if (!await AgreeAsync(generation, StepTurnStream, viaStream, turnMs, ct).ConfigureAwait(false)) return false;
        if (_turnStreamBackend is not null) await _turnStreamBackend.DisposeAsync().ConfigureAwait(false);
        var backend = new TurnStreamRelayBackend(_logger, stream!, peerRelay!);
        backend.OnDataReceived += (data, length, evidence) => OnFrame(backend, data, length, evidence);
        backend.OnDisconnected += () => OnBackendLost(backend);
        backend.Start();
        _turnStreamBackend = backend;
        _media.TryTransition(MediaSessionState.TurnNegotiating, "TURN_NEGOTIATION_STARTED");
        _media.TryTransition(MediaSessionState.TurnPendingFrameAck, "TURN_PROBE_CONFIRMED");
        Switch(TransportLayer.TurnRelay, backend, TransportState.TurnRelayActive,
            $"TURN relay over {backend.TransportName} carries the session", NetworkEventCodes.TurnRelayFallback);
        return true;
    }

    /// <summary>Tells the peer how this side fared on a step and waits for its word; both must have got through.</summary>
    private async Task<bool> AgreeAsync(long generation, string step, bool ok, int waitMs, CancellationToken ct)
    {
        await SendSignalingAsync(new SignalingMessage.TransportPathResult(_peerId, generation, step, ok)).ConfigureAwait(false);
        if (!ok) return false;
        var peer = Slot(_peerResults, (generation, step)).Task;
        var done = await Task.WhenAny(peer, Task.Delay(waitMs + _config.Negotiation.ClampRemoteWait(), ct)).ConfigureAwait(false);
        return done == peer && await peer.ConfigureAwait(false);
    }

    /// <summary>Makes a backend the active one; move first, keyframe once the new path carries frames.</summary>
    private void Switch(TransportLayer layer, ITransportBackend backend, TransportState state, string reason, string code)
    {
        var from = _layer;
        var now = Environment.TickCount64;
        // A UDP path left behind stops its keepalives but keeps its socket (and pinhole) for the next attempt.
        if (IsUdpLayer(from) && !IsUdpLayer(layer)) _udp?.DeactivateForStandby();
        _active = backend;
        _layer = layer;
        _state = state;
        Interlocked.Increment(ref _pathEpoch);
        Interlocked.Exchange(ref _lastInboundTick, now);
        _layerSinceTick = now;
        _failedTicks = _unstableTicks = 0;
        _demoted = false;
        _switchFrom = from;
        _switchGeneration = _switchSequence.Begin(now);
        _switchPlanner.NoteSwitched(now);
        _logger.LogInformation("[TRANSPORT] {From} → {To}: {Reason} (reason={Code})", from, layer, reason, code);
        P2PRetryChain.Switch(_logger, Side, from, layer, ActiveBackendName);
        if (layer is TransportLayer.WebSocketRelay or TransportLayer.TurnRelay) ScheduleRecovery(now);
        if (TransportDiversityOptions.TcpPunchEligible(layer) && _isHost)
            _ = RunTcpPunchAsync(Interlocked.Read(ref _generation), null);
        OnPathChanged?.Invoke(from, layer);
    }

    private void OnBackendLost(ITransportBackend backend)
    {
        if (!ReferenceEquals(backend, _active) || _disposed) return;
        _ = ActOnPathAsync(new PathDecision(PathVerdict.LocalSendFailure, "backend-disconnected", 0, true));
    }

    /// <summary>A TURN lease is gone: the planner says where the session goes.</summary>
    private void OnTurnLeaseLost()
    {
        var move = TransportPathPlanner.AfterTurnLeaseLost(_layer, Availability());
        _logger.LogInformation("[TRANSPORT] TURN lease lost: {Move}", move);
        if (move.IsMove) _ = MoveAsync(move);
    }

    private PathAvailability Availability() => new(
        _config.HolePunch.Enabled && _peerHasDirect,
        _peerHasRelay && (_udp is { TurnIsAllocated: true } || _turnStream is { IsAllocated: true }),
        _relay.IsActive);

    /// <summary>Carries out a planned move; false when the session did not get onto the new layer.</summary>
    private async Task<bool> MoveAsync(PathMove move)
    {
        if (move.To == TransportLayer.WebSocketRelay)
        {
            if (!_relay.IsActive) return false;
            _media.TryTransition(MediaSessionState.WebSocketRelayPendingAck, move.MoveCode ?? "RELAY_FALLBACK");
            Switch(TransportLayer.WebSocketRelay, _relay, TransportState.RelayActiveAfterFallback, move.Reason, move.MoveCode ?? NetworkEventCodes.RelayFallback);
            // The peer may still be sending on the failed path: tell it where the session went.
            _control.Submit(JsonSerializer.Serialize(new { type = PathMoveType, layer = move.To.ToString(), reason = move.Reason }), ControlTier.Confirmed);
            return true;
        }
        if (move.To is TransportLayer.DirectUdp or TransportLayer.TurnRelay)
        {
            _attemptedInWindow.Add(move.To);
            await NegotiateAsync(Interlocked.Read(ref _generation) + 1, move.To, move.MoveCode ?? "move", _life.Token).ConfigureAwait(false);
            return _layer == move.To;
        }
        return false;
    }

    private void OnPeerPathMove(JsonElement root)
    {
        if (!Enum.TryParse<TransportLayer>(root.GetProperty("layer").GetString(), out var layer) || layer != TransportLayer.WebSocketRelay
            || _layer == layer || !_relay.IsActive) return;
        _media.TryTransition(MediaSessionState.WebSocketRelayPendingAck, NetworkEventCodes.PeerRequested);
        Switch(layer, _relay, TransportState.RelayActiveAfterFallback, "the peer moved the session", NetworkEventCodes.PeerRequested);
    }

    /// <summary>
    /// The peer's delivery report: the share it received of what we had sent by its previous
    /// report, a full cadence ago, so frames still in flight do not count as lost.
    /// </summary>
    private void OnPathReport(JsonElement root)
    {
        var received = root.GetProperty("media").GetInt64();
        Interlocked.Exchange(ref _peerMediaReceived, received);
        _peerReportsDead = root.GetProperty("dead").GetBoolean();
        if (_sentAtPreviousReport > 0) _peerDelivery = Math.Min(1, (double)received / _sentAtPreviousReport);
        _sentAtPreviousReport = Interlocked.Read(ref _mediaFramesSent);
    }

    /// <summary>
    /// One health tick: build the snapshot, let the evaluator judge it, act on its verdict, tell
    /// the peer what arrives here, and on a relay try better layers when the schedule allows.
    /// </summary>
    private async Task TickAsync()
    {
        if (_disposed || _active is null || Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var health = BuildHealth();
            var decision = _active.IsActive
                ? TransportHealthEvaluator.Decide(health, _config, _failedTicks, _demoted, _unstableTicks)
                : new PathDecision(PathVerdict.LocalSendFailure, "backend-inactive", 0, true);
            _failedTicks = decision.FailedTicks;
            _unstableTicks = decision.UnstableTicks;
            if (decision.Verdict is PathVerdict.Degraded or PathVerdict.Suspicious) _demoted = true;
            else if (decision.Verdict is PathVerdict.Recovered or PathVerdict.Healthy) _demoted = false;
            if (_layer == TransportLayer.DirectUdp)
                _state = decision.Verdict is PathVerdict.Degraded or PathVerdict.Suspicious ? TransportState.UdpDegraded : TransportState.UdpActive;
            LastHealth = health with { Verdict = decision.Verdict.ToString(), VerdictReason = decision.Reason };
            Observe(health);
            // The delivery report rides the acknowledgement cadence.
            var now = Environment.TickCount64;
            if (now - _lastReportTick >= AckCadence.IntervalMs(_config.Fallback.AckIntervalMs, health.RttMs ?? 0, _config.Fallback.AckRttFactor))
            {
                _lastReportTick = now;
                _control.Submit(JsonSerializer.Serialize(new
                {
                    type = PathReportType,
                    media = MediaFramesReceived,
                    // Nothing at all arrives here: whatever we still receive, our way out is dead for the peer.
                    dead = health.InboundSilenceMs >= _config.Fallback.InboundSilenceGraceMs,
                }), ControlTier.Volatile);
            }
            if (NetworkInterfaceCatalog.Signature(NetworkInterfaceCatalog.Snapshot()) is var signature && signature != _interfaceSignature)
            {
                _interfaceSignature = signature;
                Interlocked.Increment(ref _networkChanges);
                _networkChangeTick = Environment.TickCount64;
            }
            if (decision.ActOnPath) await ActOnPathAsync(decision).ConfigureAwait(false);
            else await RecoverIfDueAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TRANSPORT] Health tick failed");
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    private TransportHealth BuildHealth()
    {
        var now = Environment.TickCount64;
        var sent = Interlocked.Read(ref _mediaFramesSent);
        var peerReceived = Interlocked.Read(ref _peerMediaReceived);
        var inboundSilence = SinceTick(Interlocked.Read(ref _lastInboundTick));
        var received = MediaFramesReceived;
        var udp = IsUdpLayer(_layer) ? _udp : null;
        double? loss = null;
        if (udp is not null)
        {
            var r = udp.SnapshotReassembly();
            var completed = r.MessagesCompleted - _lastCompleted;
            var expired = r.MessagesExpired - _lastExpired;
            (_lastCompleted, _lastExpired) = (r.MessagesCompleted, r.MessagesExpired);
            if (completed + expired > 0) loss = (double)expired / (completed + expired);
        }
        // A probe's round trip owns the estimate, the keepalive's stands in without one.
        var latency = udp is null ? PathLatencyEvidence.None : PathLatencyPolicy.Resolve(udp.ProbeRttMs, udp.ProbeJitterMs,
            udp.ProbeJitterSampleMs, udp.KeepaliveRttMs, udp.KeepaliveJitterMs, udp.KeepaliveJitterSampleMs);
        return new TransportHealth(
            _state, ActiveBackendName,
            udp?.MillisecondsSinceLastPacket ?? inboundSilence,
            udp?.MillisecondsSinceLastResponse ?? inboundSilence,
            udp?.ConsecutiveMissedKeepaliveResponses ?? 0,
            udp?.ConsecutiveKeepaliveSendFailures ?? 0,
            udp?.KeepaliveDeadlineExceeded ?? false,
            udp?.PeerUsesLegacyKeepaliveResponses ?? false,
            received, MediaSilenceMs, sent, Interlocked.Read(ref _mediaSendDropped),
            _relay.IsActive, "", "",
            PeerDeliveryRatio: _peerDelivery,
            PeerReportsDeadPath: _peerReportsDead,
            PeerReconstructedFrames: peerReceived,
            PeerRenderedFrames: peerReceived,
            MediaDatagramSilenceMs: udp?.MillisecondsSinceLastMediaDatagram ?? MediaSilenceMs,
            MediaDatagramsReceived: udp?.MediaDatagramsReceived ?? received,
            ControlSilenceMs: udp?.MillisecondsSinceLastControlDatagram ?? inboundSilence,
            ControlDatagramsReceived: udp?.ControlDatagramsReceived ?? 1,
            RttMs: latency.RttMs ?? _control.ControlRttMs,
            JitterMs: latency.JitterMs,
            LossRate: loss,
            SendsMedia: sent > 0,
            ReceivesMedia: received > 0,
            JitterSampleMs: latency.JitterSampleMs);
    }

    /// <summary>
    /// What the network optimizer measures on this path: the smoothed quality, the UDP backend's
    /// own figures when the path is UDP, and the caller's video readings.
    /// </summary>
    public NetworkMeasurements CaptureMeasurements(double videoFps, double? frameDeliveryRate, long relayThroughputBps, bool manualQualityChosen)
    {
        var health = LastHealth;
        var snapshot = QualityMonitor?.Snapshot;
        var udp = IsUdpLayer(_layer) ? _udp : null;
        // Stable since the later of the last move and the last endpoint change.
        var sinceChangeMs = Math.Min(Environment.TickCount64 - _layerSinceTick, udp?.MillisecondsSinceEndpointChange ?? int.MaxValue);
        return new NetworkMeasurements
        {
            RttMs = snapshot?.SmoothedRttMs ?? health?.RttMs ?? 0,
            JitterMs = snapshot?.SmoothedJitterMs ?? 0,
            LossRate = snapshot?.SmoothedLossRate ?? 0,
            UdpDeliveryRate = udp is { MediaDatagramsReceived: > 0 } ? 1 - (snapshot?.SmoothedLossRate ?? 0) : null,
            BidirectionalUdp = udp is { PacketsReceived: > 0, BytesSent: > 0 },
            MediaFlowing = MediaSilenceMs < _config.Fallback.MediaStallMs || health?.SendsMedia == true,
            NatMappingStable = udp is null || udp.EndpointChanges == 0,
            EndpointChanges = (int)Math.Min(int.MaxValue, udp?.EndpointChanges ?? 0),
            MtuEstimate = udp?.ObservedPathMtuBytes ?? 0,
            MtuSendFailures = udp?.MtuSendFailures ?? 0,
            VideoFps = videoFps,
            FrameDeliveryRate = frameDeliveryRate ?? PeerDeliveryRatio,
            RelayThroughputBps = relayThroughputBps,
            SendsMedia = Interlocked.Read(ref _mediaFramesSent) > 0,
            ManualQualityChosen = manualQualityChosen,
            StableSeconds = Math.Max(0, sinceChangeMs) / 1000.0,
            IsDirectUdp = IsDirectUdp,
            IsWebSocketRelay = _layer == TransportLayer.WebSocketRelay,
            TransportHealthy = QualityMonitor?.Health != PathHealth.Failed,
            QualityStableForUpgrade = snapshot is null || snapshot.Health is PathHealth.Healthy or PathHealth.Unknown,
            ConsecutiveKeepaliveMisses = health?.ConsecutiveMissedKeepalives ?? 0,
        };
    }

    /// <summary>Feeds the quality monitor, the control channel's RTO, FEC and the congestion signal.</summary>
    private void Observe(TransportHealth health)
    {
        QualityMonitor!.Observe(new QualityInput
        {
            LossRate = health.LossRate,
            MessageCount = health.LossRate is null ? 0 : 1,
            RttMs = health.RttMs,
            JitterMs = health.JitterMs,
            FrameDeliveryRatio = health.PeerDeliveryRatio,
            TransportHealthy = health.InboundSilenceMs < _config.Fallback.InboundSilenceGraceMs,
            BytesReceivedTotal = _active?.BytesReceived,
            InboundSilenceMs = health.InboundSilenceMs,
            Source = health.Path,
        });
        if (health.RttMs is { } rtt) _control.ObservePathRtt(rtt);
        if (_layer == TransportLayer.DirectUdp && _udp is { } udp)
            udp.ObserveFec(new FecEvidence(health.LossRate, health.PeerDeliveryRatio, false));
        if (health.LossRate is { } loss && CongestionResponsePolicy.IsEmergencyLossSample(loss,
                _config.Optimizer.CongestionSevereLossRate, health.PeerDeliveryRatio, _config.Optimizer.ResolutionCutDeliveryRatio))
            OnSevereCongestion?.Invoke($"loss={loss:P0}");
    }

    /// <summary>
    /// The evaluator condemned the path. A dead path (or one that cannot send) carries no media,
    /// so the planner is asked as for NoMedia; what the failure then costs is PathFailureDecision's.
    /// </summary>
    private async Task ActOnPathAsync(PathDecision decision)
    {
        var from = _layer;
        Interlocked.Increment(ref _transportFailures);
        LastFailureReason = decision.Reason;
        // The punched TCP path is an upgrade sitting on the server relay: losing it returns there.
        if (from == TransportLayer.TcpPunch && _relay.IsActive)
        {
            Switch(TransportLayer.WebSocketRelay, _relay, TransportState.RelayActiveAfterFallback, decision.Reason, NetworkEventCodes.TcpPunchFailed);
            return;
        }
        var verdict = decision.Verdict is PathVerdict.Dead or PathVerdict.LocalSendFailure ? PathVerdict.NoMedia : decision.Verdict;
        var code = NetworkEventCodes.ForReason(decision.Reason);
        var timing = new PathTiming(Environment.TickCount64 - _layerSinceTick, _config.Fallback.MinimumActiveDurationMs);
        var move = TransportPathPlanner.AfterFailure(from, Availability(), verdict, code, timing);
        _logger.LogWarning("[TRANSPORT] Path {Layer} judged {Verdict} ({Reason}): {Move}", from, decision.Verdict, decision.Reason, move);
        var switched = move.IsMove && await MoveAsync(move).ConfigureAwait(false);
        // A failed TURN attempt still leaves the server relay as the floor.
        if (move.IsMove && !switched && move.To != TransportLayer.WebSocketRelay && _layer == from && verdict == PathVerdict.NoMedia)
            switched = await MoveAsync(new PathMove(from, TransportLayer.WebSocketRelay, "the planned layer did not get through",
                NetworkEventCodes.RelayFallback)).ConfigureAwait(false);
        if (verdict != PathVerdict.NoMedia) return;
        var outcome = PathFailureDecision.Decide(from, switched, relayCarriesThePicture: _layer == TransportLayer.WebSocketRelay && _relay.IsActive);
        if (outcome == PathFailureOutcome.EndSession)
        {
            _state = TransportState.Disconnected;
            _media.Fail(decision.Reason);
            OnDisconnected?.Invoke(decision.Reason);
        }
        else if (outcome == PathFailureOutcome.StayOnPath && from == TransportLayer.WebSocketRelay)
            OnLastPathLost?.Invoke(decision.Reason);
    }

    private void ScheduleRecovery(long now)
    {
        if (!_config.Recovery.AutomaticP2PRecovery) return;
        var nat = NatClassification;
        var delay = TransportRecoveryPlanner.NextDelayMs(_config.Recovery, _recoveryAttempts, 1,
            TransportRecoveryPlanner.CauseFactor(nat.Type, nat.EndpointIndependentMapping));
        _recoveryDueTick = now + delay;
    }

    /// <summary>
    /// On a relay, the host asks for a better layer when the recovery schedule is due, the window
    /// still has attempts, and the switch planner's dwell is over.
    /// </summary>
    private async Task RecoverIfDueAsync()
    {
        var now = Environment.TickCount64;
        if (!_isHost || _recoveryDueTick == 0 || now < _recoveryDueTick || Volatile.Read(ref _negotiating) != 0) return;
        if (now - _recoveryWindowStartTick > TransportRecoveryPlanner.WindowMs(_config.Recovery))
        {
            _recoveryWindowStartTick = now;
            _recoveryAttemptsInWindow = 0;
            _attemptedInWindow.Clear();
        }
        var (allowed, _) = TransportRecoveryPlanner.EvaluateWindow(_config.Recovery, now - _recoveryWindowStartTick, _recoveryAttemptsInWindow);
        var move = TransportPathPlanner.AfterRecovery(_layer, Availability() with { DirectUdpUsable = _config.HolePunch.Enabled }, _attemptedInWindow);
        if (!allowed || !move.IsMove)
        {
            _recoveryDueTick = 0;
            return;
        }
        var fallback = _config.Fallback;
        var wait = _switchPlanner.Evaluate(now, fallback.PathSwitchConfirmSettleMs, fallback.PathSwitchDwellMs);
        if (wait.Verdict == PathSwitchVerdict.Defer)
        {
            _recoveryDueTick = now + wait.WaitMs;
            return;
        }
        _recoveryAttempts++;
        _recoveryAttemptsInWindow++;
        var before = _layer;
        await MoveAsync(move).ConfigureAwait(false);
        if (_layer == before) ScheduleRecovery(Environment.TickCount64);
        else if (!IsUdpLayer(before)) _recoveryAttempts = 0;
    }

    /// <summary>
    /// The punched TCP upgrade from the server relay (only when its switch is on). Both sides run
    /// the same generation; the side that hears the peer's request first starts its own attempt
    /// before handing the request over, so the generation check does not drop it.
    /// </summary>
    private async Task RunTcpPunchAsync(long generation, TcpPunchRequest? request)
    {
        // The peer's request during our own attempt only hands over its candidates.
        if (Volatile.Read(ref _tcpPunching) == 1)
        {
            if (request is not null) _tcpPunchCoordinator.OnRequest(request);
            return;
        }
        if (!TransportDiversityOptions.TcpPunchEligible(_layer) || Interlocked.Exchange(ref _tcpPunching, 1) == 1) return;
        try
        {
            var run = _tcpPunchCoordinator.RunAsync(generation, _peerId, SendSignalingAsync, _life.Token);
            if (request is not null) _tcpPunchCoordinator.OnRequest(request);
            if (await run.ConfigureAwait(false) is not { Connected: true, Connection: { } connection }) return;
            var backend = new TcpPunchBackend(connection, _logger);
            backend.OnDataReceived += (data, length, evidence) => OnFrame(backend, data, length, evidence);
            backend.OnDisconnected += () => OnBackendLost(backend);
            backend.Start();
            _tcpPunch = backend;
            if (_layer == TransportLayer.WebSocketRelay)
                Switch(TransportLayer.TcpPunch, backend, TransportState.RelayActive, "punched TCP path", NetworkEventCodes.TcpPunchSelected);
        }
        catch (OperationCanceledException) { }
        finally
        {
            Volatile.Write(ref _tcpPunching, 0);
        }
    }
}
