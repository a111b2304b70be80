using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// One session's transport, host or viewer side. It owns the backends (direct UDP, TURN over UDP
/// or TCP/TLS, punched TCP, and the signalling server's WebSocket relay as the floor), the
/// control channel and the session's end-to-end encryption. Every frame on every backend is
/// sealed with <see cref="TransportEncryption"/> and starts, once opened, with a one-byte kind
/// (control or media). Frames are accepted from any backend; they are sent on the active one.
/// The path decisions are the policy classes': see StreamTransport.Paths.cs.
/// </summary>
public sealed partial class StreamTransport : IAsyncDisposable
{
    private const byte KindControl = 1;
    private const byte KindMedia = 2;
    /// <summary>Media frames carry the sender's frame id (8 bytes) and path epoch (4 bytes).</summary>
    private const int MediaHeaderBytes = 12;

    private readonly string _peerId;
    private readonly bool _isHost;
    private readonly TransportEncryption _encryption;
    private readonly EffectiveNetworkConfig _config;
    private readonly SignalingClient _signaling;
    private readonly ILogger _logger;
    private readonly ControlChannel _control;
    private readonly MediaSessionStateMachine _media;
    private readonly WebSocketRelayBackend _relay;
    private readonly CancellationTokenSource _life = new();
    /// <summary>The transport's own control messages; every other type is the session's.</summary>
    private readonly Dictionary<string, Func<string, JsonElement, Task>> _controlHandlers;

    private volatile ITransportBackend? _active;
    private volatile bool _disposed;
    private TransportLayer _layer = TransportLayer.None;
    private TransportState _state = TransportState.Initializing;

    private long _mediaFramesSent, _mediaSendDropped, _mediaFramesReceived, _lastMediaTick, _lastInboundTick;
    private long _lastFrameSentId;
    private long _peerEpoch = -1;
    private int _pathEpoch;
    private int _ackedEpoch = -1;
    private long _directAttempts, _directSuccesses;
    private int _transportFailures;

    /// <summary>
    /// <paramref name="encryption"/> is the key exchange's result for this session; the transport
    /// owns it from here on. Signalling messages from <paramref name="peerId"/> are read off
    /// <paramref name="signaling"/> directly.
    /// </summary>
    public StreamTransport(
        SignalingClient signaling,
        string peerId,
        bool isHost,
        TransportEncryption encryption,
        EffectiveNetworkConfig config,
        ILogger logger)
    {
        _signaling = signaling;
        _peerId = peerId;
        _isHost = isHost;
        _encryption = encryption;
        _config = config;
        _logger = logger;
        _control = new ControlChannel(DeliverControlAsync, logger, ControlChannelOptions.Default);
        _media = new MediaSessionStateMachine(logger);
        _relay = new WebSocketRelayBackend(peerId, signaling);
        _relay.OnDataReceived += (data, length, _) => OnFrame(_relay, data, length, null);
        QualityMonitor = new ConnectionQualityMonitor(config.Fallback);
        _tcpPunchCoordinator = new TcpPunchCoordinator(logger);
        _signaling.OnMessage += OnSignaling;
        _controlHandlers = new()
        {
            [FirstFrameAckType] = (_, root) => { OnFirstFrameAck(root); return Task.CompletedTask; },
            [PathReportType] = (_, root) => { OnPathReport(root); return Task.CompletedTask; },
            [PathMoveType] = (_, root) => { OnPeerPathMove(root); return Task.CompletedTask; },
        };
    }

    /// <summary>An inbound control message for the session (acks and the transport's own are kept back).</summary>
    public event Action<string>? OnControlMessage;
    /// <summary>An inbound media frame.</summary>
    public event Action<byte[]>? OnMediaReceived;
    /// <summary>The active path moved from one layer to another.</summary>
    public event Action<TransportLayer, TransportLayer>? OnPathChanged;
    /// <summary>A keyframe should be asked for: the media path moved and the new one carries frames.</summary>
    public event Action<string>? OnKeyframeRequest;
    /// <summary>Nothing is left to carry the session; the reason code.</summary>
    public event Action<string>? OnDisconnected;
    /// <summary>
    /// The server relay, the last path, is gone or judged dead. The transport stays on it
    /// (PathFailureDecision), but nothing reaches the peer until it comes back; the reason code.
    /// </summary>
    public event Action<string>? OnLastPathLost;
    /// <summary>The media state machine's transitions, rejected ones too (MediaTransition.Accepted tells).</summary>
    public event Action<MediaTransition>? OnMediaStateChanged
    {
        add => _media.StateChanged += value;
        remove => _media.StateChanged -= value;
    }
    /// <summary>A loss sample the congestion policy calls an emergency.</summary>
    public event Action<string>? OnSevereCongestion;

    public bool IsConnected => !_disposed && _active is { IsActive: true };
    public ITransportBackend? ActiveBackend => _active;
    public TransportLayer ActiveLayer => _layer;
    public TransportState State => _state;
    public bool IsDirectUdp => _layer == TransportLayer.DirectUdp;
    public ConnectionQualityMonitor? QualityMonitor { get; }
    public TransportHealth? LastHealth { get; private set; }

    public string ActiveBackendName => _active switch
    {
        UdpTransportBackend when _layer == TransportLayer.TurnRelay => "turn-udp",
        UdpTransportBackend => "udp",
        TurnStreamRelayBackend t => $"turn-{t.TransportName}",
        TcpPunchBackend => "tcp-punch",
        WebSocketRelayBackend => "websocket-relay",
        _ => "none",
    };

    public string LayerDisplay => _layer switch
    {
        TransportLayer.DirectUdp => "مستقیم (UDP)",
        TransportLayer.TurnRelay => "رله\u200Cی TURN",
        TransportLayer.WebSocketRelay => "رله\u200Cی سرور",
        TransportLayer.TcpPunch => "مستقیم (TCP)",
        _ => "بدون اتصال",
    };

    public MediaSessionState MediaState => _media.Current;
    public MediaDisplayPhase MediaPhase => MediaPhaseMap.From(_media.Current);
    public string? MediaReason => _media.LastReason;
    public double? FirstFrameAckMs => _media.FirstFrameAckMs;

    public long RelayBytesReceived => _relay.BytesReceived + (_layer == TransportLayer.TurnRelay ? _active?.BytesReceived ?? 0 : 0);
    public long RelayBytesSent => _relay.BytesSent + (_layer == TransportLayer.TurnRelay ? _active?.BytesSent ?? 0 : 0);
    public long MediaFramesReceived => Interlocked.Read(ref _mediaFramesReceived);
    public long DirectAttempts => Interlocked.Read(ref _directAttempts);
    public double? DirectSuccessRate => DirectAttempts == 0 ? null : (double)Interlocked.Read(ref _directSuccesses) / DirectAttempts;
    public double? PeerDeliveryRatio => LastHealth?.PeerDeliveryRatio;
    public bool PeerReportsDeadPath => LastHealth?.PeerReportsDeadPath ?? false;
    public int MediaSilenceMs => SinceTick(Interlocked.Read(ref _lastMediaTick));
    public string? LastFailureReason { get; private set; }
    public int TransportFailures => Volatile.Read(ref _transportFailures);

    public string? BoundSocketAddress => _udp?.LocalEndPoint?.ToString();
    public string? ReflexiveAddress => (_udp?.ReflexiveEndPoint ?? _udp?.UnverifiedReflexiveEndPoint)?.ToString();
    public NatClassification NatClassification => _udp?.Nat ?? NatClassification.Unknown;

    /// <summary>A tick of 0 is "never", read as int.MaxValue.</summary>
    private static int SinceTick(long tick) =>
        tick == 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, Environment.TickCount64 - tick);

    /// <summary>Queues a control message on the control channel's tier rules (acks, retries, supersession).</summary>
    public bool SubmitControl(string json, ControlTier tier) => _control.Submit(json, tier);

    /// <summary>Sends a control message once, unsequenced, on the active path.</summary>
    public async Task SendControlAsync(string json)
    {
        if (_active is { } backend)
            await SendFrameAsync(backend, KindControl, Encoding.UTF8.GetBytes(json)).ConfigureAwait(false);
    }

    /// <summary>Sends one media frame on the active path; false when there is none or the send failed.</summary>
    public async Task<bool> SendMediaAsync(byte[] frame)
    {
        var backend = _active;
        if (backend is null) return false;
        var id = Interlocked.Increment(ref _mediaFramesSent);
        var body = new byte[MediaHeaderBytes + frame.Length];
        BinaryPrimitives.WriteInt64BigEndian(body, id);
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(8), Volatile.Read(ref _pathEpoch));
        frame.CopyTo(body, MediaHeaderBytes);
        // Noted before the send returns: the peer's first-frame acknowledgement can arrive first.
        Interlocked.Exchange(ref _lastFrameSentId, id);
        if (await SendFrameAsync(backend, KindMedia, body).ConfigureAwait(false))
            return true;
        Interlocked.Increment(ref _mediaSendDropped);
        return false;
    }

    private async Task<bool> SendFrameAsync(ITransportBackend backend, byte kind, byte[] body)
    {
        var plain = new byte[1 + body.Length];
        plain[0] = kind;
        body.CopyTo(plain, 1);
        var wire = _encryption.Encrypt(plain, 0, plain.Length);
        try
        {
            await backend.SendAsync(wire, 0, wire.Length, _life.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_life.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[TRANSPORT] Send of a {Kind} frame on {Backend} failed", kind == KindMedia ? "media" : "control", backend.GetType().Name);
            // A closed socket is not a full one: the path is gone.
            if (RelayWriteFaultPolicy.IsTerminal(ex)) OnBackendLost(backend);
            return false;
        }
    }

    /// <summary>
    /// The control channel's delivery: the primary path, or the server relay for a tier that
    /// prefers the standby path on this attempt.
    /// </summary>
    private async ValueTask<bool> DeliverControlAsync(string json, ControlTier tier, int attempt)
    {
        var backend = tier.PrefersStandbyPath(attempt) && _layer != TransportLayer.WebSocketRelay && _relay.IsActive
            ? _relay : _active;
        return backend is not null && await SendFrameAsync(backend, KindControl, Encoding.UTF8.GetBytes(json)).ConfigureAwait(false);
    }

    private void OnFrame(ITransportBackend source, byte[] data, int length, ReassemblyEvidence? evidence)
    {
        // A frame that does not open (forged, sealed with another session's key, or a replay) is dropped.
        byte[]? plain;
        try { plain = _encryption.Decrypt(data, 0, length, out _); }
        catch (CryptographicException) { return; }
        if (plain is not { Length: > 0 }) return;
        // A datagram that opened with the session key proves its source is the peer.
        if (source is UdpTransportBackend udp && _layer == TransportLayer.DirectUdp && ReferenceEquals(source, _active)
            && evidence?.Source is { } from) udp.AdoptAuthenticatedEndpoint(from);
        if (ReferenceEquals(source, _active)) Interlocked.Exchange(ref _lastInboundTick, Environment.TickCount64);
        if (plain[0] == KindControl)
            OnControl(Encoding.UTF8.GetString(plain, 1, plain.Length - 1));
        else if (plain[0] == KindMedia && plain.Length >= 1 + MediaHeaderBytes)
            OnMedia(plain);
    }

    /// <summary>The inbound order: classify, dispatch once, mark handled and acknowledge, then note acks.</summary>
    private void OnControl(string json)
    {
        var verdict = _control.NoteInbound(json, out var inbound);
        if (inbound.AckFor != ControlEnvelope.NoId) _control.NoteAck(inbound.AckFor);
        if (verdict != ControlVerdict.Duplicate && inbound.AckFor == ControlEnvelope.NoId) Dispatch(json);
        if (inbound.Id != ControlEnvelope.NoId)
        {
            _control.MarkHandled(inbound.Id);
            _control.SubmitAck(inbound.Id);
        }
    }

    private void Dispatch(string json)
    {
        var toSession = false;
        try
        {
            ControlMessageDispatcher.DispatchAsync(json, _controlHandlers, (_, _) => { toSession = true; return Task.CompletedTask; })
                .GetAwaiter().GetResult();
        }
        // Malformed text is not the transport's either: the session gets it as it came.
        catch (JsonException) { toSession = true; }
        if (toSession) OnControlMessage?.Invoke(json);
    }

    private void OnMedia(byte[] plain)
    {
        var frameId = BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1));
        var epoch = BinaryPrimitives.ReadInt32BigEndian(plain.AsSpan(9));
        // A late frame of a path the peer has already left is dropped; the first of a new one
        // starts the stream over.
        var verdict = MediaStreamEpochPolicy.Classify(Interlocked.Read(ref _peerEpoch), epoch);
        if (!MediaStreamEpochPolicy.MayConfirmPath(verdict)) return;
        Interlocked.Exchange(ref _peerEpoch, epoch);
        var received = Interlocked.Increment(ref _mediaFramesReceived);
        Interlocked.Exchange(ref _lastMediaTick, Environment.TickCount64);
        OnMediaReceived?.Invoke(plain.AsSpan(1 + MediaHeaderBytes).ToArray());

        // The first frame on a new path: answer it with the first-frame acknowledgement, confirm
        // the media state here, and (move first, keyframe second) admit a keyframe request.
        var pathEpoch = Volatile.Read(ref _pathEpoch);
        if (Interlocked.Exchange(ref _ackedEpoch, pathEpoch) == pathEpoch) return;
        var layer = LayerKey(_layer);
        _control.Submit(JsonSerializer.Serialize(new { type = FirstFrameAckType, frame_id = frameId, layer, epoch, received }),
            ControlTier.Confirmed);
        if (FirstFrameAckValidator.TryResolvePendingFor(ConfirmedState(_layer), out _) == _media.Current)
            _media.TryTransition(ConfirmedState(_layer), "FIRST_FRAME_RECEIVED");
        var tick = Environment.TickCount64;
        if (_switchSequence.MarkAttached(_switchGeneration, tick)
            && PathSwitchIdrPolicy.ShouldRequest(_switchFrom, _layer)
            && _switchSequence.TryRequestKeyframe(_switchGeneration, tick, out _))
            OnKeyframeRequest?.Invoke(PathSwitchIdrPolicy.Reason(_switchFrom, _layer));
        P2PRetryChain.FirstFrame(_logger, Side, plain.Length, _layer, IsConnected);
    }

    /// <summary>The peer reconstructed a frame we sent: the validator decides whether it confirms this path.</summary>
    private void OnFirstFrameAck(JsonElement root)
    {
        var evidence = new FirstFrameAckEvidence(
            root.GetProperty("frame_id").GetInt64(),
            root.GetProperty("layer").GetString() ?? "",
            root.GetProperty("received").GetInt64(),
            Interlocked.Read(ref _mediaFramesSent),
            Interlocked.Read(ref _lastFrameSentId),
            LayerKey(_layer),
            _media.Current,
            root.GetProperty("epoch").GetInt32().ToString(),
            Volatile.Read(ref _pathEpoch).ToString());
        if (FirstFrameAckValidator.TryResolveTarget(evidence, out var reason) is { } target)
            _media.TryTransition(target, reason);
        else
            _logger.LogInformation("[TRANSPORT] First-frame acknowledgement refused (reason={Code})", reason);
    }

    private const string FirstFrameAckType = "first_frame_ack";
    private const string PathReportType = "path_report";
    private const string PathMoveType = "path_move";

    /// <summary>
    /// The layer names the first-frame acknowledgement carries (FirstFrameAckValidator's). The
    /// punched TCP path is the server relay's upgrade and shares its media states.
    /// </summary>
    private static string LayerKey(TransportLayer layer) => layer switch
    {
        TransportLayer.DirectUdp => "direct-udp",
        TransportLayer.TurnRelay => "turn-relay",
        TransportLayer.WebSocketRelay or TransportLayer.TcpPunch => "server-relay",
        _ => "none",
    };

    private static MediaSessionState ConfirmedState(TransportLayer layer) => layer switch
    {
        TransportLayer.DirectUdp => MediaSessionState.DirectMediaConfirmed,
        TransportLayer.TurnRelay => MediaSessionState.TurnMediaConfirmed,
        _ => MediaSessionState.WebSocketRelayActive,
    };

    private string Side => _isHost ? P2PRetryChain.Host : P2PRetryChain.Viewer;

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _life.Cancel();
        _signaling.OnMessage -= OnSignaling;
        _healthTimer?.Dispose();
        _media.End("SESSION_ENDED");
        _state = TransportState.Disconnected;
        await _control.DisposeAsync().ConfigureAwait(false);
        if (_turnStreamBackend is not null) await _turnStreamBackend.DisposeAsync().ConfigureAwait(false);
        // The relay backend leaves its client to its owner.
        if (_turnStream is not null) await _turnStream.DisposeAsync().ConfigureAwait(false);
        if (_tcpPunch is not null) await _tcpPunch.DisposeAsync().ConfigureAwait(false);
        if (_udp is not null) await _udp.DisposeAsync().ConfigureAwait(false);
        await _relay.DisposeAsync().ConfigureAwait(false);
        _encryption.Dispose();
    }
}
