using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace Priretec.RD.Client.Core.Network;

public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    // Seconds between allocation renewals: half the lifetime, with a hard five-minute cap.
    private static int TurnRenewalSeconds(uint lifetimeSeconds) =>
        (int)Math.Min(Math.Max(1, Math.Min(300, (int)(lifetimeSeconds * 0.5))), Math.Max(1u, lifetimeSeconds / 2u));

    /// <summary>
    /// The lifetime the renewal loop is scheduled against: what the server granted,
    /// capped at an hour, or the default when nothing was granted.
    /// </summary>
    private static uint TurnClampLifetime(uint granted)
    {
        if (granted == 0) return DefaultTurnLifetimeSeconds;            // server granted nothing
        return Math.Min(granted, 3600);                                   // never hold longer than an hour
    }

    /// <summary>
    /// TURN channel numbers live in 0x4000–0x7FFF, and the number is allocated locally,
    /// never taken from a peer.
    /// </summary>
    private ushort NextTurnChannelNumber()
    {
        var channel = _nextTurnChannel;
        // Numbers wrap inside the channel range. After 0x7FFF is handed out, the next call returns
        // 0x4000 again.
        _nextTurnChannel = channel >= UdpWireProtocol.LastTurnChannelNumber ? UdpWireProtocol.FirstTurnChannelNumber : (ushort)(channel + 1);
        return channel;
    }

    private async Task<bool> BindTurnChannelAsync(IPEndPoint peer, TimeSpan timeout)
    {
        if (_udpClient is null || _dispatcher is null || _turnServerEndPoint is null || _turnHmacKey is null) return false;

        var state = TurnStateFor(peer);
        // A peer that already holds a channel rebinds the same number. A fresh one is drawn only
        // when none is recorded for it.
        var channel = state.Channel ?? NextTurnChannelNumber();

        var answer = await AskCredentialedTurnAsync(() =>
        {
            var request = BuildAuthenticatedRequest(STUNMessageTypesEnum.ChannelBind);
            var transactionId = AssignTransactionId(request);
            request.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.ChannelNumber, UdpWireProtocol.ChannelNumberValue(channel)));
            // The XOR-PEER-ADDRESS is encoded against the transaction id assigned two lines up, so
            // both must come from the same build of the request. The factory re-runs the whole
            // sequence each time it is called, keeping them paired.
            request.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.XORPeerAddress, UdpWireProtocol.BuildXorAddress(peer, transactionId)));
            return request;
        }, timeout, "TURN ChannelBind").ConfigureAwait(false);

        // With no answer the message stays null, which falls through to the failure path with code
        // 0.
        var message = answer is { } response ? STUNMessage.ParseSTUNMessage(response.Buffer, response.Length) : null;
        if (message?.Header.MessageType == STUNMessageTypesEnum.ChannelBindSuccessResponse)
        {
            state.Channel = channel;
            _dispatcher.BindTurnChannel(channel, peer);
            _logger.LogInformation("[UDP-DIAG] TURN channel {Channel} bound to {Peer} (permission also held)",
                Convert.ToHexString(UdpWireProtocol.ChannelNumberValue(channel), 0, 2), peer);
            return true;
        }

        var (code, reason) = DescribeTurnError(message);
        // On failure the dispatcher forgets any earlier channel and the state is cleared, so the
        // next bind for this peer draws a new number.
        if (state.Channel is { } stale) _dispatcher.UnbindTurnChannel(stale);
        state.Channel = null;
        const string outcome = "TURN_CHANNEL_BIND_FAILED";
        SetTurnFailure(outcome, $"ChannelBind for {peer}: {code} {reason ?? "no answer"}");
        _logger.LogWarning(
            "TURN ChannelBind for {Peer} failed: {Code} {Reason} — media rides this relay as Send Indications instead (reason={DiagCode})",
            peer, code == 0 ? "no answer" : code.ToString(),
            reason ?? "the server sent no error attribute", outcome);
        return false;
    }

    private bool TryResolveTurnServer(string turnUri, out IPEndPoint? server, CancellationToken ct = default)
    {
        // Cleared first so that every false return leaves server null.
        server = null;

        if (!TurnEndpoint.TryParse(turnUri, out var endpoint, out var detail))
        {
            // The URI is something an operator wrote by hand — a typo here would otherwise
            // end in a TURN loop that never comes up, with nothing saying why.
            SetTurnFailure("TURN_URI_INVALID", detail);
            _logger.LogWarning("TURN URI {Uri} is not usable: {Detail} (reason={Code})", turnUri, detail, "TURN_URI_INVALID");
            return false;
        }

        IPAddress[] addresses;
        try
        {
            // This blocks the caller until the lookup ends. Cancelling ct throws into the catch
            // below and is reported as TURN_DNS_FAILED, like any other lookup failure.
            addresses = Dns.GetHostAddressesAsync(endpoint.Host, ct).GetAwaiter().GetResult();

            // IPv4 only, because that is the only server socket the relay has — a relay reported as
            // IPv6 could not be reached from it.
            var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address is null)
            {
                SetTurnFailure("TURN_DNS_FAILED", $"{endpoint.Host} has no IPv4 address");
                _logger.LogWarning("TURN: {Host} resolved to no IPv4 address ({Count} record(s)) (reason={Code})",
                    endpoint.Host, addresses.Length, "TURN_DNS_FAILED");
                return false;
            }

            server = new IPEndPoint(address, endpoint.Port);
            return true;
        }
        catch (Exception ex)
        {
            // The failure has to be visible at the time rather than inferred later from a
            // handshake that "timed out" for no visible reason.
            SetTurnFailure("TURN_DNS_FAILED", $"{endpoint.Host}: {ex.Message}");
            _logger.LogWarning("TURN: resolving {Host} failed ({Error}) — no URI, port or credential was ever reached (reason={Code})",
                endpoint.Host, ex.Message, "TURN_DNS_FAILED");
            return false;
        }
    }

    /// <summary>
    /// A null code clears the last recorded error instead of storing one.
    /// </summary>
    private void SetTurnFailure(string code, string detail) => _turnLastError = code is null ? null : $"{code}: {detail}";

    private static string TurnFailureCode(int errorCode, string fallback) => errorCode switch
    {
        // A rejected credential, a forbidden request, a mismatched allocation or a stale nonce all land here.
        401 or 403 or 437 or 438 => "TURN_AUTH_FAILED",
        _ => fallback,
    };

    private static byte[]? TurnValue(STUNMessage message, STUNAttributeTypesEnum type)
        => message.Attributes.FirstOrDefault(a => a.AttributeType == type)?.Value;

    private static (int Code, string? Reason) DescribeTurnError(StunResponse response) => DescribeTurnError(STUNMessage.ParseSTUNMessage(response.Buffer, response.Length));

    private static (int Code, string? Reason) DescribeTurnError(STUNMessage? message)
    {
        var error = message?.Attributes.FirstOrDefault(a => a.AttributeType == STUNAttributeTypesEnum.ErrorCode);
        // A missing attribute, or one shorter than four bytes, yields code 0, which the callers
        // log as "no answer".
        if (error?.Value is null || error.Value.Length < 4) return (0, null);
        // In the STUN ERROR-CODE layout, byte 2 gives the hundreds and byte 3 the remainder, so 4
        // and 38 give 438. The reason phrase, if any, starts at byte 4.
        var code = error.Value[2] * 100 + error.Value[3];
        var reasonText = error.Value.Length > 4 ? Encoding.UTF8.GetString(error.Value, 4, error.Value.Length - 4) : null;
        return (code, reasonText);
    }

    private async Task HandlePeerDatagramAsync(PeerDatagram datagram)
    {
        var data = datagram.Buffer;
        var length = datagram.Length;

        // Any datagram, valid or not, keeps the link alive.
        Interlocked.Exchange(ref _lastReceivedTick, Environment.TickCount64);
        // These counters include datagrams that are later dropped as unmatched.
        Interlocked.Increment(ref _packetsReceived);
        Interlocked.Add(ref _bytesReceived, length);

        // Drift is tracked for every datagram, including kinds that nothing below handles.
        TrackEndpointDrift(datagram.Source);

        switch (datagram.Kind)
        {
            case DatagramKind.PeerControl:
                Interlocked.Exchange(ref _lastControlDatagramTick, Environment.TickCount64);
                Interlocked.Increment(ref _controlDatagramsReceived);
                await HandleControlAsync(data, length, datagram.Source);
                break;

            // A validation datagram that does not start with 0xfb matches no arm and is dropped,
            // though it was already counted above.
            case DatagramKind.PeerValidation when data[0] == UdpWireProtocol.CtrlValidate:
                RecordInboundProbeRun(data, length);
                await EchoValidationAsync(data, datagram.Source);
                break;

            case DatagramKind.Media:
                Interlocked.Exchange(ref _lastMediaDatagramTick, Environment.TickCount64);
                Interlocked.Increment(ref _mediaDatagramsReceived);
                TrackMediaIngress(length);
                HandleMediaDatagram(data, length);
                break;

            case DatagramKind.WarmStart:
                HandleWarmStart(datagram.Source);
                break;
        }
    }

    private async Task HandleTurnIndicationAsync(StunResponse response)
    {
        if (_dispatcher is null) return;

        // Only a Data Indication carries a peer's datagram.
        if (response.MessageType != 0x0017)
        {
            _logger.LogDebug("[UDP-DIAG] TURN indication 0x{Type:X4} from {Source} carries no peer data",
                response.MessageType, response.Source);
            return;
        }

        var message = STUNMessage.ParseSTUNMessage(response.Buffer, response.Length);
        var payload = message?.Attributes
            .FirstOrDefault(a => a.AttributeType == STUNAttributeTypesEnum.Data)?.Value;
        if (payload is null || payload.Length == 0)
        {
            _logger.LogDebug("[UDP-DIAG] TURN Data Indication from {Source} carries an empty DATA attribute",
                response.Source);
            return;
        }

        // Decoded with the indication's own transaction id, not one from any request.
        var peerAddress = UdpWireProtocol.ReadXorAddress(
            message?.Attributes.FirstOrDefault(a => a.AttributeType == STUNAttributeTypesEnum.XORPeerAddress)?.Value,
            UdpWireProtocol.TransactionId(response.Buffer));
        // Without a readable XOR-PEER-ADDRESS, the datagram is attributed to the relay server's
        // address.
        var peer = peerAddress ?? response.Source;
        // The inner payload is classified, not the STUN envelope around it.
        var kind = UdpWireProtocol.Classify(payload, payload.Length);
        if (kind == DatagramKind.Unknown)
        {
            _logger.LogDebug("[UDP-DIAG] TURN relayed payload of {Len} bytes from {Peer} is not a shape this transport recognises (reason={Code})",
                payload.Length, peer, "DATAGRAM_UNCLASSIFIED");
            return;
        }

        // Recurse through the same dispatcher arm a direct datagram takes: a relayed control
        // packet feeds the same handshake state machine.
        await _dispatcher.DeliverAsync(new PeerDatagram(kind, payload, payload.Length, peer));
    }
    /// <summary>
    /// Also false once the reader has stopped, even while the socket object still exists.
    /// </summary>
    public bool IsAlive => _udpClient != null && !_disposed && Volatile.Read(ref _readerStopped) == 0;
    public void DeactivateForStandby()
    {
        _active = false;
        _peerEndPoint = null;
        _useTurnRelay = false;
        // Timers are disposed and nulled while the socket stays open. ConnectToPeer creates fresh
        // ones on the next attempt.
        _keepaliveTimer?.Dispose();
        _keepaliveTimer = null;
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
        _pings.Reset();
        Volatile.Write(ref _consecutivePingSendFailures, 0);
        _logger.LogDebug("[UDP-DIAG] UDP backend deactivated to standby — socket and pinhole stay alive for the next direct attempt");
    }
    public void ConnectToPeer(IPEndPoint peerEndPoint, bool useTurnRelay = false)
    {
        _peerEndPoint = peerEndPoint;
        _useTurnRelay = useTurnRelay;

        // The peer and relay flag are already stored at this point, but _active stays false.
        if (_dispatcher is null)
        {
            // Without a dispatcher nothing reads the socket, so say so instead of
            // starting a session that can never receive.
            _logger.LogError("ConnectToPeer to {Peer} called on a UDP backend that was never initialised — nothing reads this socket (reason={Code})",
                peerEndPoint, "UDP_SOCKET_ERROR");
            return;
        }

        _cleanupTimer = new System.Threading.Timer(CleanupStaleBuffers, null, CleanupIntervalMs, CleanupIntervalMs);

        // Reset liveness and ingress metering on every new direct attempt.
        Interlocked.Exchange(ref _lastReceivedTick, Environment.TickCount64);
        Interlocked.Exchange(ref _lastResponseTick, Environment.TickCount64);
        // ConnectToPeer fires per direct attempt; reset the ping ledger so the watchdog
        // does not judge this attempt against the prior attempt's pongs.
        _pings.Reset();
        Volatile.Write(ref _consecutivePingSendFailures, 0);
        // NaN marks that this attempt has no sample yet.
        _keepaliveRttMs = double.NaN;
        _keepaliveJitterMs = double.NaN;
        _probeLatency.Reset();
        _keepaliveJitterSampleMs = double.NaN;
        Interlocked.Exchange(ref _mediaIngressBitsPerSecond, 0);
        Interlocked.Exchange(ref _ingressWindowBytes, 0);
        Interlocked.Exchange(ref _ingressWindowStartTick, 0);
        // Byte counters restart on each attempt, so their totals cover only the current one.
        Interlocked.Exchange(ref _bytesReceived, 0);
        Interlocked.Exchange(ref _bytesSent, 0);

        // Started after the liveness ticks are reset, so its first tick measures from this
        // attempt.
        _keepaliveTimer = new System.Threading.Timer(KeepaliveTimerCallback, null, _keepAlive.IntervalMs, _keepAlive.IntervalMs);

        if (useTurnRelay)
        {
            _turnLastPeer = peerEndPoint;

            // A relay session without an allocation, or without a permission for this peer,
            // cannot carry anything; say so rather than fail silently.
            if (_turnRelayEndPoint is null)
                _logger.LogWarning("UDP session handed to the relay with no allocation held: nothing can cross it (reason={Code})",
                    "TURN_ALLOCATION_FAILED");
            else if (!_turnPeers.ContainsKey(peerEndPoint))
                _logger.LogWarning("UDP session adopted relay peer {Peer}, for which this allocation holds no permission — media to it would be framed but not forwarded (reason={Code})",
                    peerEndPoint, "TURN_PERMISSION_FAILED");
            ArmTurnRenewal();
        }

        // Set last: until this line, ProbeAsync still runs probes on this backend.
        _active = true;
        _logger.LogInformation(
            "UDP transport connected to peer {Peer} (turnRelay={Turn}{Framing})",
            peerEndPoint, useTurnRelay, useTurnRelay ? $", framing={FramingName(peerEndPoint)}" : string.Empty);
    }

    /// <summary>
    /// Raised when the peer confirms the path in-band over the active flow.
    /// </summary>
    public event Action? InBandConfirmed;

    /// <summary>
    /// Sends the in-band confirmation to the current peer while a session is active.
    /// </summary>
    public void SendInBandConfirmation()
    {
        var peer = _peerEndPoint;
        // Does nothing without a peer or outside an active session.
        if (peer is null || !_active) return;
        SendControlAsync(UdpWireProtocol.BuildConfirm(), peer, "in-band confirmation");
    }

    private void RaiseInBandConfirmed()
    {
        try
        {
            // A subscriber's exception is logged here and is not rethrown to the caller.
            InBandConfirmed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "In-band confirmation handler threw");
        }
    }

    /// <summary>
    /// Whether an inbound datagram is a probe response: the correlated echo (13 bytes: 0xfe +
    /// 12-byte nonce), the nonce echo (5 bytes: 0xfc + 4-byte nonce), the path-token echo
    /// (1 byte, 0xfc) or a control ACK (1 byte, 0xfe).
    /// </summary>
    private static bool IsProbeResponse(byte[] buffer) => buffer.Length switch
    {
        1 => buffer[0] is UdpWireProtocol.CtrlProbeEcho or UdpWireProtocol.CtrlKeepalivePong,
        UdpWireProtocol.KeepalivePingSize => buffer[0] == UdpWireProtocol.CtrlKeepalivePong, // 5-byte 0xfc nonce echo
        UdpWireProtocol.CorrelatedProbeSize => buffer[0] == UdpWireProtocol.CtrlProbeEcho,
        _ => false,
    };

    /// <summary>
    /// Only control-kind datagrams count, and the length checks use the whole buffer.
    /// </summary>
    private static bool IsProbeEchoDatagram(PeerDatagram d) => d.Kind == DatagramKind.PeerControl && IsProbeResponse(d.Buffer);

    /// <summary>
    /// Whether the backend's socket was bound to an IPv6 address.
    /// </summary>
    public bool Ip6Socket { get; private set; }

    private UdpClient BindHolePunchSocket(bool ipv6)
    {
        if (ipv6)
        {
            // Single-stack AF_INET6 socket: it sends and receives only IPv6, so DualMode is forced off.
            var udpClient6 = new UdpClient(AddressFamily.InterNetworkV6);
            udpClient6.Client.DualMode = false;
            // The IPv6 socket always takes an ephemeral port. The configured punch port applies
            // only to IPv4.
            udpClient6.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
            _logger.LogInformation("[UDP-DIAG] IPv6 hole-punch socket bound to {Local}", udpClient6.Client.LocalEndPoint);
            return udpClient6;
        }

        // Prefer a fixed local port when one is configured.
        // Otherwise (or on a bind failure) fall back to an OS-assigned ephemeral port.
        var startingPort = EffectivePunchPort;
        if (startingPort > 0)
        {
            // The port may be sitting in the idle keeper, and binding it needs the grip released.
            if (WarmStartKeeper.Suspend())
                _logger.LogInformation("[WARM] Punch socket takes local port {Port} back from the idle keeper", startingPort);

            try
            {
                // Binds the IPv4 wildcard address on that port.
                var udpClient = new UdpClient(startingPort);
                _logger.LogInformation("[UDP-DIAG] Hole-punch socket bound to configured local port {Port}", startingPort);
                return udpClient;
            }
            catch (SocketException ex)
            {
                // An explicitly configured port failing is a warning; the warm-start default failing only means this session starts cold.
                if (_holePunch.LocalPortBase > 0)
                    _logger.LogWarning("[UDP-DIAG] Configured punch port {Port} could not be bound ({Code}) — continuing with an ephemeral port", startingPort, ex.SocketErrorCode);
                else
                    _logger.LogInformation("[WARM] Warm-start port {Port} is in use ({Code}) — this session punches from an ephemeral port, so it starts cold", startingPort, ex.SocketErrorCode);
            }
        }

        // Reached when no port is configured, or when the configured one could not be bound.
        return new UdpClient(0);
    }

    /// <summary>
    /// The local port the punch socket will bind before it is bound, so a warm-start candidate
    /// can be published ahead of time. Zero means the socket takes an ephemeral port, and there
    /// is nothing in advance a peer could reach.
    /// </summary>
    private int EffectivePunchPort => !_holePunch.Enabled ? 0
        : _holePunch.LocalPortBase > 0 ? _holePunch.LocalPortBase
        : _holePunch.WarmStartEnabled ? _holePunch.WarmStartPort
        : 0;

    private void ApplyDontFragment(UdpClient socket)
    {
        if (socket.Client.AddressFamily != AddressFamily.InterNetwork)
        {
            // Non-IPv4 sockets are recorded as non-fragmenting without touching the socket option.
            _dontFragment = true; // IPv6 has no on-path fragmentation
            _logger.LogDebug("[UDP-DIAG] IPv6 socket: the stack does not fragment on send, so the capacity probe's silence above the path MTU is a drop and not a local split");
            return;
        }
        try
        {
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
            // Read it back rather than trust the call: on some platforms a set on a datagram socket is ignored.
            var applied = Convert.ToInt32(socket.Client.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment)) != 0;
            _dontFragment = applied;
            if (applied)
            {
                _logger.LogDebug("[UDP-DIAG] DontFragment is set on the media socket: a datagram larger than the path will be refused or dropped, never silently split");
            }
            else
            {
                _logger.LogWarning("[UDP-DIAG] The socket accepted DontFragment but does not report it set — the capacity probe's top rungs may be locally fragmented, so a measured 1500 is only proof about the local adapter");
            }
        }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException or NotSupportedException)
        {
            _dontFragment = false;
            _logger.LogWarning("[UDP-DIAG] This platform refused DontFragment ({Error}) — oversized probes may be fragmented by the local stack, so a recorded capacity is a claim about the adapter, not the path", ex.Message);
        }
    }

    /// <summary>
    /// The punch burst's shape: <c>PacketsPerRound</c> packets, waiting about
    /// <c>PacketSpacingMs</c> between them.
    /// </summary>
    private (int Packets, int Spacing) PunchShape()
        => (Math.Max(1, _holePunch.PacketsPerRound), Math.Max(1, _holePunch.PacketSpacingMs));

    /// <summary>
    /// How long one wait on the sweep's inbox may last before the next packet goes out.
    /// </summary>
    private int PunchWaitMs(int spacing) => JitteredWaitMs(spacing);
    public async Task<IPEndPoint?> ProbeAsync(IPEndPoint endpoint, TimeSpan timeout, CancellationToken cancellationToken = default, long validationDeadlineTick = 0)
    {
        if (_udpClient is null || _dispatcher is null) return null;
        cancellationToken.ThrowIfCancellationRequested();

        // One session, one backend. A second probe running concurrently would put two
        // challenge streams on the socket and let each adopt the other's answer.
        if (_active)
        {
            _logger.LogDebug("[UDP-DIAG] ProbeAsync to {Target} refused — this backend already carries the session", endpoint);
            // A refused probe returns the session's current peer, not null.
            return _peerEndPoint;
        }

        // Reset on every probe and set only when an echo arrived but validation failed. A caller
        // can thus tell an unvalidated path from silence.
        LastProbeFailedValidation = false;
        var localEp = _udpClient.Client.LocalEndPoint as IPEndPoint;
        _logger.LogDebug("[UDP-DIAG] ProbeAsync START: local={Local}, target={Target}, timeout={Timeout}ms, kernelBuffer={Available}bytes", localEp, endpoint, timeout.TotalMilliseconds, _udpClient.Available);

        var probeStopwatch = Stopwatch.StartNew();

        // One burst of correlated probes, then resends until the time budget runs out.
        var deadline = Environment.TickCount64 + Math.Max(1.0, timeout.TotalMilliseconds);
        var attempt = 0;
        IPEndPoint? accepted = null;

        // One nonce for the whole burst: every packet repeats it, so any reply to the burst
        // can be tied to this session's challenge.
        var burstNonce = RandomNumberGenerator.GetBytes(ProbeRunHeaderBytes);
        var request = UdpWireProtocol.BuildCorrelatedProbe(UdpWireProtocol.CtrlProbe, burstNonce);
        var (packets, spacing) = PunchShape();
        var sendFailures = 0;

        // The burst loop never checks the deadline, so even a one-millisecond timeout sends the
        // whole burst. The timeout only bounds the retry phase.
        for (var burst = 0; burst < packets && accepted is null; burst++)
        {
            attempt++;
            // Only the first burst packet restarts the stopwatch, so a reply to packet three is
            // timed from packet one's send. In the retry loop, each resend restarts it instead.
            if (burst == 0) probeStopwatch.Restart();

            // The answer is awaited on the dispatcher's inbox, armed before the send so a fast
            // reply cannot slip past.
            var waitForReply = _dispatcher.WaitForAsync(
                IsProbeEchoDatagram,
                TimeSpan.FromMilliseconds(PunchWaitMs(spacing)),
                $"probe #{attempt}", cancellationToken);

            if (!await TrySendProbeAsync(endpoint, request, attempt, "probe", cancellationToken).ConfigureAwait(false))
            {
                // A socket-level fault is not a property of the endpoint. Hammering it for the
                // whole budget buys nothing and delays the fallback.
                if (!ProbeRetryPolicy.ShouldContinueAfterSendFailure(++sendFailures)) break;
                continue;
            }
            sendFailures = 0;
            if (await waitForReply.ConfigureAwait(false) is { } reply)
            {
                ProbeRtt = probeStopwatch.Elapsed;
                _probeLatency.Observe(probeStopwatch.Elapsed.TotalMilliseconds);
                accepted = AcceptProbeResponse(endpoint, reply.Source, attempt);
            }
        }

        // The retry loop waits before it sends, so a late answer to the last burst packet is still
        // caught before the first resend. The deadline is checked only here, so the final wait can
        // run past it.
        while (accepted is null && Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A retry is a resend of the same nonce; wait for an answer before sending again.
            var waitForReply = _dispatcher.WaitForAsync(
                IsProbeEchoDatagram,
                TimeSpan.FromMilliseconds(ProbeRetryPolicy.NextRetryWaitMs()),
                "probe retry", cancellationToken);

            if (await waitForReply.ConfigureAwait(false) is { } reply)
            {
                ProbeRtt = probeStopwatch.Elapsed;
                _probeLatency.Observe(probeStopwatch.Elapsed.TotalMilliseconds);
                accepted = AcceptProbeResponse(endpoint, reply.Source, attempt);
                break;
            }

            attempt++;
            probeStopwatch.Restart();
            if (!await TrySendProbeAsync(endpoint, request, attempt, "resend", cancellationToken).ConfigureAwait(false))
            {
                if (!ProbeRetryPolicy.ShouldContinueAfterSendFailure(++sendFailures)) break;
                continue;
            }
            sendFailures = 0;
        }

        if (accepted is null)
            _logger.LogDebug("[UDP-DIAG] ProbeAsync TIMEOUT after {Attempts} attempts to {Target} (reason={Code})", attempt, endpoint, "UDP_PROBE_FAILED");

        if (accepted is not null)
        {
            // An echo alone does not prove the path carries media; unless validation is
            // turned off, the path must also pass bidirectional validation.
            NoteLocalPathToken(burstNonce);
            if (!_probe.BidirectionalValidation)
            {
                // The operator asked for the move on the accepted response alone.
                _logger.LogInformation("UDP path {Endpoint} accepted on its probe echo — bidirectional validation is off by request", accepted);
                return accepted;
            }
            if (await ValidateMediaPathAsync(accepted, viaRelay: false, cancellationToken, validationDeadlineTick, ProbeRtt?.TotalMilliseconds ?? double.NaN).ConfigureAwait(false))
            {
                // Evidence in the log: what passed, and with which burst settings.
                _logger.LogInformation(
                    "UDP path {Endpoint} passed {Samples} consecutive validation sample(s) — usable for video (burst={Burst}x{Size}B need={Need})",
                    accepted, LastValidation?.ConsecutivePasses ?? 1,
                    _probe.BurstPacketCount, _probe.BurstPacketSize, _probe.BurstRequiredEchoes);
                return accepted;
            }

            LastProbeFailedValidation = true;
            _logger.LogWarning(
                "UDP path {Endpoint} answered probes but failed validation — not usable for video (reason={Reason}, samples={Samples}, code={Code})",
                accepted, LastValidation?.Reason ?? "unknown", LastValidation?.DescribeSamples() ?? "none",
                "UDP_BIDIRECTIONAL_VALIDATION_FAILED");
            return null;
        }

        return null;
    }

    /// <summary>
    /// Send one correlated probe. A socket-level fault here is absorbed: the caller's timed
    /// window is the protocol and the next retry hits the same condition, so an exception
    /// escaping the whole direct attempt — and skipping the TURN fallback — would be
    /// strictly worse.
    /// </summary>
    private async Task<bool> TrySendProbeAsync(IPEndPoint endpoint, byte[] packet, int attempt, string what, CancellationToken cancellationToken)
    {
        // Cancellation during the send is caught too and counts as a send failure. It surfaces
        // from the retry loop's own check, provided that loop is entered before the deadline.
        try
        {
            await _udpClient!.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("[UDP-DIAG] Correlated probe #{Attempt} ({What}) sent to {Target}", attempt, what, endpoint);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[UDP-DIAG] Probe #{Attempt} could not be sent to {Target} ({Error}) — the local socket refused it (reason={Code})",
                attempt, endpoint, ex.Message, "UDP_SOCKET_ERROR");
            return false;
        }
    }
}
