using System.Collections.Concurrent;
using System.Diagnostics;
using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Client-side TCP punch: the signaling exchange and the race itself. Rides the
/// existing UDP signaling exactly like PortPunchCoordinator, and hands back an
/// adopt decision rather than touching the session: the transport owns that.
/// </summary>
public sealed class TcpPunchCoordinator
{
    /// <summary>
    /// Guards the per-attempt state: _running, _generation, _nonce, _negotiator and the completions
    /// swapped in for each attempt.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILogger _logger;

    private TcpPunchNegotiator? _negotiator;
    private long _generation;
    private byte[]? _nonce;
    private byte[]? _peerNonce;
    private TaskCompletionSource<IReadOnlyList<TcpPunchEndpoint>> _remoteCandidates =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<bool> _peerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _running;

    public TcpPunchCoordinator(ILogger logger) => _logger = logger;

    public static bool Enabled => TransportDiversityOptions.TcpPunchEnabled;

    public int Attempts { get; private set; }
    public int Successes { get; private set; }
    public string? LastResultCode { get; private set; }

    /// <summary>
    /// Runs one punch for a generation. Returns null when no race could start
    /// (flag off, another attempt already running) or the attempt was cancelled,
    /// so the caller's own reason stays authoritative.
    /// </summary>
    public async Task<TcpPunchOutcome?> RunAsync(
        long generation,
        string peerId,
        Func<SignalingMessage, Task> sendSignaling,
        CancellationToken ct)
    {
        if (!Enabled) return null;

        // Only one attempt runs at a time, and a concurrent call gets null at once instead of
        // waiting. Each attempt gets a fresh nonce and fresh completions, so candidates or
        // readiness from an earlier attempt cannot resolve this one.
        lock (_gate)
        {
            if (_running) return null;
            _running = true;
            _generation = generation;
            _nonce = TcpPunchWire.NewNonce();
            _peerNonce = null;
            _remoteCandidates = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _peerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        TcpPunchNegotiator? negotiator = null;
        var clock = Stopwatch.StartNew();
        try
        {
            var budget = TransportDiversityOptions.TcpPunchBudgetMs;
            // While failures repeat, the backoff policy skips attempts during its
            // cooldown and may hand back a different budget for the attempt it
            // allows; a success resets it. The relay carries the session meanwhile.
            var backedOffBudget = budget;
            // A skipped attempt sends no signaling, does not count in Attempts and reports 0 ms.
            // The finally block still clears _running.
            if (PunchBackoffPolicy.Enabled &&
                !PunchBackoffPolicy.TryBeginAttempt(budget, out backedOffBudget, out var cooldownMs))
            {
                LastResultCode = "TCP_PUNCH_BACKOFF";
                _logger.LogInformation(
                    "[TCP-PUNCH] attempt skipped: {Failures} consecutive failures, cooldown has {Remaining}ms left (reason={Code}) — the relay keeps the session",
                    PunchBackoffPolicy.ConsecutiveFailures, cooldownMs, "TCP_PUNCH_BACKOFF");
                return new TcpPunchOutcome
                {
                    Connected = false,
                    Code = "TCP_PUNCH_BACKOFF",
                    ElapsedMs = 0,
                    Attempts = Attempts
                };
            }
            // The policy's budget replaces the configured one only while the policy is on.
            if (PunchBackoffPolicy.Enabled)
            {
                budget = backedOffBudget;
            }

            // The negotiator starts before the request is sent because its local candidates are
            // what the request announces.
            negotiator = TcpPunchNegotiator.Start(generation, _nonce, _logger);
            lock (_gate)
            {
                _negotiator = negotiator;
            }

            Attempts++;
            await sendSignaling(new TcpPunchRequest(
                    peerId,
                    generation,
                    TcpPunchWire.ToHex(_nonce),
                    negotiator.Candidates.Select(c => new TransportCandidate(
                        c.Address,
                        c.Port,
                        c.IsIpv6 ? "tcp6" : "tcp")).ToArray()))
                .ConfigureAwait(false);
            _logger.LogInformation(
                "[TCP-PUNCH] attempt {Attempt} announced (generation={Generation}, {Count} candidates)",
                Attempts, generation, negotiator.Candidates.Count);

            // Half the budget goes to waiting for the peer's candidates, using integer division:
            // 4000 ms gives a 2000 ms wait, and so does 4001 ms. ConnectAsync then receives the
            // whole budget again.
            var remote = await WaitForRemoteCandidatesAsync(budget / 2, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Publish never delivers an empty list and a cancelled ct has already thrown, so an
            // empty result only means the wait ran out.
            if (remote.Count == 0)
            {
                LastResultCode = "TCP_PUNCH_TIMEOUT";
                if (PunchBackoffPolicy.Enabled) PunchBackoffPolicy.RecordFailure();
                _logger.LogInformation(
                    "[TCP-PUNCH] no peer candidates within {Budget}ms — the relay keeps the session",
                    budget / 2);
                return new TcpPunchOutcome
                {
                    Connected = false,
                    Code = "TCP_PUNCH_TIMEOUT",
                    ElapsedMs = clock.ElapsedMilliseconds,
                    Attempts = Attempts
                };
            }

            // The hello authenticates opposite sides against STALE candidates, and
            // the coordinator already assigns opposite roles, so the race needs no
            // second validation round: candidates plus role pinning is the whole
            // authentication.
            var peerNonce = await PeerNonceAsync().ConfigureAwait(false);
            // _peerNonce is reset at the start of each attempt and written before candidates are
            // published. Null here means the peer sent no nonce or one that was not valid hex. No
            // socket is adopted without it, and the backoff counts this as a timeout.
            if (peerNonce is null)
            {
                LastResultCode = "TCP_PUNCH_TIMEOUT";
                if (PunchBackoffPolicy.Enabled) PunchBackoffPolicy.RecordFailure();
                _logger.LogInformation("[TCP-PUNCH] peer candidates arrived without a nonce - refusing to adopt any socket");
                return new TcpPunchOutcome
                {
                    Connected = false,
                    Code = "TCP_PUNCH_TIMEOUT",
                    ElapsedMs = clock.ElapsedMilliseconds,
                    Attempts = Attempts
                };
            }

            // LastResultCode mirrors whatever code the negotiator reports, including codes the
            // backoff ignores.
            var outcome = await negotiator.ConnectAsync(remote, budget, peerNonce, ct).ConfigureAwait(false);
            LastResultCode = outcome.Code;
            if (outcome.Connected)
            {
                Successes++;
                if (PunchBackoffPolicy.Enabled) PunchBackoffPolicy.RecordSuccess();
                // Readiness travels before the adopt decision has even been
                // confirmed on this side, but the peer's own adopt is already in
                // flight and only a half-open-not-proven answer (which the peer
                // ignores) can resolve the wait early.
                _logger.LogInformation("[TCP-PUNCH] connected — announcing readiness (generation={Generation})", generation);
                // A failed readiness notice is only logged, and the connected outcome still
                // stands.
                try
                {
                    await sendSignaling(new TcpPunchReady(peerId, generation)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("[TCP-PUNCH] readiness notice failed: {Reason}", ex.Message);
                }
            }
            else
            {
                // Only a failed or timed-out race counts as a punch failure for
                // the backoff; other codes leave its state alone.
                if (PunchBackoffPolicy.Enabled && outcome.Code is "TCP_PUNCH_FAILED" or "TCP_PUNCH_TIMEOUT")
                    PunchBackoffPolicy.RecordFailure();
                _logger.LogInformation(
                    "[TCP-PUNCH] no socket within budget (code={Code}, attempts={Attempts}, elapsed={Elapsed}ms)",
                    outcome.Code, outcome.Attempts, outcome.ElapsedMs);
            }
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reports null and leaves both the backoff and LastResultCode untouched.
            return null;
        }
        catch (Exception ex)
        {
            // A hard failure mid-race (listen or worker error) is also a punch
            // failure: back off the retry the same way as a timeout.
            LastResultCode = "TCP_PUNCH_FAILED";
            if (PunchBackoffPolicy.Enabled) PunchBackoffPolicy.RecordFailure();
            _logger.LogWarning(ex, "[TCP-PUNCH] attempt failed");
            return new TcpPunchOutcome
            {
                Connected = false,
                Code = "TCP_PUNCH_FAILED",
                ElapsedMs = clock.ElapsedMilliseconds,
                Attempts = Attempts
            };
        }
        finally
        {
            // Losers and abandoned sockets are closed; an adopted socket is owned
            // by the transport now (its own cts, never this token).
            if (negotiator is not null)
                await negotiator.DisposeAsync().ConfigureAwait(false);
            // Every return path above passes through here, including the backoff skip. Clearing
            // _running after the negotiator is disposed is what lets the next RunAsync start.
            lock (_gate)
            {
                _negotiator = null;
                _running = false;
                _nonce = null;
            }
        }
    }

    private async Task<byte[]?> PeerNonceAsync()
    {
        // OnRequest delivers the nonce with the candidates, so this resolves as
        // soon as the candidate wait does.
        return _peerNonce;
    }

    /// <summary>
    /// Waits for the peer's candidates; an empty list means none arrived within
    /// the timeout.
    /// </summary>
    private async Task<IReadOnlyList<TcpPunchEndpoint>> WaitForRemoteCandidatesAsync(int timeoutMs, CancellationToken ct)
    {
        // A cancelled ct completes the delay as cancelled, and WhenAny returns it without
        // throwing, so cancellation also yields the empty list.
        var wait = await Task.WhenAny(_remoteCandidates.Task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
        if (!ReferenceEquals(wait, _remoteCandidates.Task))
            return Array.Empty<TcpPunchEndpoint>();
        return await _remoteCandidates.Task.ConfigureAwait(false);
    }

    public void OnRequest(TcpPunchRequest request)
    {
        if (!Enabled) return;

        // Drop early so a stale request from an earlier generation cannot start
        // a race whose outcome the coordinator would ignore anyway.
        if (request.Generation != _generation)
        {
            _logger.LogInformation(
                "[TCP-PUNCH] request for generation {Requested} ignored — this side is generation {Current}",
                request.Generation, _generation);
            return;
        }

        // Candidates that fail to parse are dropped before filtering. If none remain, Publish
        // ignores the request and the waiting attempt runs out its candidate wait.
        var endpoints = TcpPunchEndpoints.Filter(request.Candidates
            .Where(c => TcpPunchEndpoint.TryParse(c.IP, c.Port, out _))
            .Select(c => new TcpPunchEndpoint(c.IP, c.Port)));
        // The nonce rides the request beside the candidates, so the challenge
        // runs right after this delivery.
        try { _peerNonce = TcpPunchWire.FromHex(request.Nonce); }
        catch (FormatException) { _peerNonce = null; }
        Publish(endpoints);
    }

    public void OnResponse(TcpPunchResponse response)
    {
        if (!Enabled || !response.Accepted) return;
        if (response.Generation != _generation || response.Candidates is null) return;

        // A blank or malformed nonce in the response leaves any nonce already received in place.
        if (!string.IsNullOrWhiteSpace(response.Nonce))
        {
            try { _peerNonce = TcpPunchWire.FromHex(response.Nonce); }
            catch (FormatException) { }
        }

        Publish(TcpPunchEndpoints.Filter(response.Candidates
            .Where(c => TcpPunchEndpoint.TryParse(c.IP, c.Port, out _))
            .Select(c => new TcpPunchEndpoint(c.IP, c.Port))));
    }

    public void OnReady(TcpPunchReady ready)
    {
        if (!Enabled) return;
        if (ready.Generation != _generation) return;
        _peerReady.TrySetResult(true);
    }

    private void Publish(IReadOnlyList<TcpPunchEndpoint> endpoints)
    {
        // Empty lists are not published, so the wait continues for a usable one. Only the first
        // non-empty list reaches the attempt, and TrySetResult ignores later ones.
        if (endpoints.Count == 0) return;
        _logger.LogInformation("[TCP-PUNCH] peer candidates [{Candidates}]", TcpPunchEndpoints.Describe(endpoints));
        _remoteCandidates.TrySetResult(endpoints);
    }

    public void Reset()
    {
        lock (_gate)
        {
            _running = false;
            _negotiator = null;
            _nonce = null;
            // With generation 0, signaling for any non-zero generation is dropped until RunAsync
            // sets a new one.
            _generation = 0;
        }
    }
}
