/*
 * Runs the viewer side of one connection to a host. OpenAsync waits in turn on three completion
 * sources that HandleSignal fills: the host's answer (up to 60 s for approval), its relay-ready
 * offer and its key commit. It then builds and connects the encrypted transport. Host frames go to
 * a canvas renderer one at a time, and a keyframe is requested when pictures keep failing. Quality
 * and size changes pass through a coalescer before reaching the host. A lost link marks the
 * session as replaced, so CloseAsync later raises no OnDisconnected.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Video;
using Priretec.RD.Common.Protocol;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.App.Services.Models;

/// <summary>
/// One viewer connection to a host: waits for the host's answer, runs the key exchange, carries
/// the host's screen to a canvas and this side's input, quality and clipboard to the host.
/// </summary>
public sealed partial class ViewerSession
{
    /// <summary>
    /// How long the host's user has to accept before OpenAsync gives up.
    /// </summary>
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(60);
    /// <summary>Canvas-size changes smaller than this fraction are not worth a new encode size.</summary>
    private const double ResolutionIgnoreFraction = 0.05;
    private const int ResolutionCoalesceMs = 500;

    private readonly SignalingClient _signaling;
    /// <summary>What the session opened and closes with it (the transport, the file link).</summary>
    private readonly List<IAsyncDisposable> _owned = [];
    private readonly NetworkConfigService _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _log;
    private readonly string _myId;
    private readonly string _registrationHash;
    private readonly string _secretHex;
    /// <summary>
    /// Completed by the first ConnectAccept, ConnectReject, early Error or PeerLeft. Anything that
    /// comes later is handled as a goodbye or ignored.
    /// </summary>
    private readonly TaskCompletionSource<SignalingMessage> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<RelayReady> _offer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<KeyCommit> _hostCommit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the latest pending size while a deferred send waits.
    /// </summary>
    private readonly ResolutionCoalescer _resolution = new();
    private readonly ViewerCeilingAuthority _ceiling = new();
    /// <summary>
    /// Replaced by AttachRenderer; frames read the current value on arrival.
    /// </summary>
    private CanvasRenderingService? _renderer;
    private ViewerKeyExchange? _keyExchange;
    private long _inputSequence;
    /// <summary>
    /// Zero means no resolution has been sent yet.
    /// </summary>
    private long _lastResolutionSendTick;
    /// <summary>
    /// The last size sent, which the coalescer compares new requests against.
    /// </summary>
    private int _appliedWidth, _appliedHeight;
    /// <summary>
    /// Set to 1 while a frame is being pushed to the page, and 0 otherwise.
    /// </summary>
    private int _pushInFlight;
    /// <summary>
    /// _droppedAtKeyframeRequest is the drop count at the last keyframe request, so only newer
    /// drops count toward the next one.
    /// </summary>
    private int _framesDropped, _droppedAtKeyframeRequest;
    /// <summary>
    /// True once the current renderer has accepted a frame.
    /// </summary>
    private bool _hasPicture;
    private int _closed;

    internal ViewerSession(SignalingClient signaling, NetworkConfigService config, ILoggerFactory loggerFactory,
        IJSRuntime js, string myId, string registrationHash, string peerId, string sessionId, string secretHex)
    {
        _signaling = signaling;
        _config = config;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<ViewerSession>();
        _registrationHash = registrationHash;
        _renderer = new CanvasRenderingService(js);
        _myId = myId;
        _secretHex = secretHex;
        PeerId = peerId;
        SessionId = sessionId;
        // Quality starts from the configured defaults until the user picks one.
        MaxBitrate = config.Effective.Video.MaxBitrateBps;
        RequestedFps = config.Effective.Video.TargetFps;
    }

    /// <summary>The first frame of the host's screen arrived.</summary>
    public event Action? OnVideoStarted;
    /// <summary>The session is over; the reason code.</summary>
    public event Action<string?>? OnDisconnected;
    /// <summary>The host's statistics (JSON) while the stats relay is on.</summary>
    public event Action<string>? OnStatsUpdated;
    /// <summary>A host notice for the viewer (type, message), e.g. ctrlAltDelFailed.</summary>
    public event Action<string, string>? OnControlMessage;
    public event Action<string>? OnClipboardReceived;
    public event Action<IReadOnlyList<MonitorInfo>>? OnMonitorLayoutReceived;
    public event Action<bool>? OnPeerSharingChanged;
    public event Action<string>? OnTransportDegraded;
    public event Action? OnTransportRestored;
    /// <summary>The host ended the session or its signalling link dropped; the reason.</summary>
    public event Action<string>? OnPeerLeft;
    /// <summary>This side's link to the host is lost, not ended by the host: only a new session brings it back.</summary>
    internal event Action<string>? OnLinkLost;
    public event Action<string>? OnInputFault;

    public string SessionId { get; }
    public string PeerId { get; }
    public ViewerSessionState State { get; private set; } = ViewerSessionState.Connecting;
    public StreamTransport? CurrentTransport { get; private set; }
    public MediaSessionState MediaState => CurrentTransport?.MediaState ?? MediaSessionState.Idle;
    public TransportLayer? ActiveTransportLayer => CurrentTransport?.ActiveLayer;
    /// <summary>
    /// Connected over anything other than direct UDP.
    /// </summary>
    public bool IsRelayTransportActive => CurrentTransport is { IsConnected: true, IsDirectUdp: false };
    /// <summary>
    /// A direct retry needs a relay path to leave and live signalling to negotiate it.
    /// </summary>
    public bool CanRetryDirectConnection => IsRelayTransportActive && _signaling.IsConnected;
    public bool SignalingContextAvailable => _signaling.IsConnected;
    public bool IsPeerSharing { get; private set; }
    public IReadOnlyList<MonitorInfo>? HostMonitors { get; private set; }
    public uint ActiveMonitorId { get; private set; }
    public long MaxBitrate { get; private set; }
    public int RequestedFps { get; private set; }
    public int HostTargetFps { get; private set; }
    public long HostEffectiveBitrate { get; private set; }
    public int RequestedEncodeWidth { get; private set; }
    public int RequestedEncodeHeight { get; private set; }
    public double ResolutionScale { get; private set; } = 1.0;
    public long FramesReceived { get; private set; }
    public DiagSnapshot? LastSnapshot { get; private set; }

    /// <summary>Waits for the host to accept, then the key exchange and the transport.</summary>
    internal async Task OpenAsync()
    {
        SignalingMessage answer;
        try
        {
            answer = await _answer.Task.WaitAsync(ApprovalTimeout);
        }
        catch (TimeoutException) when (_signaling.IsConnected)
        {
            // Giving up withdraws the request through its link, so the host stops asking its user.
            await _signaling.SendAsync(new ConnectReject(PeerId, SessionId, "no answer from the host"));
            throw;
        }
        // A refusal or server error fails the open with its text.
        if (answer is ConnectReject reject) throw new InvalidOperationException(reject.Reason);
        if (answer is Error error) throw new InvalidOperationException(error.Message);
        State = ViewerSessionState.WaitingForOffer;

        var offer = await _offer.Task.WaitAsync(TimeSpan.FromMilliseconds(KeyExchangeWaitPolicy.RequiredDeadlineMs));
        // The offer's scheme and ephemeral key are checked against the resolved policy, with
        // missing fields passed as empty strings. Any problem aborts the open.
        var problem = KeyExchangeGuard.RelayReadyOfferProblem(KeyExchangePolicy.Resolve(_config.Effective.KeyExchange),
            offer.KeyScheme ?? "", offer.EphemeralPublicKey ?? "");
        if (problem is not null) throw new InvalidOperationException(problem);
        _keyExchange = new ViewerKeyExchange(_secretHex, offer.EncryptionNonce, PeerId, _myId);
        await _signaling.SendAsync(_keyExchange.CreateCommit(PeerId, offer.EphemeralPublicKey!));
        var hostCommit = await _hostCommit.Task.WaitAsync(TimeSpan.FromMilliseconds(KeyExchangeWaitPolicy.RequiredDeadlineMs));
        // A commit that does not verify, or no derived encryption, ends the open.
        if (!_keyExchange.VerifyHostCommit(hostCommit) || _keyExchange.Encryption is null)
            throw new InvalidOperationException("host key proof did not verify");

        var transport = new StreamTransport(_signaling, PeerId, false, _keyExchange.Encryption, _config.Effective, _log);
        transport.OnControlMessage += HandleControl;
        transport.OnMediaReceived += HandleMedia;
        // Returning to direct UDP raises OnTransportRestored. Any other layer is reported as
        // degraded, with a code of RELAY_ followed by its upper-case name.
        transport.OnPathChanged += (from, to) =>
        {
            if (to == TransportLayer.DirectUdp) OnTransportRestored?.Invoke();
            else OnTransportDegraded?.Invoke("RELAY_" + to.ToString().ToUpperInvariant());
        };
        // Both losing the transport and losing its last path lead to LinkLost, which acts only
        // once.
        transport.OnDisconnected += LinkLost;
        transport.OnLastPathLost += LinkLost;
        // Only accepted media-state transitions are passed on.
        transport.OnMediaStateChanged += t => { if (t.Accepted) OnMediaStateChanged?.Invoke(t); };
        CurrentTransport = transport;
        // Registered before connecting, so a failed connect still leaves it for CloseAsync to
        // dispose.
        _owned.Add(transport);
        if (!await transport.ConnectAsync()) throw new InvalidOperationException("connection failed: no path to the host");
        State = ViewerSessionState.Connected;
        StartFileLink();
        _log.LogInformation("Session {Session} with host {Peer} is up on {Layer}", SessionId, PeerId, transport.ActiveLayer);
    }

    internal void HandleSignal(SignalingMessage message)
    {
        switch (message)
        {
            case ConnectAccept or ConnectReject:
                // A refusal after the answer is the host's goodbye through the server.
                if (!_answer.TrySetResult(message) && message is ConnectReject ended && Volatile.Read(ref _closed) == 0)
                {
                    OnPeerLeft?.Invoke(ended.Reason);
                    _ = CloseAsync(ended.Reason, tellPeer: false);
                }
                break;
            // An error counts only while the answer is pending; later ones are ignored.
            case Error error when !_answer.Task.IsCompleted:
                _answer.TrySetResult(error);
                break;
            case RelayReady offer:
                _offer.TrySetResult(offer);
                break;
            case KeyCommit commit:
                _hostCommit.TrySetResult(commit);
                break;
            case TcpFileEndpoint or TcpFileRelayReady:
                HandleFileSignal(message);
                break;
            case PeerLeft left:
                // Fails a pending wait in OpenAsync with the reason, then reports and closes.
                _answer.TrySetResult(new ConnectReject(PeerId, SessionId, left.Reason));
                OnPeerLeft?.Invoke(left.Reason);
                _ = CloseAsync(left.Reason, tellPeer: false);
                break;
        }
    }

    /// <summary>Draws this session's frames through another window's renderer from now on.</summary>
    public void AttachRenderer(CanvasRenderingService renderer)
    {
        _renderer = renderer;
        // A new canvas has no picture yet. Resetting the drop baseline and asking for a keyframe
        // gets it a whole frame.
        _hasPicture = false;
        _droppedAtKeyframeRequest = _framesDropped;
        Send(new { type = "requestKeyframe" }, "requestKeyframe", ControlTier.Volatile);
    }

    public Task SendInputAsync(InputEvent e)
    {
        // Each event carries this session's id and the next sequence number.
        var wire = RemoteInputEvent.FromWire(e, SessionId, Interlocked.Increment(ref _inputSequence));
        // A refused submit is reported through OnInputFault; the returned task completes either
        // way.
        if (CurrentTransport?.SubmitControl(InputEventCodec.Serialize(wire), ControlTier.Confirmed) != true)
            OnInputFault?.Invoke("input not sent: the transport is not connected");
        return Task.CompletedTask;
    }

    public Task SendDataAsync(string json)
    {
        // Does nothing without a transport.
        CurrentTransport?.SubmitControl(json, ControlTier.Confirmed);
        return Task.CompletedTask;
    }

    public Task SendInputLockStateAsync(bool locked) => Send(new { type = "inputLock", locked }, "inputLock", ControlTier.Reported);

    public Task PushClipboardTextAsync(string text) => Send(new { type = "clipboard", text }, "clipboard", ControlTier.Confirmed);

    public Task SendCtrlAltDelAsync() => Send(new { type = "ctrlAltDel" }, "ctrlAltDel", ControlTier.Confirmed);

    public Task EnableStatsRelayAsync() => Send(new { type = "statsRelay", enabled = true }, "statsRelay", ControlTier.Reported);

    public Task DisableStatsRelayAsync() => Send(new { type = "statsRelay", enabled = false }, "statsRelay", ControlTier.Reported);

    /// <summary>The user's bitrate and frame-rate ceiling: it stays until the user picks "auto".</summary>
    public Task SetUserVideoQualityAsync(long maxBitrateBps, int fps)
    {
        // The user's choice holds until SetAutoQualityAsync; the host gets the new bitrate and
        // frame rate as given.
        _ceiling.UserPickedCeiling();
        (MaxBitrate, RequestedFps) = (maxBitrateBps, fps);
        return Send(new { type = "videoQuality", maxBitrate = maxBitrateBps, fps }, "videoQuality", ControlTier.Confirmed);
    }

    /// <summary>Automatic quality: the picture follows the canvas size.</summary>
    public Task SetAutoQualityAsync(long maxBitrate, int canvasW, int canvasH)
    {
        _ceiling.AutoApplied();
        (MaxBitrate, ResolutionScale) = (maxBitrate, 1.0);
        return RequestResolutionAsync(canvasW, canvasH, force: false);
    }

    public Task SetQualityAsync(double scale, string label, long maxBitrate, int canvasW, int canvasH)
    {
        _ceiling.UserPickedCeiling();
        (MaxBitrate, ResolutionScale) = (maxBitrate, scale);
        _log.LogInformation("Quality preset {Label}: scale {Scale}, {Bitrate} bps", label, scale, maxBitrate);
        // The request is scaled from the canvas: 1920×1080 at 0.5 asks for 960×540, and the send
        // is forced.
        return RequestResolutionAsync((int)(canvasW * scale), (int)(canvasH * scale), force: true);
    }

    /// <summary>A fixed encode size; 0×0 returns to the host's native size.</summary>
    public Task SetEncodeSizeAsync(int width, int height)
    {
        (RequestedEncodeWidth, RequestedEncodeHeight) = (width, height);
        // Both sides must be positive; 1280×0 takes the native path. The native size is the active
        // monitor's, and with no monitor list nothing is sent.
        if (width > 0 && height > 0) return RequestResolutionAsync(width, height, force: true);
        var native = HostMonitors?.FirstOrDefault(m => m.Id == ActiveMonitorId);
        return native is null ? Task.CompletedTask : RequestResolutionAsync((int)native.Width, (int)native.Height, force: true);
    }

    public async Task<bool> RetryDirectConnectionAsync() =>
        CurrentTransport is { } transport && await transport.RetryDirectAsync();

    /// <summary>Ends the session: tells the host (unless it left first) and closes the transport.</summary>
    internal async Task CloseAsync(string reason, bool tellPeer)
    {
        // Later calls return immediately.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // A session whose link was lost ends to be replaced: its window keeps the tab for the new one.
        var replaced = State == ViewerSessionState.ClientDisconnected;
        State = ViewerSessionState.Disconnected;
        // Completes an OpenAsync still waiting for the answer with a refusal, so it fails with
        // this reason.
        _answer.TrySetResult(new ConnectReject(PeerId, SessionId, reason));
        if (tellPeer) await ControlMessageSender.SendRawAsync(CurrentTransport, new { type = "bye", reason });
        foreach (var owned in _owned.ToArray()) await owned.DisposeAsync();
        ClipboardDownloads?.Dispose();
        _keyExchange?.Dispose();
        // Only a session that was not replaced reports its end.
        if (!replaced) OnDisconnected?.Invoke(reason);
    }

    /// <summary>The transport has no way left to the host: told once, the session waits for its replacement.</summary>
    private void LinkLost(string reason)
    {
        // Ignored once closed or already lost, so OnLinkLost fires at most once.
        if (Volatile.Read(ref _closed) != 0 || State == ViewerSessionState.ClientDisconnected) return;
        State = ViewerSessionState.ClientDisconnected;
        _log.LogWarning("Session {Session} lost its link to {Peer} ({Reason})", SessionId, PeerId, reason);
        OnLinkLost?.Invoke(reason);
    }

    /// <summary>Opens the TCP file link beside the transport (ViewerSession.Files.cs).</summary>
    partial void StartFileLink();

    partial void HandleFileSignal(SignalingMessage message);

    partial void HandleFileControl(string type, JsonObject node);

    /// <summary>The secret both ends hold: the password hash, or the key exchange's session secret without one.</summary>
    private string SharedSecretHex => _secretHex.Length > 0 ? _secretHex : _keyExchange?.SessionSecretHex ?? "";

    private async Task RequestResolutionAsync(int width, int height, bool force)
    {
        // Milliseconds since the last send; before the first send it is MaxValue, so no earlier
        // send holds this one back.
        var since = _lastResolutionSendTick == 0 ? double.MaxValue : Environment.TickCount64 - _lastResolutionSendTick;
        switch (_resolution.Decide(width, height, force, CurrentTransport?.IsConnected == true, _appliedWidth, _appliedHeight,
                    since, ResolutionIgnoreFraction, ResolutionCoalesceMs, out var delayMs))
        {
            case ResolutionSendDecision.Send:
                await SendResolutionAsync(width, height);
                break;
            case ResolutionSendDecision.Defer:
                // After the delay it sends whatever size the coalescer holds then, which is the
                // latest request, and only a positive one.
                _ = Task.Delay(delayMs).ContinueWith(async _ =>
                {
                    var (w, h) = _resolution.TakePending();
                    if (w > 0 && h > 0) await SendResolutionAsync(w, h);
                }, TaskScheduler.Default);
                break;
        }
    }

    private Task SendResolutionAsync(int width, int height)
    {
        (_appliedWidth, _appliedHeight, _lastResolutionSendTick) = (width, height, Environment.TickCount64);
        // The payload carries the size together with the current bitrate, manual flag and frame
        // rate.
        var json = SetResolutionPayload.Build(width, height, MaxBitrate, _ceiling.ManualOnWire, RequestedFps);
        CurrentTransport?.SubmitControl(json, ControlTier.Confirmed);
        return Task.CompletedTask;
    }

    private void HandleMedia(byte[] frame)
    {
        // Counts every frame, including those dropped before reaching the page.
        FramesReceived++;
        // The first frame marks the session connected and raises OnVideoStarted once.
        if (FramesReceived == 1)
        {
            State = ViewerSessionState.Connected;
            OnVideoStarted?.Invoke();
        }
        // One frame in flight to the page; a frame arriving meanwhile is dropped, not queued.
        if (_renderer is not { } renderer || Interlocked.Exchange(ref _pushInFlight, 1) == 1) return;
        _ = PushAsync(renderer, frame);
    }

    private async Task PushAsync(CanvasRenderingService renderer, byte[] frame)
    {
        try
        {
            var result = await renderer.PushFrameAsync(frame);
            if (result == FramePushResult.Accepted)
            {
                _hasPicture = true;
                return;
            }
            // Every result other than accepted counts as a drop.
            _framesDropped++;
            // No picture yet and frames are being lost on a bound canvas: ask for a fresh whole one.
            if (result != FramePushResult.Unavailable
                && KeyframeRequestGate.DecoderIsStarving(_hasPicture, _framesDropped, _droppedAtKeyframeRequest))
            {
                // The baseline moves, so the next request needs new drops.
                _droppedAtKeyframeRequest = _framesDropped;
                Send(new { type = "requestKeyframe" }, "requestKeyframe", ControlTier.Volatile);
            }
        }
        finally
        {
            // Cleared in finally, so a push that throws does not block every later frame.
            Interlocked.Exchange(ref _pushInFlight, 0);
        }
    }

    private void HandleControl(string json)
    {
        JsonObject? node;
        try { node = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return; }
        // A message without a type is ignored.
        if (node?["type"]?.GetValue<string>() is not { } type) return;
        switch (type)
        {
            case "monitors":
                // A missing list becomes empty. The active monitor is the primary one, or 0 when
                // no monitor is primary.
                HostMonitors = node["monitors"].Deserialize<List<MonitorInfo>>() ?? [];
                ActiveMonitorId = HostMonitors.FirstOrDefault(m => m.IsPrimary)?.Id ?? 0;
                OnMonitorLayoutReceived?.Invoke(HostMonitors);
                break;
            case "sharing":
                IsPeerSharing = node["sharing"]?.GetValue<bool>() == true;
                OnPeerSharingChanged?.Invoke(IsPeerSharing);
                break;
            case "stats":
                // A missing fps keeps the last value. Mbps becomes bps, so 2.5 gives 2_500_000; a
                // missing bitrate gives 0.
                HostTargetFps = node["fps"]?.GetValue<int>() ?? HostTargetFps;
                HostEffectiveBitrate = (long)((node["bitrateMbps"]?.GetValue<double>() ?? 0) * 1_000_000);
                LastSnapshot = new DiagSnapshot { Fps = HostTargetFps, BitrateMbps = HostEffectiveBitrate / 1e6, IsDirectUdp = CurrentTransport?.IsDirectUdp == true };
                OnStatsUpdated?.Invoke(json);
                break;
            case "clipboard":
                OnClipboardReceived?.Invoke(node["text"]?.GetValue<string>() ?? "");
                break;
            case "bye":
                // A bye without a reason ends the session as host_closed.
                var reason = node["reason"]?.GetValue<string>() ?? "host_closed";
                OnPeerLeft?.Invoke(reason);
                _ = CloseAsync(reason, tellPeer: false);
                break;
            case "resumeFile" or ClipboardFileLane.AnnounceType or ClipboardFileLane.ReplyType:
                HandleFileControl(type, node);
                break;
            default:
                // Unknown types become notices, with their message or an empty string.
                OnControlMessage?.Invoke(type, node["message"]?.GetValue<string>() ?? "");
                break;
        }
    }

    /// <summary>
    /// Returns the sender's task, so callers can await delivery to the transport.
    /// </summary>
    private Task Send(object payload, string logLabel, ControlTier tier) =>
        ControlMessageSender.SendAsync(CurrentTransport, _log, SessionId, payload, logLabel, tier);
}
