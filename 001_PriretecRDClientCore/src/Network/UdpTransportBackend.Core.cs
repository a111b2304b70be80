using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The backend's state: constants, fields, events, the read-only figures a session and the
/// diagnostics page take from it, and the small helpers the other parts call.
/// </summary>
public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    /// <summary>Marker, 8-byte nonce, index and run length of a numbered probe; also the correlated probe's nonce size.</summary>
    private const int ProbeRunHeaderBytes = 12;
    private const int ExpiredIdRingSize = 256;
    /// <summary>Period of the reassembly sweep that also sends the NACKs.</summary>
    private const int CleanupIntervalMs = 100;
    /// <summary>An inbound probe run outlives the 5 s validation budget it is reported in.</summary>
    private const long PeerProbeRunWindowMs = 10_000;
    /// <summary>Equals the TCP punch frame limit; the FEC length field holds up to 16 MiB.</summary>
    private const int MaxMessageSize = 4 * 1024 * 1024;
    private const int NackCacheMaxMessages = 512;
    private const long NackCacheMaxBytes = 16L * 1024 * 1024;
    private const int NackRepeatMs = 200;
    /// <summary>A message younger than this has not had time to be lost.</summary>
    private const int NackDelayMs = 50;
    private const int IngressWindowMs = 1000;
    private const double IngressSmoothingAlpha = 0.25;
    private const uint DefaultTurnLifetimeSeconds = 600;
    private const int TurnErrorForbidden = 403;

    /// <summary>A sent message is kept for repair as long as the receiver may still be waiting for it.</summary>
    private long NackHoldMs => _udpSettings.ReassemblyMaxTimeoutMs;

    private readonly ILogger _logger;
    private UdpClient? _udpClient;
    private UdpSocketDispatcher? _dispatcher;
    private volatile IPEndPoint? _peerEndPoint;
    private volatile bool _active;
    private volatile bool _disposed;
    private volatile bool _useTurnRelay;
    private Timer? _keepaliveTimer;
    private Timer? _cleanupTimer;
    private bool _dontFragment;
    private int _readerStopped;
    private IPEndPoint? _lastSourceEndPoint;
    private IPEndPoint? _lastDriftSource;
    private int _reflexiveHistoryPort;
    private TurnSettings? _turnSettings;
    private byte[]? _localPathToken;
    private byte[]? _peerPathToken;

    // TURN
    private IPEndPoint? _turnServerEndPoint;
    private IPEndPoint? _turnRelayEndPoint;
    private string? _turnServerUri;
    private string? _turnUsername;
    private string? _turnCredential;
    private string? _turnNonce;
    private string? _turnRealm;
    private byte[]? _turnHmacKey;
    private string? _turnLastError;
    private IPEndPoint? _turnLastPeer;
    private long _turnLeasedTick;
    private volatile bool _turnAllocationLost;
    private int _turnLeaseLostRaised;
    private long _turnAllocationCount;
    private long _turnRefreshCount;
    private long _turnStaleNonceRetries;
    private Timer? _turnRenewTimer;
    private Task? _turnRenewTask;

    // STUN
    private int _stunTransactionMismatches;
    private int _stunAsksInFlight;
    private int _stunPeakAsks;
    private int _stunGatherFailures;

    // Liveness and traffic
    private long _lastReceivedTick;
    private long _lastResponseTick;
    private long _lastMediaDatagramTick;
    private long _lastControlDatagramTick;
    private long _lastPingSentTick;
    private long _packetsReceived;
    private long _bytesReceived;
    private long _bytesSent;
    private long _mediaDatagramsReceived;
    private long _controlDatagramsReceived;
    private long _mediaIngressBitsPerSecond;
    private long _ingressWindowBytes;
    private long _ingressWindowStartTick;
    private long _endpointChanges;
    private long _endpointChangedTick;
    private long _authenticatedEndpointAdoptions;
    private long _keepaliveReorderSamples;
    private long _sendDropped;
    private long _keepaliveSendFailures;
    private int _consecutivePingSendFailures;
    private int _legacyPeerResponses;
    private uint _nextPingSequence;

    // Reassembly and repair
    private int _nextMessageId;
    private long _messagesCompletedTotal;
    private long _messagesExpiredTotal;
    private long _lateParityDropped;
    private long _malformedFecDropped;
    private long _fragmentsRejected;
    private long _duplicateFragments;
    private long _lateFragmentsForExpired;
    private long _lateFragmentsForCompleted;
    private long _buffersEvicted;
    private long _bufferedFragmentBytes;
    private int _lastExpiredMissing;
    private int _completedIdsWritten;
    private int _expiredIdsWritten;
    private long _reassemblyFailuresForSize;
    private long _repairsRequested;
    private long _repairsAnswered;
    private long _nackRetransmitted;
    private long _nackUnanswered;
    private long _nackRequestsReceived;
    private long _repairsRefused;
    private long _nackRepairThrottled;
    private long _repairRequestsDeferred;
    private long _repairRequestsTooLate;
    private long _sentMessageBytes;

    // Socket writes and path capacity
    private long _socketWrites;
    private int _socketWritesInFlight;
    private int _maxConcurrentSocketWrites;
    private long _mtuSendFailures;
    private long _capacityNarrowed;
    private long _capacityRegrown;
    private int _capacityProbeFailed;
    private int _pathCapacityBytes;
    private int _peerAcceptedFragmentPayload;
    private long _pathCapacityProbedTick;
    private long _pathRemeasureDueTick;

    public event Action<byte[], int, ReassemblyEvidence?>? OnDataReceived;
    public event Action? OnDisconnected;
    /// <summary>Raised once per lease when the TURN allocation can be neither refreshed nor replaced.</summary>
    public event Action? TurnLeaseLost;

    public bool IsActive => _active && !_disposed;
    public IPEndPoint? LocalEndPoint => _udpClient?.Client.LocalEndPoint as IPEndPoint;
    public IPEndPoint? ReflexiveEndPoint { get; private set; }
    public IPEndPoint? UnverifiedReflexiveEndPoint { get; private set; }
    public bool ReflexiveEndPointIsProvisional { get; private set; }
    public IPEndPoint? LastProbeReceivedFrom { get; private set; }
    public long StunTick { get; private set; }
    public long StunGatherCompletedTick { get; private set; }
    public long TurnSocketBindElapsedMs { get; private set; }
    public long TurnStunBindingElapsedMs { get; private set; }
    public long TurnAllocateElapsedMs { get; private set; }
    /// <summary>The media send rate in bits per second; pacing and repair budgets follow it, zero leaves sends unpaced.</summary>
    public long SendRateBps { get; set; }
    private double EffectiveFecScale => double.IsNaN(_adaptiveFecScale) ? FecScaleFactor : _adaptiveFecScale;

    public string? TurnDialledUri => _turnServerUri;
    public bool TurnIsAllocated => _turnRelayEndPoint != null && !_turnAllocationLost;
    public IPEndPoint? TurnRelayEndPoint => _turnRelayEndPoint;
    public bool TurnPermissionActive => _turnLastPeer is { } peer && _turnPeers.TryGetValue(peer, out var state)
        && state.PermissionTick != 0 && Environment.TickCount64 - state.PermissionTick < TurnPermissionFreshMs;
    public string? TurnFraming => _turnLastPeer is { } peer && TurnIsAllocated ? FramingName(peer) : null;
    public uint TurnLifetimeSeconds => _turnLifetimeSeconds;
    /// <summary>Milliseconds until the lease is renewed, or -1 without a lease.</summary>
    public int TurnRenewalDueMs => !TurnIsAllocated ? -1
        : (int)Math.Max(0, _turnLeasedTick + TurnRenewalSeconds(_turnLifetimeSeconds) * 1000L - Environment.TickCount64);
    public long TurnRefreshCount => Interlocked.Read(in _turnRefreshCount);
    public string? TurnLastError => _turnLastError;

    /// <summary>
    /// Takes the session's effective settings. Called before <see cref="InitializeAsync"/>: the
    /// punch port, the STUN list and the TURN entries are read there, the keepalive period on
    /// <see cref="ConnectToPeer"/>.
    /// </summary>
    public void ApplyNetworkConfig(EffectiveNetworkConfig config)
    {
        _keepAlive = config.KeepAlive;
        _probe = config.Probe;
        _udpSettings = config.Udp;
        _holePunch = config.HolePunch;
        _stun = config.Stun;
        _turnSettings = config.Turn;
        Volatile.Write(ref _maxFragmentPayload, config.Udp.MaxFragmentPayload);
        FecScaleFactor = FecCeiling = config.Udp.FecScaleFactor;
    }

    /// <summary>Feeds one round's loss evidence to the FEC controller; later sends use the scale it decides.</summary>
    public void ObserveFec(FecEvidence evidence) =>
        _adaptiveFecScale = _fecController.Observe(evidence, _udpSettings, FecCeiling, EffectiveFecScale).Scale;

    /// <summary>
    /// Moves the session to a new peer address once the layer above has opened a sealed datagram
    /// from it (the source in <see cref="ReassemblyEvidence"/>); an unauthenticated source is only counted as drift.
    /// </summary>
    public void AdoptAuthenticatedEndpoint(IPEndPoint endpoint)
    {
        var previous = _peerEndPoint;
        if (!_active || _useTurnRelay || endpoint.Equals(previous)) return;
        _peerEndPoint = endpoint;
        Interlocked.Increment(ref _authenticatedEndpointAdoptions);
        _logger.LogInformation("[UDP] Peer moved {Previous} → {Current}: a sealed datagram from the new address opened, so it is adopted (reason={Code})",
            previous, endpoint, "UDP_ENDPOINT_CHANGED");
    }

    private ushort? TurnChannelOf(IPEndPoint peer) => _turnPeers.TryGetValue(peer, out var state) ? state.Channel : null;

    /// <summary>Waits until the lane's bucket holds the bytes at the configured send rate; no wait while the rate is unset.</summary>
    private async Task PaceAsync(int wireBytes, PaceLane lane, CancellationToken ct)
    {
        long bytesPerSecond = SendRateBps / 8;
        if (bytesPerSecond <= 0) return;
        long waitMs;
        lock (_paceGate)
            waitMs = (lane is PaceLane.Link or PaceLane.Startup ? _linkPace : _filePace)
                .ReserveWaitMs(wireBytes, bytesPerSecond, Environment.TickCount64);
        if (waitMs > 0)
            await Task.Delay(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false);
    }

    private void NoteMessageCompleted() => Interlocked.Increment(ref _messagesCompletedTotal);

    private long NoteMessageExpired() => Interlocked.Increment(ref _messagesExpiredTotal);

    /// <summary>Every second deadline expiry cuts the fragment size one step below the configured size.</summary>
    private void NoteReassemblyFailureForFragmentSize()
    {
        long failures = Interlocked.Increment(ref _reassemblyFailuresForSize);
        int configured = _udpSettings.MaxFragmentPayload;
        int reduced = FragmentSizePolicy.WithRetainedReduction(configured, configured, FragmentSizePolicy.AdditionalSteps(failures));
        int current = Volatile.Read(ref _maxFragmentPayload);
        if (reduced >= current) return;
        Volatile.Write(ref _maxFragmentPayload, reduced);
        _logger.LogWarning("[UDP] Fragment payload lowered {Before}B → {After}B after {Failures} message(s) expired in reassembly (reason={Code})",
            current, reduced, failures, "FRAME_REASSEMBLY_FAILED");
    }

    /// <summary>A capacity probe that round-tripped proves the path; the fragment size climbs back toward it.</summary>
    private void ClimbFragmentPayloadAfterProbe(string cause)
    {
        Interlocked.Exchange(ref _reassemblyFailuresForSize, 0);
        int current = Volatile.Read(ref _maxFragmentPayload);
        int target = FragmentSizePolicy.ClimbTarget(_udpSettings.MaxFragmentPayload, FragmentPayloadCeilingBytes, current);
        if (target <= current) return;
        Volatile.Write(ref _maxFragmentPayload, target);
        _logger.LogInformation("[UDP] Fragment payload raised {Before}B → {After}B: {Cause}", current, target, cause);
    }

    /// <summary>The nonce of our accepted probe burst: what this side proved the path with.</summary>
    private void NoteLocalPathToken(ReadOnlySpan<byte> token) => _localPathToken = token.ToArray();

    /// <summary>The nonce of the peer's last correlated probe.</summary>
    private void NotePeerPathToken(ReadOnlySpan<byte> token) => _peerPathToken = token.ToArray();

    /// <summary>
    /// Counts a live direct session's datagrams arriving from another address than the peer's.
    /// The same stray source counts once per drift grace window; it is adopted only through
    /// <see cref="AdoptAuthenticatedEndpoint"/>.
    /// </summary>
    private void TrackEndpointDrift(IPEndPoint source)
    {
        _lastSourceEndPoint = source;
        var peer = _peerEndPoint;
        if (!_active || _useTurnRelay || peer is null || source.Equals(peer)) return;
        long now = Environment.TickCount64;
        if (source.Equals(_lastDriftSource) && now - Interlocked.Read(in _endpointChangedTick) < _udpSettings.EndpointDriftGraceMs) return;
        _lastDriftSource = source;
        Interlocked.Exchange(ref _endpointChangedTick, now);
        long changes = Interlocked.Increment(ref _endpointChanges);
        _logger.LogInformation("[UDP] Datagram from {Source} while the peer is {Peer} — the peer's mapping may have moved (changes={Count}, reason={Code})",
            source, peer, changes, "UDP_ENDPOINT_CHANGED");
    }

    /// <summary>A past peer's warm-start keeper holding its pinhole open: not session traffic.</summary>
    private void HandleWarmStart(IPEndPoint source) =>
        _logger.LogDebug("[WARM] Warm-start keepalive from {Source} ignored", source);
}
