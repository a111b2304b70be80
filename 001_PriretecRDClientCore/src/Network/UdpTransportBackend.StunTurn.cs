using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// UDP transport backend with STUN reflexive endpoint discovery
/// and a TURN relay allocation path when configured.
/// </summary>
public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    private const int ReflexiveHistoryLength = 3;

    /// <summary>
    /// Keeps up to three distinct reflexive endpoints for the current local port, newest first. For
    /// example, history [A,B,C] with B arriving becomes [B,A,C], and then D arriving gives [D,B,A],
    /// dropping C.
    /// </summary>
    private void RememberReflexiveEndPoint(IPEndPoint endpoint)
    {
        var port = LocalEndPoint?.Port ?? 0;
        // The history belongs to one local port. When the socket is rebound, or none is bound
        // (port 0), the earlier mappings are dropped.
        if (port != _reflexiveHistoryPort)
        {
            _reflexiveHistory.Clear();
            _reflexiveHistoryPort = port;
        }

        // A repeated endpoint is moved to the front rather than listed twice.
        _reflexiveHistory.RemoveAll(e => e.Equals(endpoint));
        _reflexiveHistory.Insert(0, endpoint);
        if (_reflexiveHistory.Count > ReflexiveHistoryLength)
        {
            _reflexiveHistory.RemoveAt(_reflexiveHistory.Count - 1);
        }
    }

    /// <summary>
    /// Returns null on timeout, on a mismatched transaction id and on any exception, so the caller
    /// cannot tell these apart.
    /// </summary>
    private async Task<StunReply?> AskStunOnceAsync(IPEndPoint server, int timeoutMs, CancellationToken ct)
    {
        try
        {
            var stunRequest = new STUNMessage(STUNMessageTypesEnum.BindingRequest);
            var stunBytes = stunRequest.ToByteBuffer(null, false);
            // The transaction id is read from the bytes exactly as they were sent, never re-derived from a parse
            // that could normalise it.
            var requestId = UdpWireProtocol.TransactionIdOfSent(stunBytes);
            // The waiter is filed before the request leaves, so an answer faster than the send's return is not lost.
            var answer = _dispatcher!.Router.WaitForAsync(
                requestId, TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs)), server, "STUN binding", default, true);
            await _udpClient!.SendAsync(stunBytes, stunBytes.Length, server).ConfigureAwait(false);

            var response = await answer.ConfigureAwait(false);
            if (response is null)
            {
                return null;
            }

            // A reply has to echo the transaction it answers. The tag is compared before the reply is parsed, on
            // the actual bytes, so the comparison proves what the wire says.
            var echoedId = UdpWireProtocol.TransactionId(response.Value.Buffer);
            if (!echoedId.AsSpan().SequenceEqual(requestId))
            {
                var diverted = Interlocked.Increment(ref _stunTransactionMismatches);
                // Logs the first three mismatches, then every 50th (50, 100, …). The counter
                // itself counts every one.
                if (diverted <= 3 || diverted % 50 == 0)
                {
                    _logger.LogWarning(
                        "[UDP] Discarded a STUN datagram from {Server}: the transaction id it carries is not the one this request was sent with (count={Count}, reason={Code})",
                        server, diverted, "STUN_TRANSACTION_MISMATCH");
                }

                return null;
            }

            var parsedStunResponse = STUNMessage.ParseSTUNMessage(response.Value.Buffer, response.Value.Length);
            var mappedAttribute = parsedStunResponse?.Attributes.FirstOrDefault(a =>
                a.AttributeType == STUNAttributeTypesEnum.XORMappedAddress);
            var mappedValue = mappedAttribute?.Value;
            // Both readings of the same bytes are carried: the one keyed by this request's transaction id, and the
            // one read without it.
            var endpoint = UdpWireProtocol.ReadXorAddress(mappedValue, requestId);
            var bindingEcho = UdpWireProtocol.ReadXorAddressWithoutTransactionId(mappedValue);
            // Counts every reply that passed the transaction check and parsed without throwing,
            // whether or not a mapped address could be read from it.
            StunAsks++;
            return new StunReply(endpoint, bindingEcho);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "STUN binding failed");
            return null;
        }
    }

    private async Task<IPEndPoint?> ResolveStunServerAsync(string host, int port, int windowMs, CancellationToken ct)
    {
        // The DNS wait is the configured timeout capped by the remaining window, and never below 1
        // ms. For example, DnsTimeoutMs 2000 with windowMs 500 gives 500, and windowMs 0 gives 1.
        var timeoutMs = Math.Max(1, Math.Min(_stun.DnsTimeoutMs, windowMs));
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        // Only this method's own deadline is reported as a DNS timeout. A cancellation from the
        // caller falls through to the general handler below.
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            // Only IPv4 is used, and the first such address wins when several resolve.
            var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 is null)
            {
                _logger.LogWarning(
                    "[UDP] STUN server {Host} has no IPv4 address (reason={Code})", host, "NETWORK_CHANGED");
                return null;
            }

            return new IPEndPoint(ipv4, port);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(
                "[UDP] STUN server {Host} could not be resolved within {Ms}ms (reason={Code})",
                host, timeoutMs, "STUN_DNS_TIMEOUT");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[UDP] STUN server {Host} could not be resolved (reason={Code})", host, "STUN_SERVER_UNREACHABLE");
            return null;
        }
    }

    /// <summary>
    /// Returns true only when a verified endpoint was published. A provisional one goes only to
    /// UnverifiedReflexiveEndPoint and leaves ReflexiveEndPoint, the history and the cache as they
    /// were.
    /// </summary>
    private bool PublishReflexiveEndPoint(
        IPEndPoint endpoint,
        string answeredHost,
        bool provisional,
        long elapsedMs,
        IPEndPoint? previous)
    {
        // Zero means no answer has been published yet, so this keeps the tick of the first
        // publication.
        if (StunTick == 0)
        {
            StunTick = Environment.TickCount64;
        }

        StunAnsweredHost = answeredHost;
        StunResponderSkippedTransactionId = provisional;
        ReflexiveEndPointIsProvisional = provisional;
        if (provisional)
        {
            UnverifiedReflexiveEndPoint = endpoint;
            _logger.LogWarning(
                "[UDP] STUN server {Host} named {Endpoint}, but the address does not follow this request's transaction id — advertised as srflx-p, never as srflx (asks={Asks}, server(s) tried={Tried}, reason={Code})",
                answeredHost, endpoint, StunAsks, StunServersTried, "STUN_RESPONDER_DEVIATION");
            return false;
        }

        ReflexiveEndPoint = endpoint;
        // A verified answer supersedes any pending unverified one.
        UnverifiedReflexiveEndPoint = null;
        RememberReflexiveEndPoint(endpoint);
        var localPort = LocalEndPoint?.Port ?? 0;
        // The cache is keyed by local port, so nothing is cached while no port is known.
        if (localPort > 0)
        {
            ReflexiveCandidateCache.Remember(localPort, endpoint, false, 0);
        }

        // Only verified endpoints are compared with the previous one, so only those count as
        // changes.
        if (NatEndpointChange.Moved(previous, endpoint))
        {
            PublicEndpointChanges++;
            _logger.LogWarning(
                "[UDP] The public endpoint of this machine changed: {Previous} → {Current} (portOnly={PortOnly}, reason={Code})",
                previous, endpoint, NatEndpointChange.PortOnly(previous, endpoint), "STUN_PUBLIC_ENDPOINT_CHANGED");
        }

        _logger.LogInformation(
            "[UDP] STUN reflexive endpoint: {Endpoint} (asked {Host}, {Ms}ms, asks={Asks}, serversTried={Tried}, verified={Verified})",
            endpoint, answeredHost, elapsedMs, StunAsks, StunServersTried, true);
        return true;
    }

    /// <summary>
    /// Returns the "host:port" label, the endpoint and the flag, or null when nothing usable came
    /// back or the ask was cancelled. It also tracks concurrent and peak asks.
    /// </summary>
    private async Task<(string, IPEndPoint, bool)?> GatherQuietlyAsync(
        string host,
        int port,
        IPEndPoint? preResolved,
        Stopwatch budget,
        int ceilingMs,
        CancellationToken ct)
    {
        var inFlight = Interlocked.Increment(ref _stunAsksInFlight);
        int seen;
        // Raises the recorded peak to inFlight only while inFlight is higher. The exchange is
        // retried when another ask changed the peak between the read and the swap, and the loop
        // ends once the peak is at least inFlight.
        while (inFlight > (seen = Volatile.Read(ref _stunPeakAsks))
               && Interlocked.CompareExchange(ref _stunPeakAsks, inFlight, seen) != seen)
        {
        }

        try
        {
            var answer = await GatherFromStunServerAsync(host, port, preResolved, budget, ceilingMs, ct)
                .ConfigureAwait(false);
            if (answer is not { } value)
            {
                return null;
            }

            return ($"{host}:{port}", value.Item1, value.Item2);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // Sits in finally so the in-flight count drops on every exit, including exceptions
            // that propagate.
            Interlocked.Decrement(ref _stunAsksInFlight);
        }
    }

    private static int JitteredWaitMs(int nominal)
    {
        var spread = Math.Max(1, nominal / 3);
        // The wait is spread around the nominal value by a third either way. For nominal 300,
        // spread is 100 and the result falls in 200..399. For nominal 0, 1 or 2, spread is 1 and
        // the result is 1 or 2, so it is never zero.
        return Math.Max(1, nominal - spread) + RandomNumberGenerator.GetInt32(2 * spread);
    }

    /// <summary>
    /// Counts the STUN binding replies this backend has accepted.
    /// </summary>
    public int StunAsks { get; private set; }

    /// <summary>
    /// STUN servers tried for the current acquisition.
    /// </summary>
    public int StunServersTried { get; private set; }

    /// <summary>
    /// How many times this host's published public endpoint has moved since the layer started.
    /// </summary>
    public int PublicEndpointChanges { get; private set; }

    /// <summary>
    /// True when the binding reply was accepted for the socket but answered a request this client did not send.
    /// The endpoint it carried is published only under <see cref="UnverifiedReflexiveEndPoint"/>.
    /// </summary>
    public bool StunResponderSkippedTransactionId { get; private set; }
    /// <summary>
    /// The host and port of the STUN server whose answer was published last.
    /// </summary>
    public string? StunAnsweredHost { get; private set; }

    /// <summary>
    /// Sends one request to the TURN server and waits for the answer filed under its transaction id.
    /// </summary>
    private async Task<StunResponse?> AskTurnAsync(
        STUNMessage message,
        byte[]? integrityKey,
        TimeSpan timeout,
        string what)
    {
        // Nothing is sent until a socket, a dispatcher and a TURN server endpoint are all set.
        if (_udpClient is null || _dispatcher is null || _turnServerEndPoint is null)
        {
            return null;
        }

        var bytes = message.ToByteBuffer(integrityKey!, false);
        // The transaction id is read back out of the bytes that were sent rather than out of the message; the id
        // on the wire is what the reply is filed and answered under.
        var transactionId = UdpWireProtocol.TransactionIdOfSent(bytes);
        // The reply is matched by transaction id and server endpoint. Null means no answer within
        // the timeout. The waiter is filed before sending, so an answer faster than the send's return is not lost.
        var answer = _dispatcher.Router.WaitForAsync(transactionId, timeout, _turnServerEndPoint, what, default, false);
        try
        {
            await _udpClient.SendAsync(bytes, bytes.Length, _turnServerEndPoint).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SetTurnFailure("TURN_DATA_FAILED", $"{what}: the socket refused the request");
            _logger.LogWarning(
                "[UDP-DIAG] {Step} could not be handed to the socket bound at {Local} ({Error}) (reason={Code})",
                what, LocalEndPoint, ex.Message, "TURN_DATA_FAILED");
            return null;
        }

        return await answer.ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by every credentialed request: sign, send, and where the answer is a challenge, adopt it and
    /// retry the identical step once.
    /// </summary>
    private async Task<StunResponse?> AskCredentialedTurnAsync(Func<STUNMessage> request, TimeSpan timeout, string what)
    {
        // The factory is called again for the retry rather than resending the first message, so
        // the retry is built and signed after AbsorbTurnChallenge has replaced the nonce and key.
        var answer = await AskTurnAsync(request(), _turnHmacKey, timeout, what).ConfigureAwait(false);
        if (!(answer is { } first && TurnChallengeCode(first) is { } code))
        {
            return answer;
        }

        Interlocked.Increment(ref _turnStaleNonceRetries);
        var firstReason = DescribeTurnError(first).Item2;
        _logger.LogInformation(
            "TURN: {Step} answered {Code} {Reason} — switching to the nonce and realm the server just offered and retrying this step once",
            what, code, firstReason ?? "no reason given");
        // Without a nonce the challenge itself is returned, so the caller sees an error response
        // rather than null.
        if (!AbsorbTurnChallenge(first))
        {
            SetTurnFailure("TURN_AUTH_FAILED", $"{what}: {code} came with no nonce to switch to");
            return answer;
        }

        answer = await AskTurnAsync(request(), _turnHmacKey, timeout, $"{what} (after re-challenge)").ConfigureAwait(false);
        // Only one retry is made. A second challenge is recorded as an authentication failure, and
        // that answer is still returned to the caller to parse.
        if (answer is { } second && TurnChallengeCode(second) is { } repeated)
        {
            var repeatedReason = DescribeTurnError(second).Item2;
            const string failureCode = "TURN_AUTH_FAILED";

            SetTurnFailure(failureCode, $"{what}: {repeated} {repeatedReason ?? "still challenged"}");
            _logger.LogWarning(
                "TURN: {Step} was refused {Code} again after re-authenticating with the fresh nonce (reason={Reason}) — the credential is not accepted by {Server} (diagnostic={DiagCode})",
                what, repeated, repeatedReason ?? "no reason given", _turnServerEndPoint, failureCode);
        }

        return answer;
    }

    private static int? TurnChallengeCode(StunResponse response)
    {
        var parsed = STUNMessage.ParseSTUNMessage(response.Buffer, response.Length);
        var (code, _) = DescribeTurnError(parsed);
        // 401 and 438 are the STUN error codes answered by re-authenticating. Any other code is
        // left to the caller.
        return code is 401 or 438 ? code : null;
    }

    /// <summary>
    /// Takes the nonce and realm off a challenge response and rebuilds the integrity key from them. RFC 5766
    /// permits the server to hand out a new nonce; every retry after this line is signed against it.
    /// </summary>
    private bool AbsorbTurnChallenge(StunResponse response)
    {
        var parsed = STUNMessage.ParseSTUNMessage(response.Buffer, response.Length);
        if (parsed is null)
        {
            return false;
        }

        var nonce = TurnText(parsed, STUNAttributeTypesEnum.Nonce);
        var realm = TurnText(parsed, STUNAttributeTypesEnum.Realm);
        // Without a nonce nothing is changed. The realm is optional, and an earlier realm is kept
        // when the challenge omits it.
        if (string.IsNullOrEmpty(nonce))
        {
            return false;
        }

        _turnNonce = nonce;
        if (!string.IsNullOrEmpty(realm))
        {
            _turnRealm = realm;
        }

        RecomputeTurnIntegrityKey();
        _logger.LogDebug("TURN: challenge absorbed (realm={Realm}, nonceLength={NonceLength} bytes)",
            _turnRealm, nonce.Length);
        return true;
    }

    private void RecomputeTurnIntegrityKey()
    {
        if (_turnUsername is null || _turnRealm is null || _turnCredential is null)
        {
            return;
        }

        // The long-term credential key is MD5 of "username:realm:password". While any part is
        // unset, the previous key stays.
        _turnHmacKey = MD5.HashData(Encoding.UTF8.GetBytes($"{_turnUsername}:{_turnRealm}:{_turnCredential}"));
    }

    private static string? TurnText(STUNMessage message, STUNAttributeTypesEnum type)
    {
        var value = message.Attributes.FirstOrDefault(a => a.AttributeType == type)?.Value;
        // An empty attribute value reads as null, the same as an absent one.
        return value is { Length: > 0 } ? Encoding.UTF8.GetString(value) : null;
    }

    private TurnServerSettings? FindTurnEntry(string? uri)
    {
        // Entries are looked up only in Manual mode, and the URI match ignores case.
        if (_turnSettings is not { Mode: TurnMode.Manual } || string.IsNullOrEmpty(uri))
        {
            return null;
        }

        return _turnSettings.Candidates().FirstOrDefault(s =>
            string.Equals(s.Uri, uri, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null, zero and negative values fall back to TurnStepTimeout.
    /// </summary>
    private static TimeSpan TurnTimeout(int? milliseconds) =>
        milliseconds is > 0 ? TimeSpan.FromMilliseconds(milliseconds.Value) : TurnStepTimeout;

    private async Task<bool> AllocateTurnAsync(
        string turnUri,
        string username,
        string credential,
        TimeSpan stepTimeout)
    {
        if (_dispatcher is null)
        {
            return false;
        }

        // A resolution failure is recorded on its own.
        if (!TryResolveTurnServer(turnUri, out var server))
        {
            SetTurnFailure("TURN_DNS_FAILED", $"{turnUri}: the host did not resolve");
            return false;
        }

        // Server and credentials are stored before the exchange, so a failed attempt leaves them
        // pointing at this server.
        _turnServerUri = turnUri;
        _turnServerEndPoint = server;
        _dispatcher.TurnServerEndPoint = server;
        _turnUsername = username;
        _turnCredential = credential;
        _logger.LogInformation("Attempting TURN allocation to {Server}", server);

        // 1. Initial unauthenticated request -> expect 401. It carries REQUESTED-TRANSPORT because RFC 5766
        //    makes it mandatory.
        var unauthenticated = new STUNMessage(STUNMessageTypesEnum.Allocate);
        unauthenticated.Attributes.Add(
            new STUNAttribute(STUNAttributeTypesEnum.RequestedTransport, RequestedTransportUdpValue));

        var response = await AskTurnAsync(unauthenticated, null, stepTimeout, "TURN unauthenticated Allocate")
            .ConfigureAwait(false);
        if (response is null)
        {
            SetTurnFailure("TURN_ALLOCATION_FAILED", "the server never answered the first Allocate");
            _logger.LogWarning(
                "TURN Allocate timed out waiting for 401 (reason={Code})", "TURN_ALLOCATION_FAILED");
            return false;
        }
        // The challenge carries the nonce and realm every credentialed request is signed against.
        if (!AbsorbTurnChallenge(response.Value))
        {
            SetTurnFailure("TURN_AUTH_FAILED", "the 401 carried no nonce and realm to authenticate against");
            _logger.LogWarning(
                "TURN: the challenge response carried no usable nonce/realm pair, so no credentialed request could ever be signed (reason={Code})",
                "TURN_AUTH_FAILED");
            return false;
        }

        return await RequestAllocationAsync(stepTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// The credentialed Allocate, factored out so a lease that can no longer be refreshed can be replaced by a
    /// fresh one through the same authentication the first one went through.
    /// </summary>
    private async Task<bool> RequestAllocationAsync(TimeSpan timeout)
    {
        // Authenticated Allocate.
        var answer = await AskCredentialedTurnAsync(() =>
        {
            var request = BuildAuthenticatedRequest(STUNMessageTypesEnum.Allocate);
            request.Attributes.Add(
                new STUNAttribute(STUNAttributeTypesEnum.RequestedTransport, RequestedTransportUdpValue));
            return request;
        }, timeout, "TURN Allocate").ConfigureAwait(false);
        // Null when no answer arrived. The failure branch then reports code 0 as "no answer".
        var message = answer is null ? null : STUNMessage.ParseSTUNMessage(answer.Value.Buffer, answer.Value.Length);

        if (message is not { Header.MessageType: STUNMessageTypesEnum.AllocateSuccessResponse })
        {
            var (code, reason) = DescribeTurnError(message);
            var failureCode = TurnFailureCode(code, "TURN_ALLOCATION_FAILED");
            SetTurnFailure(failureCode, $"Allocate refused with {code} {reason ?? "(no error attribute)"}");
            _logger.LogWarning(
                "TURN Allocate failed: {Code} {Reason} (reason={DiagCode})",
                code == 0 ? "no answer" : code.ToString(), reason ?? "the server sent no error attribute", failureCode);
            return false;
        }

        // The relayed address is decoded with the success response's own transaction id, read from
        // the received bytes.
        var transactionId = UdpWireProtocol.TransactionId(answer!.Value.Buffer);
        var relay = UdpWireProtocol.ReadXorAddress(TurnValue(message, STUNAttributeTypesEnum.XORRelayedAddress), transactionId);
        if (relay is null)
        {
            SetTurnFailure("TURN_ALLOCATION_FAILED", "the success response carries no decodable XOR-RELAYED-ADDRESS");
            _logger.LogWarning("TURN Allocate succeeded but carries no decodable XOR-RELAYED-ADDRESS (reason={Code})",
                "TURN_ALLOCATION_FAILED");
            return false;
        }

        var previousRelay = _turnRelayEndPoint;
        _turnRelayEndPoint = relay;
        _turnLifetimeSeconds = TurnClampLifetime(UdpWireProtocol.ReadLifetime(TurnValue(message, STUNAttributeTypesEnum.Lifetime)));
        _turnLeasedTick = Environment.TickCount64;
        _turnAllocationLost = false;
        // Re-opens the one-shot lease-loss notification, so a later loss of this new lease is
        // announced again.
        Interlocked.Exchange(ref _turnLeaseLostRaised, 0);
        Interlocked.Increment(ref _turnAllocationCount);
        SetTurnFailure(null, null);
        // New relay, so nothing granted by the previous one can be trusted by the next send — its permissions and
        // channel sit on a relay address that no longer carries any traffic.
        InvalidateTurnPeerState();
        ArmTurnRenewal();

        _logger.LogInformation(
            "TURN allocation successful. Relay: {Relay} (lifetime={Lifetime}s, renewal in {Renew} seconds)",
            relay, _turnLifetimeSeconds, TurnRenewalSeconds(_turnLifetimeSeconds));
        // Warned only when an earlier relay existed and the new address differs. The same address
        // granted again is silent.
        if (previousRelay is not null && !previousRelay.Equals(relay))
        {
            _logger.LogWarning(
                "[UDP-DIAG] the relay address moved {Previous} → {Current}: the peer is still advertising the old one, so this address has to go through signaling again before the relayed path can carry traffic in both directions (reason={Code})",
                previousRelay, relay, "TURN_ALLOCATION_FAILED");
        }
        return true;
    }

    /// <summary>
    /// Asks for a new lifetime on the lease that has already been granted, signed against the nonce the lease
    /// was granted against. Zero releases it.
    /// </summary>
    private async Task<bool> RefreshTurnAllocationAsync(uint lifetimeSeconds, TimeSpan timeout, string what)
    {
        // Without a key no credentialed exchange ever succeeded, so there is nothing to refresh.
        if (_turnHmacKey is null)
        {
            return false;
        }

        var answer = await AskCredentialedTurnAsync(() =>
            {
                var request = BuildAuthenticatedRequest(STUNMessageTypesEnum.Refresh);
                request.Attributes.Add(new STUNAttribute(
                    STUNAttributeTypesEnum.Lifetime, UdpWireProtocol.UInt32Value(lifetimeSeconds)));
                return request;
            }, timeout, what).ConfigureAwait(false);
        var message = answer is null ? null : STUNMessage.ParseSTUNMessage(answer.Value.Buffer, answer.Value.Length);

        if (message is not { Header.MessageType: STUNMessageTypesEnum.RefreshSuccessResponse })
        {
            var (code, reason) = DescribeTurnError(message);
            // A forbidden refusal is reported as an allocation failure; any other refusal by its own code.
            var failureCode = code == TurnErrorForbidden
                ? "TURN_ALLOCATION_FAILED"
                : TurnFailureCode(code, "TURN_ALLOCATION_FAILED");
            SetTurnFailure(failureCode, $"{what} refused with {code} {reason}");
            _logger.LogWarning(
                "{Step} failed: {Code} {Reason} — the allocation is treated as gone (reason={DiagCode})",
                what, code == 0 ? "no answer" : code.ToString(), reason ?? "the server sent no error attribute", failureCode);
            return false;
        }

        // A zero-lifetime Refresh is a release, not a renewal: the lease it answered is over, so its clock and
        // its grant are no longer read by anything.
        if (lifetimeSeconds != 0)
        {
            var granted = UdpWireProtocol.ReadLifetime(TurnValue(message, STUNAttributeTypesEnum.Lifetime));
            // A success without LIFETIME reads as 0 and keeps the previous lifetime.
            _turnLifetimeSeconds = TurnClampLifetime(granted == 0 ? _turnLifetimeSeconds : granted);
            _turnLeasedTick = Environment.TickCount64;
            Interlocked.Increment(ref _turnRefreshCount);
            SetTurnFailure(null, null);
        }
        return true;
    }

    /// <summary>
    /// Fires at most once per lease. A subscriber's exception is logged and not rethrown, and the
    /// loss stays recorded.
    /// </summary>
    private void RaiseTurnLeaseLost()
    {
        if (Interlocked.Exchange(ref _turnLeaseLostRaised, 1) != 0)
        {
            return;
        }

        try
        {
            TurnLeaseLost?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TURN: a lease-loss subscriber threw — the loss stands, the notification is lost");
        }
    }

    private void ArmTurnRenewal()
    {
        // A lease that can no longer be renewed has nothing left to renew, and one released on the way out has
        // nothing to renew either — re-arming here is what would turn a release back into a refresh.
        if (_disposed || _turnHmacKey is null || _turnRelayEndPoint is null || _turnAllocationLost)
        {
            return;
        }

        var due = TimeSpan.FromSeconds(TurnRenewalSeconds(_turnLifetimeSeconds));
        // One timer per backend, firing once (infinite period). Change reschedules an existing
        // timer, and each renewal cycle re-arms it from its finally block.
        _turnRenewTimer ??= new Timer(OnTurnRenewTick, null, due, Timeout.InfiniteTimeSpan);
        _turnRenewTimer.Change(due, Timeout.InfiniteTimeSpan);
    }

    private void StopTurnRenewal()
    {
        _turnRenewTimer?.Dispose();
        _turnRenewTimer = null;
    }

    private void OnTurnRenewTick(object? state)
    {
        if (_disposed)
        {
            return;
        }

        // The timer callback cannot await; the task itself is the renewal cycle.
        _turnRenewTask = RenewTurnAllocationAsync();
    }

    private async Task RenewTurnAllocationAsync()
    {
        // Captured before anything that could change it: the allocation is replaced when it cannot be refreshed,
        // and replacing it clears every permission and channel bound on the previous one.
        var recorded = _turnPeers.Keys.ToArray();
        try
        {
            if (await RefreshTurnAllocationAsync(_turnLifetimeSeconds, _turnConnectionTimeout, "TURN Refresh").ConfigureAwait(false))
            {
                foreach (var peer in recorded)
                {
                    // Each recorded peer gets its permission and channel again. A peer that fails
                    // does not stop the loop.
                    await PrepareTurnPeerAsync(peer, _turnConnectionTimeout).ConfigureAwait(false);
                }

                return;
            }

            // The allocation could not be refreshed, so it is replaced rather than left to be discovered by the
            // next datagram that fails.
            if (await RequestAllocationAsync(_turnConnectionTimeout).ConfigureAwait(false))
            {
                foreach (var peer in recorded)
                {
                    await PrepareTurnPeerAsync(peer, _turnConnectionTimeout).ConfigureAwait(false);
                }

                return;
            }

            // The loss is recorded and the timer stopped before the event, so the finally block
            // below and ArmTurnRenewal both refuse to re-arm.
            _turnAllocationLost = true;
            StopTurnRenewal();
            _logger.LogWarning(
                "TURN: the lease could not be renewed or replaced — this relay is no longer a path the session may use (reason={Code})",
                "TURN_ALLOCATION_FAILED");
            // The loss is marked first, then announced to whoever advertised this relay.
            RaiseTurnLeaseLost();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TURN: the renewal cycle failed unexpectedly (reason={Code})", "TURN_DATA_FAILED");
        }
        finally
        {
            // Re-armed after a successful cycle and also after an unexpected exception. An
            // exception does not mark the lease lost, so the next period tries again.
            if (!_disposed && !_turnAllocationLost)
            {
                ArmTurnRenewal();
            }
        }
    }

    private async Task ReleaseTurnAllocationAsync()
    {
        if (_turnHmacKey is null || _turnRelayEndPoint is null)
        {
            return;
        }

        // Marked lost and cleared before the release goes out, so a renewal tick arriving
        // meanwhile cannot re-arm. The release outcome is not checked.
        _turnAllocationLost = true;
        InvalidateTurnPeerState();
        await RefreshTurnAllocationAsync(0, TurnReleaseBudget, "TURN deallocate").ConfigureAwait(false);
    }

    private void InvalidateTurnPeerState()
    {
        // The dispatcher's channel bindings are cleared along with the ledger and the last peer.
        _turnPeers.Clear();
        _turnLastPeer = null;
        _dispatcher?.ClearTurnChannels();
    }

    public async Task<bool> PrepareTurnPeerAsync(IPEndPoint peer, TimeSpan timeout)
    {
        // The permission is always refreshed here, never taken from the ledger.
        if (!await EnsureTurnPermissionAsync(peer, timeout, reuseFreshPermission: false).ConfigureAwait(false))
        {
            return false;
        }

        // The channel bind outcome is not checked, so success depends on the permission alone.
        await BindTurnChannelAsync(peer, timeout).ConfigureAwait(false);
        _turnLastPeer = peer;
        return true;
    }

    /// <summary>
    /// Grants a peer permission on the relay. When <paramref name="reuseFreshPermission"/> is set, the
    /// round-trip is skipped if the last permission for the peer is younger than
    /// <see cref="TurnPermissionFreshMs"/>.
    /// </summary>
    private async Task<bool> EnsureTurnPermissionAsync(IPEndPoint peer, TimeSpan timeout, bool reuseFreshPermission)
    {
        var state = TurnStateFor(peer);
        // A PermissionTick of 0 means never granted. With TurnPermissionFreshMs at 300000, a grant
        // 4 minutes old is reused and one 6 minutes old is renewed.
        if (reuseFreshPermission && state.PermissionTick != 0
            && Environment.TickCount64 - state.PermissionTick < TurnPermissionFreshMs)
        {
            _logger.LogDebug("[UDP-DIAG] TURN permission for {Peer} is still within its lifetime", peer);
            return true;
        }

        if (!await CreatePermissionAsync(peer, timeout).ConfigureAwait(false))
        {
            return false;
        }

        // Stamped only after success, so a failed attempt leaves the older stamp in place.
        state.PermissionTick = Environment.TickCount64;
        return true;
    }

    /// <summary>
    /// The permission ledger entry for a peer, created on first use.
    /// </summary>
    private TurnPeerState TurnStateFor(IPEndPoint peer) => _turnPeers.GetOrAdd(peer, _ => new TurnPeerState());

    /// <summary>
    /// How long a successful CreatePermission is taken to leave a peer sendable.
    /// </summary>
    private const long TurnPermissionFreshMs = 300000;
}
