/*
 * Sets up the UDP media transport's socket and its public address for one negotiation.
 * InitializeAsync binds a fresh socket and starts a dispatcher, or keeps the current socket and
 * puts it on standby. It then finds the socket's reflexive address through STUN and can take a
 * TURN relay allocation. DiscoverReflexiveEndPointAsync asks several STUN servers at once under a
 * single time budget and classifies the NAT from their mappings. GatherFromStunServerAsync checks
 * each server's answers. The many counters and timestamps are read through Interlocked or Volatile
 * so diagnostic properties can be polled from other threads.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network
{
    /// <summary>
    /// UDP 基於 UDP 的媒體流傳輸後端。
    /// 專為超低延遲直播設計，使用 UDP Socket 配合分塊 (Chunking) 技術。
    /// 支援開放網路 (Public Internet) 下的 NAT 穿透 (STUN Binding Request)。
    /// </summary>
    public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
    {
        /// <summary>
        /// Keyed by peer endpoint. InitializeAsync clears it together with the relay endpoint and
        /// last peer whenever it binds a new socket, because those entries describe the old
        /// socket's allocation.
        /// </summary>
        private readonly ConcurrentDictionary<IPEndPoint, TurnPeerState> _turnPeers = new();
        private uint _turnLifetimeSeconds = DefaultTurnLifetimeSeconds;
        private ushort _nextTurnChannel = UdpWireProtocol.FirstTurnChannelNumber;
        /// <summary>
        /// InitializeAsync sets this from the matched TURN entry's ConnectionTimeoutMs on every
        /// call; the allocation step timeout is chosen separately.
        /// </summary>
        private TimeSpan _turnConnectionTimeout = TurnStepTimeout;

        public TimeSpan? ProbeRtt { get; private set; }
        public double ProbeRttMs => _probeLatency.RttMs;
        public double ProbeJitterMs => _probeLatency.JitterMs;
        public double ProbeJitterSampleMs => _probeLatency.JitterSampleMs;
        public TimeSpan? RelayProbeRtt { get; private set; }
        private readonly ConcurrentDictionary<ushort, FragmentBuffer> _reassemblyBuffers = new();
        /// <summary>
        /// The expired and completed id arrays and their tick arrays are all allocated with the
        /// same ExpiredIdRingSize length.
        /// </summary>
        private readonly int[] _expiredMessageIds = new int[ExpiredIdRingSize];
        private readonly long[] _expiredMessageTicks = new long[ExpiredIdRingSize];
        private readonly int[] _completedMessageIds = new int[ExpiredIdRingSize];
        private readonly long[] _completedMessageTicks = new long[ExpiredIdRingSize];
        private readonly KeepalivePingLedger _pings = new();
        private double _keepaliveRttMs = double.NaN;
        private double _keepaliveJitterMs = double.NaN;
        private readonly ProbeLatencyTracker _probeLatency = new();
        private double _keepaliveJitterSampleMs = double.NaN;
        private KeepAliveSettings _keepAlive = new();
        private ProbeSettings _probe = new();
        private UdpSettings _udpSettings = new();
        private HolePunchSettings _holePunch = new();
        private StunSettings _stun = new();
        /// <summary>
        /// Unlike ElapsedSince, this has no zero check and no clamp; it casts the raw tick
        /// difference.
        /// </summary>
        public int MillisecondsSinceLastPacket => (int)(Environment.TickCount64 - Interlocked.Read(in _lastReceivedTick));
        public int MillisecondsSinceLastMediaDatagram => ElapsedSince(ref _lastMediaDatagramTick);
        public int MillisecondsSinceLastControlDatagram => ElapsedSince(ref _lastControlDatagramTick);
        public long MediaDatagramsReceived => Interlocked.Read(in _mediaDatagramsReceived);
        public long ControlDatagramsReceived => Interlocked.Read(in _controlDatagramsReceived);
        public long UnclassifiedDatagrams => _dispatcher?.UnclassifiedCount ?? 0;
        public long DatalessReceiveEchoes => _dispatcher?.DatalessEchoCount ?? 0;
        /// <summary>
        /// Each counter is read atomically, but the readings are separate, so the report can mix
        /// values taken at slightly different moments under load.
        /// </summary>
        public ReassemblyReport SnapshotReassembly() => new(
            Interlocked.Read(in _messagesCompletedTotal), Interlocked.Read(in _messagesExpiredTotal),
            Interlocked.Read(in _lateParityDropped), Interlocked.Read(in _malformedFecDropped),
            Interlocked.Read(in _fragmentsRejected), Interlocked.Read(in _duplicateFragments),
            Volatile.Read(in _lastExpiredMessageId), Volatile.Read(in _lastExpiredMissing),
            Interlocked.Read(in _lateFragmentsForExpired), Interlocked.Read(in _lateFragmentsForCompleted),
            Interlocked.Read(in _buffersEvicted), Interlocked.Read(in _bufferedFragmentBytes), _reassemblyBuffers.Count);

        public NackReport SnapshotNack() => new(
            Interlocked.Read(in _repairsRequested), Interlocked.Read(in _repairsAnswered),
            Interlocked.Read(in _nackRetransmitted), Interlocked.Read(in _nackUnanswered),
            Interlocked.Read(in _nackRequestsReceived), Interlocked.Read(in _repairsRefused));

        /// <summary>
        /// The rate is kept as the raw 64-bit pattern of a double in a long. Interlocked.Read then
        /// gives an untorn value, which is turned back into a double here.
        /// </summary>
        public double MediaIngressBitsPerSecond => BitConverter.Int64BitsToDouble(Interlocked.Read(in _mediaIngressBitsPerSecond));

        public int LastMessageFragmentCount => Volatile.Read(in _lastFragmentCount);

        /// <summary>
        /// A recorded tick of 0 means nothing was ever seen and gives int.MaxValue; otherwise the
        /// elapsed milliseconds are clamped to int.MaxValue. Example: recorded 10000, now 10250
        /// gives 250.
        /// </summary>
        private static int ElapsedSince(ref long tick)
        {
            long recorded = Interlocked.Read(in tick);
            return recorded == 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, Environment.TickCount64 - recorded);
        }

        public long PacketsReceived => Interlocked.Read(in _packetsReceived);
        public long BytesReceived => Interlocked.Read(in _bytesReceived);
        public long BytesSent => Interlocked.Read(in _bytesSent);
        public long EndpointChanges => Interlocked.Read(in _endpointChanges);
        public long AuthenticatedEndpointAdoptions => Interlocked.Read(in _authenticatedEndpointAdoptions);
        public int MillisecondsSinceEndpointChange
        {
            get
            {
                long changed = Interlocked.Read(in _endpointChangedTick);
                return changed == 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, Environment.TickCount64 - changed);
            }
        }
        public double KeepaliveRttMs => _keepaliveRttMs;
        public double KeepaliveJitterMs => _keepaliveJitterMs;
        public long KeepaliveReorderSamples => Interlocked.Read(in _keepaliveReorderSamples);
        public double KeepaliveJitterSampleMs => _keepaliveJitterSampleMs;
        public long DroppedSends => Interlocked.Read(in _sendDropped);
        public int MillisecondsSinceLastResponse => (int)(Environment.TickCount64 - Interlocked.Read(in _lastResponseTick));
        public int ConsecutiveMissedKeepaliveResponses => _pings.ConsecutiveMisses;
        /// <summary>
        /// Recomputed on every read from the keepalive settings and the current RTT and jitter
        /// estimates; both estimates start as NaN until keepalive samples arrive.
        /// </summary>
        public int EffectiveKeepaliveResponseTimeoutMs => KeepaliveBudgetPolicy.TimeoutMs(_keepAlive, KeepaliveRttMs, KeepaliveJitterMs);
        /// <summary>
        /// True once misses reach the configured limit. Example: with MaxConsecutiveMissedResponses
        /// 3, two misses give false and three give true.
        /// </summary>
        public bool KeepaliveDeadlineExceeded => _pings.ConsecutiveMisses >= _keepAlive.MaxConsecutiveMissedResponses;
        public long KeepaliveSendFailures => Volatile.Read(in _keepaliveSendFailures);
        public int ConsecutiveKeepaliveSendFailures => Volatile.Read(in _consecutivePingSendFailures);
        /// <summary>
        /// The flag is stored as an int so it can be read with Volatile; any nonzero value means
        /// true.
        /// </summary>
        public bool PeerUsesLegacyKeepaliveResponses => Volatile.Read(in _legacyPeerResponses) != 0;
        public int KeepaliveIntervalMs => _keepAlive.IntervalMs;
        public long BoundTick { get; private set; }
        public bool LastProbeFailedValidation { get; private set; }
        public ValidationEvidence? LastValidation { get; private set; }
        /// <summary>
        /// Upper bound in bytes for one fragment's payload before chunking splits a message
        /// further.
        /// </summary>
        private int _maxFragmentPayload = 1100;
        public double FecScaleFactor { get; set; } = 1.3;
        public double FecCeiling { get; private set; } = 1.3;
        private readonly AdaptiveEchoGate _echoGate = new();

        private readonly AdaptiveFecController _fecController = new();
        private double _adaptiveFecScale = double.NaN;
        private readonly UdpNackRepairLimiter _nackRepairLimiter = new();

        /// <summary>
        /// 最近收到的一個 reassembly failure 的 messageId (調試用)。
        /// </summary>
        private int _lastExpiredMessageId = -1;

        private int _lastFragmentCount = 1;
        #region Retransmission cache / NACK (transport layer)

        private readonly object _sentCacheGate = new();
        private readonly Dictionary<ushort, SentMessage> _sentMessages = new();

        private readonly object _paceGate = new();
        private readonly MediaPaceBucket _linkPace = new();
        private readonly MediaPaceBucket _filePace = new();

        #endregion

        private readonly List<IPEndPoint> _reflexiveHistory = new();

        public NatClassification Nat { get; private set; } = NatClassification.Unknown;
        private readonly List<NatMapping> _stunMappings = new();

        private readonly object _peerProbeRunSync = new();
        private readonly Dictionary<string, PeerProbeRun> _peerProbeRuns = new(StringComparer.Ordinal);

        /// <summary>
        /// Only stores the logger; no socket exists until InitializeAsync runs.
        /// </summary>
        public UdpTransportBackend(ILogger logger) => _logger = logger;

        #region Initialize / STUN / 套接字綁定 / TURN

        /// <summary>
        /// Callers may run this again on a live transport. With rebindSocket false and the socket
        /// alive, the bound port and any TURN allocation held by that socket are kept.
        /// </summary>
        public async Task InitializeAsync(
            string? turnServerUri = null,
            string? username = null,
            string? credential = null,
            TimeSpan? stepTimeout = null,
            CancellationToken ct = default,
            bool rebindSocket = true,
            Action? onBound = null,
            bool ipv6 = false)
        {
            Ip6Socket = ipv6;
            // An explicit stepTimeout replaces only the allocation timeout; the connection timeout
            // always comes from the TURN entry.
            var turnEntry = FindTurnEntry(turnServerUri);
            _turnConnectionTimeout = TurnTimeout(turnEntry?.ConnectionTimeoutMs);
            TimeSpan turnStep = stepTimeout ?? TurnTimeout(turnEntry?.AllocationTimeoutMs);
            ct.ThrowIfCancellationRequested();

            var phase = Stopwatch.StartNew();
            // A dead socket forces a rebind even when the caller asked to keep the socket.
            bool rebind = rebindSocket || !IsAlive;
            if (rebind)
            {
                // Renewal is stopped and the relay state cleared before the new socket replaces
                // _udpClient.
                StopTurnRenewal();
                _turnRelayEndPoint = null;
                _turnPeers.Clear();
                _turnLastPeer = null;
                _udpClient = BindHolePunchSocket(ipv6);
                ApplyReceiveBuffer(_udpClient);
                ApplyDontFragment(_udpClient);
                int localPort = ((IPEndPoint)_udpClient.Client.LocalEndPoint!).Port;
                _logger.LogInformation("UDP transport bound to local port {Port}", localPort);

                // All handlers are attached before Start so no datagram or indication arrives
                // without a handler.
                _dispatcher = new UdpSocketDispatcher(_udpClient, _logger);
                _dispatcher.OnPeerDatagram = HandlePeerDatagramAsync;
                _dispatcher.Router.OnIndication = HandleTurnIndicationAsync;
                _dispatcher.ReaderStopped += HandleReaderStopped;
                _dispatcher.Start();
            }
            else
            {
                // Reuse path: the transport is put on standby while the socket and dispatcher stay
                // in place.
                DeactivateForStandby();
                int keptPort = ((IPEndPoint)_udpClient!.Client.LocalEndPoint!).Port;
                _logger.LogInformation(
                    "UDP transport reusing punch socket on local port {Port} — the peer's NAT mapping for it stays valid across this negotiation",
                    keptPort);
            }
            TurnSocketBindElapsedMs = phase.ElapsedMilliseconds;
            // Only the first successful bind sets BoundTick; later calls leave it unchanged.
            if (BoundTick == 0) BoundTick = Environment.TickCount64;

            if (onBound != null)
            {
                // A failing callback is logged and swallowed so binding still counts as done and
                // discovery continues.
                try
                {
                    onBound();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[UDP-DIAG] The bound-socket callback failed");
                }
            }

            // IPv6 sockets return here and skip both STUN discovery and TURN allocation.
            if (Ip6Socket)
            {
                _logger.LogInformation(
                    "[UDP-DIAG] IPv6 punch socket bound on {Local} — no STUN/TURN discovery (a global IPv6 address is directly dialable, and the configured STUN/TURN servers are IPv4)",
                    _udpClient?.Client.LocalEndPoint);
                return;
            }

            phase.Restart();
            IPEndPoint? bindingTarget = null;
            // When a TURN server resolves, it becomes the only STUN target; if bindingTarget stays
            // null, the configured and default STUN servers are used.
            if (!string.IsNullOrEmpty(turnServerUri))
                TryResolveTurnServer(turnServerUri, out bindingTarget, ct);
            await DiscoverReflexiveEndPointAsync(bindingTarget, ct);
            TurnStunBindingElapsedMs = phase.ElapsedMilliseconds;

            if (!string.IsNullOrEmpty(turnServerUri) && !string.IsNullOrEmpty(username))
            {
                // A relay endpoint can still be set here only on the reuse path, since the rebind
                // path cleared it.
                if (_turnRelayEndPoint != null)
                {
                    _logger.LogInformation(
                        "TURN allocation on {Server} already held by this socket — reused for the new negotiation",
                        _turnServerUri);
                }
                else
                {
                    phase.Restart();
                    try
                    {
                        bool allocated = await AllocateTurnAsync(turnServerUri, username, credential ?? "", turnStep).ConfigureAwait(false);
                        // When a step already recorded _turnLastError, that error stands as the
                        // reason and this extra warning is skipped.
                        if (!allocated && _turnLastError == null)
                            _logger.LogWarning(
                                "TURN: no relay is available for this session and no step named a reason (reason={Code})",
                                "TURN_ALLOCATION_FAILED");
                    }
                    catch (Exception ex)
                    {
                        // Allocation errors do not fail initialization; the session just continues
                        // without a relay.
                        _logger.LogWarning(ex, "TURN allocation failed (reason={Code})", "TURN_ALLOCATION_FAILED");
                    }
                    TurnAllocateElapsedMs = phase.ElapsedMilliseconds;
                }
            }

            _logger.LogDebug("[UDP-DIAG] Post-STUN/TURN kernel buffer: {Available} bytes available", _udpClient.Available);
        }

        /// <summary>
        /// Returns true only when at least one answer was published as verified. NAT classification
        /// and _stunMappings are refreshed either way.
        /// </summary>
        private async Task<bool> DiscoverReflexiveEndPointAsync(IPEndPoint? server = null, CancellationToken ct = default)
        {
            var budget = Stopwatch.StartNew();
            // After an earlier failed gather, the budget shrinks to one ask plus one backoff.
            // Example: TotalBudgetMs 3000, AskTimeoutMs 500, RetryBackoffMs 200 gives 700.
            int ceilingMs = Math.Max(1, _stun.TotalBudgetMs);
            if (Volatile.Read(in _stunGatherFailures) > 0)
                ceilingMs = Math.Min(ceilingMs, _stun.AskTimeoutMs + _stun.RetryBackoffMs);

            List<(string, int, IPEndPoint?)> targets = server == null
                ? StunTargets(_stun)
                : new List<(string, int, IPEndPoint?)> { (server.Address.ToString(), server.Port, server) };

            // Per-gather outputs are reset. The previous mapping is kept so
            // PublishReflexiveEndPoint can compare the new answer against it.
            StunServersTried = 0;
            StunAsks = 0;
            StunResponderSkippedTransactionId = false;
            _stunMappings.Clear();
            IPEndPoint? previousMapping = ReflexiveEndPoint;
            ReflexiveEndPoint = null;
            UnverifiedReflexiveEndPoint = null;
            ReflexiveEndPointIsProvisional = false;

            int port = LocalEndPoint?.Port ?? 0;
            // A mapping cached for this port from an earlier negotiation is only stored as
            // unverified and is never published as the reflexive endpoint here.
            if (port > 0 && ReflexiveCandidateCache.TryGet(port, Environment.TickCount64, out var carried))
            {
                UnverifiedReflexiveEndPoint = carried.Endpoint;
                _logger.LogInformation(
                    "[UDP] srflx {Endpoint} was this port's mapping in a previous negotiation ({Age}ms old, verifiedThen={Verified}) — not advertised until this gather verifies it",
                    carried.Endpoint, Environment.TickCount64 - carried.RecordedTickMs, !carried.Provisional);
            }

            Volatile.Write(ref _stunPeakAsks, 0);
            var queue = new Queue<(string, int, IPEndPoint?)>(targets);
            // Cancelling this linked source at the end stops asks still running without cancelling
            // the caller's token.
            using var stragglers = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var inFlight = new List<Task<(string, IPEndPoint, bool)?>>(3);
            int responders = 0;
            int verified = 0;

            while (true)
            {
                // StunGatherBudget decides how many new asks may start given the queued and
                // running counts; the overall ceiling is checked before each start.
                for (int starts = StunGatherBudget.StartsAllowed(queue.Count, inFlight.Count); starts > 0; starts--)
                {
                    if (budget.ElapsedMilliseconds > ceilingMs)
                    {
                        _logger.LogWarning(
                            "[UDP] STUN discovery stopped at {Ms}ms with {Tried} of {Total} server(s) asked (reason={Code})",
                            budget.ElapsedMilliseconds, StunServersTried, targets.Count, "STUN_GATHER_EXPIRED");
                        queue.Clear();
                        break;
                    }
                    var next = queue.Dequeue();
                    StunServersTried++;
                    inFlight.Add(GatherQuietlyAsync(next.Item1, next.Item2, next.Item3, budget, ceilingMs, stragglers.Token));
                }

                if (inFlight.Count == 0)
                    break;

                // Asks are handled in completion order. A null answer just loops back so another
                // queued server can start.
                var done = await Task.WhenAny(inFlight).ConfigureAwait(false);
                inFlight.Remove(done);
                var answer = await done.ConfigureAwait(false);
                if (answer == null)
                    continue;

                responders++;
                // Only answers that PublishReflexiveEndPoint accepts add a mapping and count as
                // verified.
                if (PublishReflexiveEndPoint(answer.Value.Item2, answer.Value.Item1, answer.Value.Item3, budget.ElapsedMilliseconds, previousMapping))
                {
                    _stunMappings.Add(new NatMapping(answer.Value.Item1, answer.Value.Item2));
                    verified++;
                }

                // With a single target there is no second responder to wait for.
                if (targets.Count < 2)
                    break;

                // A grace window of at most 300 ms, capped by the ceiling, waits for a second
                // responder for NAT classification. Example: elapsed 1200 with ceiling 3000 gives
                // graceEnd 1500.
                int graceEnd = Math.Min(ceilingMs, (int)budget.ElapsedMilliseconds + 300);
                while (responders < 2 && inFlight.Count > 0 && budget.ElapsedMilliseconds < graceEnd)
                {
                    int wait = (int)Math.Max(1L, graceEnd - budget.ElapsedMilliseconds);
                    var anyAnswer = Task.WhenAny(inFlight);
                    // If the delay finishes first, or the caller's token ends it, the grace wait
                    // stops without awaiting the remaining asks.
                    Task raced = await Task.WhenAny(anyAnswer, Task.Delay(wait, ct)).ConfigureAwait(false);
                    if (raced != anyAnswer)
                        break;
                    var settled = await anyAnswer.ConfigureAwait(false);
                    inFlight.Remove(settled);
                    var second = await settled.ConfigureAwait(false);
                    if (second == null)
                        continue;

                    responders++;
                    // A second answer is never published; it adds a mapping only when it is not
                    // provisional.
                    if (!second.Value.Item3)
                        _stunMappings.Add(new NatMapping(second.Value.Item1, second.Value.Item2));
                }
                // After the first answer and its grace window the loop always ends, leaving any
                // queued servers unasked.
                break;
            }

            // Asks still in flight are cancelled so they stop using the socket.
            stragglers.Cancel();
            StunGatherCompletedTick = Environment.TickCount64;

            var natEvidence = new NatEvidence(LocalEndPoint, _stunMappings.ToList());
            Nat = NatClassifier.Classify(natEvidence);
            int distinctResponders = _stunMappings
                .Select(mapping => mapping.Server)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // When only the TURN destination answered, a single responder cannot show
            // destination-dependent mapping, so the result is downgraded to Unknown unless it is
            // Open or Cgnat.
            if (server != null && distinctResponders < 2 && Nat.Type is not (NatType.Open or NatType.Cgnat))
            {
                Nat = new NatClassification(
                    NatType.Unknown,
                    "Only the configured TURN destination answered; destination-dependent mapping behavior needs a second independent STUN responder.",
                    false,
                    distinctResponders);
            }

            // A verified gather resets the failure count, restoring the full budget next time.
            if (verified > 0)
            {
                Volatile.Write(ref _stunGatherFailures, 0);
                return true;
            }

            // An empty target list does not count as a failure.
            if (targets.Count > 0)
            {
                int failures = Interlocked.Increment(ref _stunGatherFailures);
                _logger.LogWarning(
                    "[UDP] No reflexive address for this session: {Tried} STUN server(s) asked, none gave an answer that held up (reason={Code}); the next discovery in this session asks on a shorter leash ({Failures} failure(s) so far)",
                    StunServersTried, "STUN_BINDING_FAILED", failures);
                var unverified = UnverifiedReflexiveEndPoint;
                if (unverified != null)
                    _logger.LogWarning(
                        "[UDP] A responder named {Endpoint} for this socket, but its answer did not follow the request's transaction id: no srflx candidate is advertised from it (reason={Code})",
                        unverified, "STUN_RESPONDER_DEVIATION");
            }
            return false;
        }

        /// <summary>
        /// Configured candidates come before the defaults. Duplicates are matched on a
        /// case-insensitive host:port key, and the first entry wins; none carry a pre-resolved
        /// endpoint.
        /// </summary>
        private static List<(string, int, IPEndPoint?)> StunTargets(StunSettings settings) =>
            settings.Candidates()
                .Concat(StunSettings.DefaultCandidates)
                .GroupBy(entry => $"{entry.Item1}:{entry.Item2}", StringComparer.OrdinalIgnoreCase)
                .Select(group => (group.First().Item1, group.First().Item2, (IPEndPoint?)null))
                .ToList();

        /// <summary>
        /// Returns the mapped endpoint and whether it is provisional, or null when this server
        /// gives nothing usable.
        /// </summary>
        private async Task<(IPEndPoint, bool)?> GatherFromStunServerAsync(
            string host, int port, IPEndPoint? preResolved, Stopwatch budget, int ceilingMs, CancellationToken ct)
        {
            // A server is skipped outright when less than 250 ms of the shared budget is left.
            int slice = Math.Max(0, ceilingMs - (int)budget.ElapsedMilliseconds);
            if (slice < 250)
                return null;

            var endpoint = preResolved ?? await ResolveStunServerAsync(host, port, slice, ct).ConfigureAwait(false);
            if (endpoint == null)
                return null;

            int needed = Math.Max(1, _stun.VerificationAsks);
            // Extra attempts allow for lost asks. Example: VerificationAsks 2 and
            // AttemptsPerServer 3 give up to 4 asks, stopping once 2 replies arrive.
            int allowed = needed + Math.Max(0, _stun.AttemptsPerServer - 1);
            var keyed = new List<IPEndPoint>();
            var plain = new List<IPEndPoint>();
            for (int i = 0; i < allowed && keyed.Count < needed; i++)
            {
                int remaining = ceilingMs - (int)budget.ElapsedMilliseconds;
                if (remaining < 250)
                    break;

                var reply = await AskStunOnceAsync(endpoint, Math.Min(_stun.AskTimeoutMs, remaining), ct).ConfigureAwait(false);
                if (reply == null)
                    continue;

                // Each reply is kept decoded two ways, with the transaction id and with the cookie
                // only, so the policy can compare them.
                keyed.Add(reply.Value.WithTransactionId);
                plain.Add(reply.Value.CookieOnly);
                // The jittered pause happens only between asks while more replies are still
                // needed.
                if (keyed.Count < needed && _stun.RetryBackoffMs > 0)
                    await Task.Delay(JitteredWaitMs(_stun.RetryBackoffMs), ct).ConfigureAwait(false);
            }

            if (keyed.Count < needed)
            {
                // A single reply is accepted when the budget has no room left for the verification
                // ask; otherwise falling short of the needed replies gives null.
                if (keyed.Count >= 1 && ceilingMs - (int)budget.ElapsedMilliseconds < 250)
                {
                    _logger.LogInformation(
                        "[UDP] STUN server {Server} answered once in {Ms}ms and its turn has no room for the verification ask; using the answer (reason={Code})",
                        $"{host}:{port}", budget.ElapsedMilliseconds, "STUN_SERVER_UNREACHABLE");
                }
                else
                {
                    _logger.LogWarning(
                        "[UDP] STUN server {Server} answered {Got} of {Wanted} ask(s) in {Ms}ms (reason={Code})",
                        $"{host}:{port}", keyed.Count, needed, budget.ElapsedMilliseconds, "STUN_SERVER_UNREACHABLE");
                    return null;
                }
            }

            // Verified returns the first transaction-id decoding as non-provisional. Provisional
            // returns the first cookie-only decoding marked provisional. Any other outcome gives
            // null.
            var evidence = ReflexiveCandidatePolicy.Decide(keyed, plain);
            if (evidence == ReflexiveEvidence.Verified)
                return (keyed[0], false);

            if (evidence == ReflexiveEvidence.Provisional)
            {
                _logger.LogWarning(
                    "[UDP] STUN server {Server} answered {Asks} times with the same encoded bytes and a different address each time — the XOR does not follow the transaction id (RFC 5389 §15.2), so {Endpoint} is advertised as srflx-p, not srflx (reason={Code})",
                    $"{host}:{port}", keyed.Count, plain[0], "STUN_RESPONDER_DEVIATION");
                return (plain[0], true);
            }

            _logger.LogWarning(
                "[UDP] STUN server {Server} gave {Count} different addresses to one socket; no reflexive candidate can be advertised from it, not even srflx-p (reason={Code})",
                $"{host}:{port}", keyed.Distinct().Count(), "STUN_RESPONDER_DEVIATION");
            return null;
        }

        #endregion
    }
}
