using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// TURN client over a <b>stream</b> — TCP, or TLS (<c>turns:</c>) — in
/// <b>RFC 6062 framing</b>: messages are self-delimiting, carried directly
/// on the connection rather than inside UDP datagrams. One client owns one
/// connection and therefore <b>one</b> allocation — register a client per
/// path that needs one.
/// <para>
/// The signalling half reuses SIPSorcery's STUN/TURN primitives — same
/// builder, same long-term-credential key derivation, same <c>401</c>
/// challenge exchange. What changes is framing (<see cref="TurnStreamFramer"/>
/// in place of datagrams). The Allocate request carries
/// <c>REQUESTED-TRANSPORT</c> for UDP.
/// </para>
/// </summary>
/// <param name="stepTimeout">
/// Bounds each exchange and each write. Over TLS the <i>first</i> one is slow:
/// it begins with a handshake, so the caller must budget for that, not for a
/// UDP answer.
/// </param>
public sealed class TurnStreamClient : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly TurnEndpoint _endpoint;
    private readonly string _username;
    private readonly string _credential;
    private readonly TimeSpan _stepTimeout;

    private TcpClient? _tcp;
    /// <summary>The connection as handed to the framer — the raw socket stream, or the
    /// <see cref="SslStream"/> wrapped around it for a <c>turns:</c> endpoint. Everything in
    /// this class reads and writes through here, which is what makes TLS a drop-in.</summary>
    private Stream? _stream;
    private CancellationTokenSource? _lifecycle;
    private Task? _readLoop;

    /// <summary>
    /// Realm, nonce and key are set only by AbsorbChallenge, and every signed request reuses them
    /// until the next challenge.
    /// </summary>
    private string? _nonce;
    private string? _realm;
    private byte[]? _key;

    /// <summary>
    /// One framer per connection, fed only by the read loop; it carries partial messages from one
    /// read to the next.
    /// </summary>
    private readonly TurnStreamFramer _framer = new();
    /// <summary>
    /// Keyed by the transaction id's hex form. The <b>reader</b> owns this:
    /// it completes the entry for a frame's transaction, so responses
    /// correlate by id rather than by arrival order — this connection can
    /// carry requests and indications in any interleaving, and it also
    /// carries Data indications, which have no request at all to correlate
    /// with and must never complete one by accident.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _pending = new();

    /// <summary>RFC 5766 §6. Always UDP — the property this client's RELAYED ADDRESS rests on.</summary>
    private static readonly byte[] RequestedTransportUdp = [17, 0, 0, 0];

    public TurnStreamClient(
        ILogger logger,
        TurnEndpoint endpoint,
        string username,
        string credential,
        TimeSpan stepTimeout,
        Func<X509Certificate, X509Chain?, SslPolicyErrors, bool>? remoteCertificateValidator = null)
    {
        _logger = logger;
        _endpoint = endpoint;
        _username = username;
        _credential = credential;
        _stepTimeout = stepTimeout;
        RemoteCertificateValidator = remoteCertificateValidator;
    }

    /// <summary>
    /// The test seam for the TLS handshake. A test can answer with a certificate
    /// whose chain does not resolve to a trusted root and pin that failure to
    /// <i>the certificate</i>, rather than to the network.
    /// <para>
    /// Left <c>null</c>, no callback is supplied, so chain and host checking stay on.
    /// </para>
    /// </summary>
    public Func<X509Certificate, X509Chain?, SslPolicyErrors, bool>? RemoteCertificateValidator { get; }

    /// <summary>
    /// True when this client speaks TLS — a <c>turns:</c> endpoint.
    /// </summary>
    public bool IsSecure => _endpoint.IsSecure;

    /// <summary>
    /// Requires both an assigned stream and a socket that last reported itself connected.
    /// </summary>
    public bool IsConnected => _stream != null && _tcp?.Connected == true;

    /// <summary>
    /// The <b>relayed transport address</b> the server allocated — the real
    /// return path through it — or <c>null</c> until <see cref="AllocateAsync"/>
    /// succeeds. This is what a TURN-relay candidate advertises: traffic to it
    /// is forwarded by the TURN server.
    /// </summary>
    public IPEndPoint? RelayEndPoint { get; private set; }

    /// <summary>The server-reflexive address the server saw our allocation traffic arrive from. Diagnostic, not used for media.</summary>
    public IPEndPoint? MappedEndPoint { get; private set; }

    /// <summary>Granted lifetime in seconds; the caller is responsible for refreshing before expiry.</summary>
    public uint LifetimeSeconds { get; private set; }

    /// <summary>True once the connection owns an allocation.</summary>
    public bool IsAllocated => RelayEndPoint != null;

    /// <summary>
    /// Why the last exchange failed, as a <c>TURN_…</c> code. <see cref="ConnectAsync"/>
    /// deliberately does <b>not</b> set this: it throws to its caller instead, because a
    /// connection that cannot be made is not an exchange that was refused.
    /// </summary>
    public string? LastFailureCode { get; private set; }

    /// <summary>Human-readable cause of the last failure; safe to show. The <b>code</b> is <see cref="LastFailureCode"/>.</summary>
    public string? LastFailure { get; private set; }

    /// <summary>
    /// Incoming application payload delivered as <b>Data indications</b>. The
    /// server forwards it over this same connection rather than delivering it
    /// to a local UDP port. Runs on the read loop — handlers must not block.
    /// </summary>
    public event Action<IPEndPoint, byte[]>? OnData;

    /// <summary>Diagnostic count of Data indications received on this allocation.</summary>
    public long DataIndications { get; private set; }

    /// <summary>
    /// Opens the connection — wrapped in TLS for a <c>turns:</c> endpoint — and
    /// starts the read loop that serves both responses and incoming Data indications.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Returning early keeps a second read loop from ever starting on the same stream.
        if (IsConnected)
        {
            _logger.LogDebug("[TURN] ConnectAsync on a connection already open; ignoring");
            return;
        }

        _logger.LogDebug(
            "[TURN] Connecting (TCP) to {Host}:{Port}", _endpoint.Host, _endpoint.Port);

        // The client is assigned before the try so that the catch can dispose it when connect or
        // handshake fails.
        _tcp = new TcpClient();
        try
        {
            await _tcp.ConnectAsync(_endpoint.Host, _endpoint.Port, ct).ConfigureAwait(false);
            _stream = _tcp.GetStream();

            if (_endpoint.IsSecure)
            {
                // With leaveInnerStreamOpen false, disposing the TLS stream also closes the socket
                // stream.
                var tls = new SslStream(_stream, leaveInnerStreamOpen: false);
                var options = new SslClientAuthenticationOptions
                {
                    // TURN rides on TLS; the registered ALPN for it (RFC 7443)
                    // is "stun.turn". Some servers accept the handshake without
                    // one, so this is offered rather than treated as mandatory.
                    ApplicationProtocols = [new SslApplicationProtocol("stun.turn")],
                    // Named for what it is: the public hostname TURN-over-TLS
                    // must be served under (RFC 7443 §4). A server that sends
                    // a certificate for that name is accepted; one that sends
                    // a certificate for anything else fails the handshake.
                    TargetHost = _endpoint.Host,
                };

                // The default — no callback at all — is chain validation plus host-name
                // checking against TargetHost, and is what production runs. A test that
                // needs an untrusted certificate to *fail for the right reason*, and a
                // deployment that needs to pin one, assign this; when it is unset nothing
                // is weakened, because no callback is supplied.
                if (RemoteCertificateValidator is { } validator)
                {
                    // The callback is only attached when a validator was supplied; certificate is
                    // passed as non-null.
                    options.RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
                        validator(cert!, chain, errors);
                }

                await tls.AuthenticateAsClientAsync(options, ct).ConfigureAwait(false);
                // The field switches to the TLS stream only after the handshake succeeds. On
                // failure, the catch disposes the plain stream still held here.
                _stream = tls;
                _logger.LogDebug("[TURN] TLS established (turns) to {Host}:{Port}", _endpoint.Host, _endpoint.Port);
            }
            else
            {
                _logger.LogDebug(
                    "[TURN] Plain TCP (turn:) to {Host}:{Port}; {Reason}",
                    _endpoint.Host, _endpoint.Port, TurnEndpoint.TransportRule);
            }
        }
        catch
        {
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
            // Both fields are nulled so IsConnected reads false and a later ConnectAsync can retry
            // from scratch.
            _stream = null;
            _tcp = null;
            throw;
        }

        // The reader, not AllocateAsync, owns the stream: Data indications must
        // be read continuously from the moment the allocation exists.
        _lifecycle = new CancellationTokenSource();
        // The read loop is started with CancellationToken.None so it always begins; only the
        // lifecycle token stops it.
        _readLoop = Task.Run(() => ReadLoopAsync(_lifecycle.Token), CancellationToken.None);
    }

    /// <summary>
    /// Performs the Allocate exchange on the open stream: an unauthenticated
    /// request first and, on a <c>401</c> or <c>438</c> challenge, the same
    /// request signed with the long-term credential key derived from the
    /// challenge's realm and nonce. Both carry <c>REQUESTED-TRANSPORT</c> for UDP.
    /// </summary>
    /// <returns>True if the server granted an allocation.</returns>
    public async Task<bool> AllocateAsync(CancellationToken ct = default)
    {
        // Returns false without recording a failure code, since no exchange took place.
        if (!IsConnected)
        {
            return false;
        }

        // Sent with no MESSAGE-INTEGRITY: there is no key to sign with, not yet.
        var challenge = await AskAsync(
            STUNMessageTypesEnum.Allocate, signed: false,
            m => m.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.RequestedTransport, RequestedTransportUdp)),
            "unauthenticated Allocate", ct).ConfigureAwait(false);
        if (challenge is null)
        {
            return false;
        }

        STUNMessage? answer;
        // A success on the unauthenticated request is taken as the answer directly, with no key
        // derived.
        if (challenge.Header.MessageType == STUNMessageTypesEnum.AllocateErrorResponse)
        {
            // Only a 401 or 438 challenge is answered with a signed request; any
            // other refusal ends the exchange.
            var code = ErrorCode(challenge);
            // 401 is Unauthorized and 438 is Stale Nonce; both carry the realm and nonce needed to
            // sign.
            if (code is not (401 or 438))
            {
                Fail("TURN_ALLOCATION_FAILED", $"Allocate refused with {code} {ErrorReason(challenge) ?? "(no reason attribute)"}");
                _logger.LogWarning(
                    "[TURN] Allocate refused: {Code} {Reason} (reason={Diag})",
                    code, ErrorReason(challenge) ?? "no reason given", LastFailureCode);
                return false;
            }

            if (!AbsorbChallenge(challenge))
            {
                return false;
            }

            if (_key is null)
            {
                return false;
            }

            // The signed retry gets a fresh transaction id. A second 401 or 438 is not answered
            // again; it falls through to the failure branch below.
            answer = await AskAsync(
                STUNMessageTypesEnum.Allocate, signed: true,
                m => m.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.RequestedTransport, RequestedTransportUdp)),
                "Allocate", ct).ConfigureAwait(false);
        }
        else
        {
            answer = challenge;
        }

        if (answer is null)
        {
            return false;
        }

        if (answer.Header.MessageType != STUNMessageTypesEnum.AllocateSuccessResponse)
        {
            var code = ErrorCode(answer);
            // A readable ERROR-CODE after the signed request is classed as an authentication
            // failure. No code at all, reported as 0, is classed as an allocation failure.
            var fail = code == 0 ? "TURN_ALLOCATION_FAILED" : "TURN_AUTH_FAILED";
            Fail(fail, $"Allocate answered {code} {ErrorReason(answer) ?? "(no reason attribute)"}");
            _logger.LogWarning(
                "[TURN] Allocate failed after authenticating: {Code} {Reason} (reason={Diag})",
                code == 0 ? "no success response" : code.ToString(), ErrorReason(answer) ?? "no reason given", LastFailureCode);

            return false;
        }

        // XOR addresses are decoded against this response's own transaction id, not the request's.
        var transactionId = answer.Header.TransactionId ?? [];
        var relay = UdpWireProtocol.ReadXorAddress(Value(answer, STUNAttributeTypesEnum.XORRelayedAddress), transactionId);
        if (relay is null)
        {
            Fail("TURN_ALLOCATION_FAILED", "the success response carries no decodable XOR-RELAYED-ADDRESS");
            return false;
        }

        // Only the relayed address is required. Mapped address and lifetime are read as given,
        // even when the attribute is absent.
        RelayEndPoint = relay;
        MappedEndPoint = UdpWireProtocol.ReadXorAddress(Value(answer, STUNAttributeTypesEnum.XORMappedAddress), transactionId);
        LifetimeSeconds = UdpWireProtocol.ReadLifetime(Value(answer, STUNAttributeTypesEnum.Lifetime));
        // A success clears any earlier failure code and text.
        Fail(null, null);

        _logger.LogInformation(
            "[TURN] Allocation over {Transport}: relay={Relay}, mapped={Mapped}, lifetime={Lifetime}s",
            TurnEndpoint.TransportName(_endpoint.Transport), relay, MappedEndPoint, LifetimeSeconds);
        return true;
    }

    /// <summary>
    /// Grants inbound traffic from <paramref name="peer"/> to the relay.
    /// Without a CreatePermission, the server drops everything arriving
    /// at the relayed transport address.
    /// </summary>
    public async Task<bool> CreatePermissionAsync(IPEndPoint peer, CancellationToken ct = default)
    {
        // Returns false without recording a failure code when there is no allocation.
        if (!IsAllocated)
        {
            return false;
        }

        var answer = await AskAsync(
            STUNMessageTypesEnum.CreatePermission, signed: true,
            message =>
            {
                // AskAsync has already set the transaction id, so the peer address is XOR-encoded
                // against the id actually sent.
                var txid = message.Header.TransactionId ?? [];
                message.Attributes.Add(new STUNAttribute(
                    STUNAttributeTypesEnum.XORPeerAddress, UdpWireProtocol.BuildXorAddress(peer, txid)));
            },
            "CreatePermission", ct).ConfigureAwait(false);

        if (answer?.Header.MessageType == STUNMessageTypesEnum.CreatePermissionSuccessResponse)
        {
            _logger.LogInformation("[TURN] Permission granted for {Peer} at the relay", peer);
            return true;
        }

        // No response is reported as code 0.
        var code = answer is null ? 0 : ErrorCode(answer);
        Fail("TURN_PERMISSION_FAILED", $"CreatePermission for {peer} answered {code} {(answer is null ? "(no response)" : ErrorReason(answer) ?? "")}".Trim());
        _logger.LogWarning(
            "[TURN] CreatePermission for {Peer} failed: {Detail} (reason={Diag})",
            peer, LastFailure, LastFailureCode);
        return false;
    }

    /// <summary>
    /// Sends an application payload to <paramref name="peer"/> through the relay.
    /// </summary>
    public async Task SendAsync(IPEndPoint peer, byte[] payload, CancellationToken ct = default)
    {
        if (!IsAllocated)
        {
            throw new InvalidOperationException("TURN: no allocation to send through");
        }

        if (!IsConnected)
        {
            throw new InvalidOperationException("TURN: the stream is not connected");
        }

        // A Send indication bypasses AskAsync. It has no pending entry, no response is awaited,
        // and it carries no MESSAGE-INTEGRITY.
        var message = new STUNMessage(STUNMessageTypesEnum.SendIndication);
        // Each indication gets its own id, and the peer address is XOR-encoded against it.
        var transactionId = UdpWireProtocol.NewTransactionId();
        message.Header.TransactionId = transactionId;
        // Indications are unanswered and unauthenticated: there is no response
        // on which to earn a nonce.
        message.Attributes.Add(new STUNAttribute(
            STUNAttributeTypesEnum.XORPeerAddress, UdpWireProtocol.BuildXorAddress(peer, transactionId)));
        message.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.Data, payload));

        var bytes = message.ToByteBuffer(null, true);
        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException("TURN: the Send indication did not serialize");
        }

        await WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the allocation with the requested lifetime.
    /// <para>
    /// A <c>false</c> return — an error response or silence — means there is no
    /// confirmed allocation, and its caller must act on it.
    /// </para>
    /// </summary>
    public async Task<bool> RefreshAsync(uint lifetimeSeconds, CancellationToken ct = default)
    {
        // Refresh is always signed, so it needs the key derived from an absorbed challenge; an
        // allocation granted without one cannot be refreshed here.
        if (!IsAllocated || _key is null)
        {
            return false;
        }

        var answer = await AskAsync(
            STUNMessageTypesEnum.Refresh, signed: true,
            message => message.Attributes.Add(new STUNAttribute(
                STUNAttributeTypesEnum.Lifetime, UdpWireProtocol.UInt32Value(lifetimeSeconds))),
            "Refresh", ct).ConfigureAwait(false);

        if (answer?.Header.MessageType == STUNMessageTypesEnum.RefreshSuccessResponse)
        {
            // The granted lifetime replaces the stored one; the server may grant less than
            // requested.
            LifetimeSeconds = UdpWireProtocol.ReadLifetime(Value(answer, STUNAttributeTypesEnum.Lifetime));
            return true;
        }

        // Either an error response or silence: both mean there is no confirmed allocation.
        var code = answer is null ? 0 : ErrorCode(answer);
        Fail("TURN_ALLOCATION_FAILED", $"Refresh answered {code}");
        return false;
    }

    /// <summary>
    /// Writes one request and waits for the response the read loop completes
    /// for it. Returns null when no response arrives within the step timeout;
    /// <b>cancellation is never swallowed</b>, so a caller tearing the session
    /// down does not block for the full timeout.
    /// </summary>
    private async Task<STUNMessage?> AskAsync(
        STUNMessageTypesEnum type,
        bool signed,
        Action<STUNMessage> decorate,
        string what,
        CancellationToken ct)
    {
        var message = new STUNMessage(type);
        if (signed)
        {
            // Always present once there is a key, even if the server only wanted
            // USERNAME: RFC 8489 §9.2.5 tolerates unused attributes, and omitting
            // NONCE or REALM produces a 400 where a 401 would have carried one.
            if (!string.IsNullOrEmpty(_username))
            {
                message.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.Username, Encoding.UTF8.GetBytes(_username)));
            }

            if (!string.IsNullOrEmpty(_nonce))
            {
                message.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.Nonce, Encoding.UTF8.GetBytes(_nonce)));
            }

            if (!string.IsNullOrEmpty(_realm))
            {
                message.Attributes.Add(new STUNAttribute(STUNAttributeTypesEnum.Realm, Encoding.UTF8.GetBytes(_realm)));
            }
        }

        // The transaction id is set before decorate runs, because XOR-encoded attributes such as
        // XOR-PEER-ADDRESS are built from it.
        var txid = UdpWireProtocol.NewTransactionId();
        message.Header.TransactionId = txid;
        decorate(message);

        byte[]? bytes;
        try
        {
            // SIPSorcery appends MESSAGE-INTEGRITY and FINGERPRINT on the way out;
            // there is no key to sign with until the first 401 has been absorbed.
            bytes = message.ToByteBuffer(signed ? _key : null, true);
        }
        catch (Exception ex)
        {
            Fail("TURN_ALLOCATION_FAILED", $"{what}: the request did not serialize ({ex.Message})");
            return null;
        }

        if (bytes is null || bytes.Length == 0)
        {
            Fail("TURN_ALLOCATION_FAILED", $"{what}: the request did not serialize");
            return null;
        }

        // The key is the uppercase hex of the 12-byte transaction id, the same form Dispatch
        // computes, so a response finds its waiter only if both sides use Convert.ToHexString.
        var key = Convert.ToHexString(txid);
        // Continuations run asynchronously so that TrySetResult in Dispatch does not resume this
        // method inline on the read loop, which would stall reading until the caller's next await.
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the request is written; a response that arrives before
        // the write completes still finds its entry.
        if (!_pending.TryAdd(key, completion))
        {
            // A collision is a transaction id rejection waiting to happen;
            // say so rather than overwriting the slot and losing an answer.
            Fail("TURN_ALLOCATION_FAILED", $"{what}: a transaction id collided");
            return null;
        }

        try
        {
            await WriteAsync(bytes, ct).ConfigureAwait(false);

            // Only the step timeout becomes a null result. Caller cancellation propagates, and so
            // does a waiter cancelled when the read loop exits, because neither is a
            // TimeoutException.
            var raw = await completion.Task.WaitAsync(_stepTimeout, ct).ConfigureAwait(false);
            return STUNMessage.ParseSTUNMessage(raw, raw.Length);
        }
        catch (TimeoutException)
        {
            Fail("TURN_ALLOCATION_FAILED", $"{what}: no answer within {_stepTimeout.TotalMilliseconds:0}ms");
            _logger.LogWarning(
                "[TURN] {Step} timed out after {Timeout}ms (reason={Diag})",
                what, _stepTimeout.TotalMilliseconds, LastFailureCode);
            return null;
        }
        finally
        {
            // This runs on every exit, including timeout and cancellation. A late response then
            // finds no entry in Dispatch and is dropped. Removing an entry Dispatch already
            // removed does nothing.
            _pending.TryRemove(key, out _);
        }
    }

    private async Task WriteAsync(byte[] bytes, CancellationToken ct)
    {
        var stream = _stream ?? throw new InvalidOperationException("TURN: the stream is not connected");

        using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A write that runs out the step timeout throws OperationCanceledException, not
        // TimeoutException, so it propagates out of AskAsync rather than becoming a null result.
        writeCts.CancelAfter(_stepTimeout);
        await stream.WriteAsync(bytes, writeCts.Token).ConfigureAwait(false);
        await stream.FlushAsync(writeCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The single reader. Owns the stream from the moment the connection
    /// exists: decodes frames, completes pending transactions by id, and
    /// dispatches Data indications.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // Frames are reassembled by the framer across reads, so this size only bounds how much one
        // read takes, not how large a message may be.
        var buffer = new byte[16 * 1024];
        var messages = new List<byte[]>(4);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ConnectAsync assigns the final stream, TLS or plain, before starting this loop.
                var read = await _stream!.ReadAsync(buffer, ct).ConfigureAwait(false);

                // A clean end of stream.
                if (read <= 0)
                {
                    break;
                }

                // The list is reused across reads and holds only the messages completed by this
                // read.
                messages.Clear();
                if (!_framer.TryFeed(buffer.AsSpan(0, read), messages, out var error))
                {
                    // Once the stream stops being valid there is no
                    // resynchronizing it, and continuing to read would only invite
                    // the server to answer garbage.
                    Fail("TURN_DATA_FAILED", $"the stream stopped being a valid TURN stream ({error})");
                    _logger.LogWarning(
                        "[TURN] Closing the stream: {Error} (reason={Diag})", error, LastFailureCode);
                    break;
                }

                foreach (var message in messages)
                {
                    // Dispatch runs on this loop, so frames are handled strictly in arrival order.
                    Dispatch(message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Teardown in progress: do not record a failure.
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[TURN] The stream read loop ended (reason={Diag})", "TURN_DATA_FAILED");
            }
        }
        finally
        {
            // Releases every waiter now rather than leaving them to burn their
            // step timeout against a dead stream.
            foreach (var kvp in _pending)
            {
                // Cancelling wakes every AskAsync still waiting, and each one throws instead of
                // waiting out its timeout.
                kvp.Value.TrySetCanceled();
            }

            // When the loop ends on its own rather than through teardown, the connection is closed
            // here so IsConnected reads false and a later ConnectAsync can start over.
            if (!ct.IsCancellationRequested)
            {
                try { _stream?.Dispose(); } catch { }
                try { _tcp?.Dispose(); } catch { }
                _stream = null;
                _tcp = null;
            }
        }
    }

    private void Dispatch(byte[] raw)
    {
        STUNMessage? message;
        try
        {
            // A frame that fails to parse is dropped without ending the loop; only a framing error
            // ends it.
            message = STUNMessage.ParseSTUNMessage(raw, raw.Length);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[TURN] Dropped a frame that is not STUN");
            return;
        }

        if (message is null)
        {
            return;
        }

        // Data indications never touch the pending table, so they cannot complete a request.
        if (message.Header.MessageType == STUNMessageTypesEnum.DataIndication)
        {
            var txid = message.Header.TransactionId ?? [];
            var peer = UdpWireProtocol.ReadXorAddress(Value(message, STUNAttributeTypesEnum.XORPeerAddress), txid);
            var payload = Value(message, STUNAttributeTypesEnum.Data);
            if (peer is null || payload is null)
            {
                _logger.LogDebug("[TURN] Data indication without a usable peer or payload");
                return;
            }

            // Counted only for indications with both a peer and a payload, and written only from
            // the read loop.
            DataIndications++;
            try
            {
                // A throwing handler is logged and the loop keeps reading.
                OnData?.Invoke(peer, payload);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[TURN] The data handler threw");
            }

            return;
        }

        // Everything else is a response to a request, matched by transaction id.
        var transactionId = message.Header.TransactionId;
        if (transactionId is null)
        {
            return;
        }

        // A response whose waiter already timed out or was never registered is silently dropped.
        if (_pending.TryRemove(Convert.ToHexString(transactionId), out var pending))
        {
            pending.TrySetResult(raw);
        }
    }

    /// <summary>Adopts the realm and nonce, derives the key. Returns false when there is nothing usable to derive it from.</summary>
    private bool AbsorbChallenge(STUNMessage challenge)
    {
        var nonce = Text(challenge, STUNAttributeTypesEnum.Nonce);
        var realm = Text(challenge, STUNAttributeTypesEnum.Realm);
        if (string.IsNullOrEmpty(nonce))
        {
            // A 401 with no nonce is a server that will not authenticate this
            // client at all. Carrying on could only produce another 401.
            Fail("TURN_AUTH_FAILED", "the challenge carried no nonce to authenticate against");
            _logger.LogWarning(
                "[TURN] 401 without a nonce — no credentialed request could ever be signed (reason={Diag})", LastFailureCode);
            return false;
        }

        _nonce = nonce;
        // A challenge without REALM keeps the realm from an earlier one, so a 438 can be answered
        // with the realm learned from the first 401.
        if (!string.IsNullOrEmpty(realm))
        {
            _realm = realm;
        }

        // This is the long-term credential key, MD5 over "username:realm:credential". For username
        // "u", realm "r" and credential "p", it is the 16-byte MD5 of "u:r:p". With no realm there
        // is nothing to derive.
        _key = string.IsNullOrEmpty(_realm)
            ? null
            : MD5.HashData(Encoding.UTF8.GetBytes($"{_username}:{_realm}:{_credential}"));

        if (_key is null)
        {
            Fail("TURN_AUTH_FAILED", "the challenge carried no realm, so the credential key cannot be derived");
            return false;
        }

        _logger.LogDebug("[TURN] Challenge absorbed (realm={Realm}, nonceLength={Length})", _realm, nonce.Length);
        return true;
    }

    private void Fail(string? code, string? detail)
    {
        LastFailureCode = code;
        LastFailure = detail;
    }

    private static byte[]? Value(STUNMessage message, STUNAttributeTypesEnum type) =>
        message.Attributes.FirstOrDefault(a => a.AttributeType == type)?.Value;

    private static string? Text(STUNMessage message, STUNAttributeTypesEnum type)
    {
        var value = Value(message, type);
        return value is { Length: > 0 } ? Encoding.UTF8.GetString(value) : null;
    }

    /// <summary>The three-digit code of an ERROR-CODE attribute, or 0 if it cannot be read.</summary>
    private static int ErrorCode(STUNMessage message)
    {
        var value = Value(message, STUNAttributeTypesEnum.ErrorCode);
        if (value is null || value.Length < 4)
        {
            return 0;
        }

        // ERROR-CODE holds the hundreds digit in the low 3 bits of byte 2 and the remainder in
        // byte 3. Bytes 0x04 and 0x01 give 4 * 100 + 1 = 401.
        return (value[2] & 0x07) * 100 + (value[3] & 0xFF);
    }

    private static string? ErrorReason(STUNMessage message)
    {
        var value = Value(message, STUNAttributeTypesEnum.ErrorCode);
        // The reason phrase is the UTF-8 text after the 4-byte class and number prefix.
        return value is { Length: > 4 } ? Encoding.UTF8.GetString(value, 4, value.Length - 4) : null;
    }

    public async ValueTask DisposeAsync()
    {
        // The catch also covers a second DisposeAsync, when the source has already been disposed.
        try { _lifecycle?.Cancel(); }
        catch { /* already disposed */ }

        if (_readLoop != null)
        {
            // The wait is bounded at 2 seconds. If the loop has not finished by then, disposing
            // the stream below ends its pending read.
            try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* it was cancelled, or never started */ }
        }

        // Disposing the SslStream also disposes the network stream beneath it, since it was
        // created with leaveInnerStreamOpen false.
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _lifecycle?.Dispose();
        // Nulling both makes IsConnected false and lets ConnectAsync start over.
        _stream = null;
        _tcp = null;
    }
}
