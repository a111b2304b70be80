using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Priretec.RD.Common;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    // =================================================================
    // Bidirectional path validation:
    // a path is accepted for media only once the peer echoes the distinct
    // probe; the echo itself is never media.
    // =================================================================

    private async Task<bool> ValidateMediaPathAsync(
        IPEndPoint endpoint,
        bool viaRelay = false,
        CancellationToken cancellationToken = default,
        long deadlineTick = 0,
        double measuredRttMs = double.NaN)
    {
        if (_udpClient is null || _dispatcher is null) return false;
        cancellationToken.ThrowIfCancellationRequested();

        // Without media-based validation a probe is 9 bytes: the marker plus the 8-byte nonce. It
        // is then too short for the numbered-probe header, and no filler is written.
        int packetSize = _probe.MediaBasedValidation ? _probe.BurstPacketSize : 9;
        // One stopwatch spans every attempt, so the 5000ms guard limits the whole validation, not
        // each attempt.
        var budget = Stopwatch.StartNew();
        var results = new List<ValidationSampleResult>(_probe.RequiredSuccessSamples);
        ValidationEvidence? bestVerdict = null;
        IReadOnlyList<ValidationSample> samples = Array.Empty<ValidationSample>();
        ValidationEvidence verdict;
        for (int attempt = 0; ; )
        {
            // The required echo count comes from the adaptive echo gate.
            int requiredEchoes = _echoGate.RequiredEchoes(
                attempt, _probe.BurstPacketCount, _probe.BurstRequiredEchoes);
            samples = ProbeValidationPlan.For(
                _probe.RequiredSuccessSamples, _probe.BurstPacketCount, requiredEchoes,
                measuredRttMs, KeepaliveJitterMs);
            // Results hold only the current attempt, so Judge sees one attempt at a time.
            // bestVerdict is what carries evidence across attempts.
            results.Clear();
            foreach (var sample in samples)
            {
                if (budget.ElapsedMilliseconds >= ProbeValidationPlan.TotalBudgetMs)
                {
                    _logger.LogWarning("[UDP-DIAG] Validation of {Endpoint} stopped before sample {Index} of {Total}: the {Budget}ms stall guard expired — a path this slow to answer is not accepted (reason={Reason})",
                        endpoint, sample.Index + 1, samples.Count, ProbeValidationPlan.TotalBudgetMs, ProbeValidationPlan.ReasonBudgetExhausted);
                    break;
                }

                // A sample whose window cannot finish before the negotiation deadline
                // is not sent; the path is refused.
                if (deadlineTick > 0
                    && Environment.TickCount64 + sample.WindowMs > deadlineTick)
                {
                    _logger.LogWarning("[UDP-DIAG] Validation of {Endpoint} stopped before sample {Index} of {Total}: {Left}ms of the negotiation budget is left and the sample needs {Window}ms — the path is not accepted on evidence it was not given time to collect (reason={Reason})",
                        endpoint, sample.Index + 1, samples.Count, Math.Max(0L, deadlineTick - Environment.TickCount64), sample.WindowMs, ProbeValidationPlan.ReasonBudgetExhausted);
                    break;
                }
                // A fresh nonce per sample means late echoes of an earlier sample cannot be
                // counted toward this one.
                var nonce = RandomNumberGenerator.GetBytes(8);
                // Collection starts before the first packet goes out, so an echo of an early
                // packet is not lost while later ones are still being sent.
                var echoes = _dispatcher.CollectAsync(
                    d => d.Kind == DatagramKind.PeerValidation && IsValidationEcho(d.Buffer, nonce),
                    TimeSpan.FromMilliseconds(sample.WindowMs),
                    $"validation sample {sample.Index}",
                    cancellationToken,
                    sample.Confirmation ? sample.RequiredEchoes : 0);

                int sent = 0;
                for (int i = 0; i < sample.PacketCount; i++)
                {
                    var packet = new byte[packetSize];
                    packet[0] = UdpWireProtocol.CtrlValidate; // validation probe request
                    System.Buffer.BlockCopy(nonce, 0, packet, 1, nonce.Length);
                    // Packets large enough carry the numbered-probe marker, their index
                    // and the run length, so the receiver can count what arrived.
                    int fillerStart = 9;
                    if (packet.Length >= ProbeRunHeaderBytes)
                    {
                        packet[9] = 167; // numbered probe marker
                        // The index and run length are each stored in one byte. A run of 256
                        // packets would store a length of 0, and RecordInboundProbeRun drops any
                        // packet whose planned count is 0.
                        packet[10] = (byte)i;
                        packet[11] = (byte)sample.PacketCount;
                        fillerStart = ProbeRunHeaderBytes;
                    }
                    for (int b = fillerStart; b < packet.Length; b++) packet[b] = (byte)(b * 31 + i);

                    var (data, destination) = viaRelay ? WrapForRelay(packet, endpoint) : (packet, endpoint);
                    // sent counts only datagrams the socket accepted. After a failed send, the
                    // sample still waits out its echo window and is judged on what went out.
                    try { await _udpClient.SendAsync(data.AsMemory(), destination, cancellationToken).ConfigureAwait(false); sent++; }
                    catch (Exception ex)
                    {
                        _logger.LogDebug("[UDP-DIAG] Validation send over the {Path} path failed after {Sent} of {Planned}: {Error}",
                            viaRelay ? "relayed" : "direct", sent, sample.PacketCount, ex.Message);
                        break;
                    }
                    // There is no delay after the last packet, so the echo window is not stretched
                    // by one extra spacing.
                    if (i + 1 < sample.PacketCount) await Task.Delay(sample.SpacingMs, cancellationToken).ConfigureAwait(false);
                }

                int arrived = (await echoes.ConfigureAwait(false)).Count;
                var result = new ValidationSampleResult(sample.Index, sent, arrived, sample.RequiredEchoes);
                results.Add(result);
                // Confirmation samples do not feed the echo gate. Only ordinary samples adjust the
                // ratio used by later attempts.
                if (!sample.Confirmation) _echoGate.Observe(sent, arrived);
                // On the first failed sample the verdict cannot recover, stop here.
                if (!result.Passed) break;
            }

            verdict = ProbeValidationPlan.Judge(results, samples.Count);
            // The strict comparison keeps the earlier attempt when two attempts tie on consecutive
            // passes.
            if (bestVerdict is null || verdict.ConsecutivePasses > bestVerdict.Value.ConsecutivePasses) bestVerdict = verdict;
            if (verdict.Accepted) break;
            // Retry only when the peer answered something, at most three attempts in all.
            bool answeredSomething = results.Count > 0 && results[0].Arrived > 0;
            bool retryable = verdict.Reason == ProbeValidationPlan.ReasonInsufficientEchoes && answeredSomething;
            if (!retryable || attempt + 1 >= AdaptiveEchoGate.MaxAttempts) break;
            if (budget.ElapsedMilliseconds >= ProbeValidationPlan.TotalBudgetMs) break;
            // The attempt counter advances only through the ++attempt inside these log arguments.
            // Arguments run left to right, so the echo count logged is the one the next attempt
            // will require. If this call is moved or dropped, the three-attempt cap stops
            // advancing and only the 5000ms budget ends the loop.
            _logger.LogInformation("[UDP-DIAG] Validation of {Endpoint} attempt {Attempt} was refused ({Reason}, ratio={Ratio:F2}) — asking again with {Echoes}/{Packets} echoes before refusing the path (reason={Code})",
                endpoint, ++attempt, verdict.Reason, _echoGate.SmoothedRatio, _echoGate.RequiredEchoes(
                    attempt, _probe.BurstPacketCount, _probe.BurstRequiredEchoes),
                _probe.BurstPacketCount, "UDP_BIDIRECTIONAL_VALIDATION_FAILED");
        }

        // The reported verdict is the attempt with the most consecutive passes, which is not
        // necessarily the last one run.
        verdict = bestVerdict ?? verdict;
        LastValidation = verdict;
        bool accepted = verdict.Accepted;

        string why = "";
        if (!accepted)
        {
            why = $" (reason={verdict.Reason}, code=UDP_BIDIRECTIONAL_VALIDATION_FAILED";
            if (verdict.Reason == ProbeValidationPlan.ReasonBudgetExhausted)
            {
                // samples is the plan from the last attempt run, so the budget note describes that
                // attempt.
                string note = ProbeValidationPlan.DescribeBudget(
                    samples.Count, _probe.BurstPacketCount, _probe.BurstRequiredEchoes,
                    measuredRttMs, KeepaliveJitterMs, (int)budget.ElapsedMilliseconds);
                why += $", {note}";
            }
            why += ")";
        }
        // Both directions in the log: how many of our probes were echoed, and how
        // many of the peer's numbered probes arrived here.
        int sentProbes = results.Sum(r => r.Sent);
        int arrivedProbes = results.Sum(r => r.Arrived);
        // Example: 20 probes sent and 15 echoed gives a loss of 25.0%.
        string outboundLossText = sentProbes > 0
            ? $"{1.0 - (double)arrivedProbes / sentProbes:P1}"
            : "n/a";
        // This covers numbered probes from every peer run seen inside the run window, not only
        // probes sent during this validation.
        var inbound = InboundProbeRun();
        string inboundLossText = inbound is { } run && run.Planned > 0
            ? $"{1.0 - (double)run.Arrived / run.Planned:P1}"
            : "n/a";
        _logger.LogInformation(
            "[UDP-DIAG] Validation directions {Endpoint} over the {Path} path: outboundProbes sent={Sent} echoed={Arrived} loss={OutboundLoss} | inboundProbes planned={Planned} arrived={Received} loss={InboundLoss}{Note} rttMs={Rtt:F0} — {Verdict}",
            endpoint, viaRelay ? "relayed" : "direct", sentProbes, arrivedProbes, outboundLossText,
            inbound?.Planned ?? 0, inbound?.Arrived ?? 0, inboundLossText,
            inbound is { } judged && !judged.Current ? " (peer run older than this validation)" : "",
            measuredRttMs, accepted ? "PASS" : "FAIL");
        _logger.LogInformation("[UDP-DIAG] Validation of {Endpoint} over the {Path} path: {Verdict} — {Passes}/{Required} consecutive sample(s) [{Samples}] in {Ms}ms{Why}",
            endpoint, viaRelay ? "relayed" : "direct", accepted ? "PASS" : "FAIL",
            verdict.ConsecutivePasses, verdict.RequiredSamples, verdict.DescribeSamples(), budget.ElapsedMilliseconds, why);
        return accepted;
    }

    /// <summary>MTU of the local interface that datagrams to <paramref name="target"/>
    /// leave from, read from the interface properties. 0 when unknown
    /// (no such route, or the platform cannot tell).</summary>
    private static int LocalInterfaceMtu(IPEndPoint target)
    {
        // Socket.Connect on a datagram socket resolves the route without sending
        // anything; LocalEndPoint is then the egress address for this target.
        try
        {
            using var probe = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(target);
            if (probe.LocalEndPoint is not IPEndPoint local) return 0;
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                // The interface is matched by the egress address the route chose, not by the
                // target's address.
                if (!props.UnicastAddresses.Any(u => u.Address.Equals(local.Address))) continue;
                // The MTU is read per address family of the egress address.
                try
                {
                    // An interface can report different MTUs for IPv4 and IPv6, so the family of
                    // the egress address picks which one is read.
                    int mtu = local.AddressFamily == AddressFamily.InterNetworkV6
                        ? props.GetIPv6Properties()?.Mtu ?? 0
                        : props.GetIPv4Properties()?.Mtu ?? 0;
                    if (mtu > 0) return mtu;
                }
                catch (System.Net.NetworkInformation.NetworkInformationException) { }
                catch (PlatformNotSupportedException) { }
            }
        }
        catch (SocketException) { }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        catch (PlatformNotSupportedException) { }
        return 0;
    }

    /// <summary>Walks <see cref="UdpWireProtocol.CapacityProbeMtuLadder"/>, sending one
    /// probe datagram per rung and waiting for the peer's echo. The first rung that
    /// round-trips becomes the path capacity; rungs the socket refuses or the peer
    /// does not answer are skipped. Returns the established capacity.</summary>
    public async Task<int> ProbePathCapacityAsync(IPEndPoint? endpoint = null, CancellationToken ct = default)
    {
        if (_udpClient is null || _dispatcher is null) return PathCapacityBytes;
        var target = endpoint ?? _peerEndPoint;
        if (target is null) return PathCapacityBytes;
        var family = SocketAddressFamily;

        // best is never updated in the loop. A walk where no rung round-trips returns the capacity
        // as it stood on entry.
        int best = PathCapacityBytes;
        // Rungs above the local interface MTU are not sent.
        int localMtu = LocalInterfaceMtu(target);
        if (localMtu > 0)
            _logger.LogDebug("[UDP-DIAG] Capacity probe to {Endpoint}: local interface MTU {Mtu}B — rungs above it are skipped", target, localMtu);
        // The first rung that round-trips ends the walk, so the ladder's order decides which size
        // is kept.
        foreach (int mtu in UdpWireProtocol.CapacityProbeMtuLadder)
        {
            ct.ThrowIfCancellationRequested();
            if (localMtu > 0 && mtu > localMtu) continue;
            // The rung's framed size for this family, minus any relay framing.
            int room = UdpWireProtocol.CapacityProbeFramedBytes(mtu, family) - CurrentRelayFramingBytes();
            if (room <= 9) continue; // too small to carry the marker and nonce
            var nonce = RandomNumberGenerator.GetBytes(8);
            var packet = new byte[room];
            packet[0] = UdpWireProtocol.CtrlValidate; // validation probe request
            System.Buffer.BlockCopy(nonce, 0, packet, 1, nonce.Length);
            // There is no run header here. Byte 9 is filler: 9 * 31 = 279, which is 23 as a byte,
            // not 167. So a receiver never records a capacity probe as a numbered probe run.
            for (int b = 9; b < packet.Length; b++) packet[b] = (byte)(b * 31);
            var (data, destination) = WrapForPath(packet, target);

            var window = TimeSpan.FromMilliseconds(_probe.CapacityProbeRungTimeoutMs);
            // CollectAsync registers BEFORE the send, so the echo cannot be missed.
            var echoes = _dispatcher.CollectAsync(
                d => d.Kind == DatagramKind.PeerValidation && IsValidationEcho(d.Buffer, nonce),
                window, "path capacity");
            // This send and the echo wait take no token. Cancellation is only checked at the top
            // of each rung, so it can take up to one rung timeout to act.
            try { await _udpClient.SendAsync(data, data.Length, destination).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _mtuSendFailures);
                NarrowPathCapacityAfter(data.Length, "the capacity probe");
                _logger.LogDebug("[UDP-DIAG] Capacity probe: the socket refused {Size}B ({Error}) — stepping down", data.Length, ex.Message);
                continue; // the socket will not carry this size on this path — next rung down
            }
            var echo = await echoes.ConfigureAwait(false);
            if (echo.Count == 0)
            {
                _logger.LogDebug("[UDP-DIAG] Capacity probe: {Size}B went unanswered in {Ms}ms — stepping down", data.Length, window.TotalMilliseconds);
                continue;
            }
            int previous = Volatile.Read(ref _pathCapacityBytes);
            // The capacity recorded is the size of the datagram as sent after path wrapping, not
            // the unwrapped room.
            Volatile.Write(ref _pathCapacityBytes, data.Length);
            // This clears the failure flag that a previous fruitless walk set below.
            Volatile.Write(ref _capacityProbeFailed, 0);
            Interlocked.Exchange(ref _pathCapacityProbedTick, Environment.TickCount64);
            // A capacity larger than the previously verified one is logged as regrown.
            if (previous > 0 && data.Length > previous)
            {
                Interlocked.Increment(ref _capacityRegrown);
                var (narrow, widened) = PathCapacityRegrow.FragmentPayload(
                    previous, data.Length, CurrentRelayFramingBytes(), SocketAddressFamily);
                _logger.LogInformation(
                    "[UDP-DIAG] Path capacity restored to {Size}B (was {Previous}B) after the tighter size refused: fragment payload {Before}B -> {After}B on the {Path} path (reason={Code})",
                    data.Length, previous, narrow, widened, _useTurnRelay ? "relayed" : "direct",
                    "UDP_MTU_FAILURE");
            }
            ClimbFragmentPayloadAfterProbe("the capacity probe round-tripped");
            _logger.LogInformation("[UDP-DIAG] Path capacity to {Endpoint}: a {Size}B datagram round-tripped over the {Path} path (observed MTU {Mtu}B, fragment payload {Payload}B)",
                target, data.Length, _useTurnRelay ? "relayed" : "direct", ObservedPathMtuBytes, EffectiveFragmentPayloadBytes);
            return data.Length;
        }
        // No rung round-tripped: record the failure and keep the estimate.
        Volatile.Write(ref _capacityProbeFailed, 1);
        _logger.LogInformation("[UDP-DIAG] Path capacity to {Endpoint}: no size on the ladder round-tripped; the estimate stays {Kept}B and fragments are held to the {Floor}B protocol floor (ceiling {Ceiling}B)",
            target, best, 1280, FragmentPayloadCeilingBytes);
        return best;
    }

    /// <summary>Sends punch datagrams toward the peer's candidate addresses: per
    /// round, every target gets the plan's packets-per-round datagrams spaced by its
    /// packet spacing, and passes repeat after the plan's round period. When
    /// simultaneous punching is off, each target gets its own round.</summary>
    public async Task<int> PunchAsync(
        IReadOnlyList<IPEndPoint> targets,
        CancellationToken cancellationToken = default,
        HolePunchPlan? plan = null)
    {
        if (_udpClient is null || targets.Count == 0) return 0;
        if (!_holePunch.Enabled)
        {
            _logger.LogInformation(
                "[UDP-DIAG] Hole punching is off in the settings — {Targets} candidate(s) left unpunched (reason={Code})",
                targets.Count, "HOLE_PUNCH_DISABLED");
            return 0;
        }
        // A backend that already carries the session does not punch.
        if (_active)
        {
            _logger.LogDebug("[UDP-DIAG] Punch toward {Targets} candidate(s) refused — this backend already carries the session",
                targets.Count);
            return 0;
        }
        var shape = plan ?? HolePunchPlan.For(Nat, _holePunch);
        int packets = shape.PacketsPerRound;
        int spacing = shape.PacketSpacingMs;
        // Example: with 3 targets, 5 packets and 2 passes, not simultaneous, each pass runs 3
        // rounds of 5 bursts. That is 15 datagrams per pass and 30 in all, logged as 6 rounds.
        IReadOnlyList<IPEndPoint>[] rounds = _holePunch.SimultaneousPunch
            ? new[] { targets }
            : targets.Select(t => new[] { t }).ToArray();
        _logger.LogInformation("[UDP-DIAG] Hole punch: {Rounds} round(s) × {Packets} datagrams every {Spacing}ms toward {Targets} candidate(s) (nat={Nat}, roundPeriod={Period}ms)",
            rounds.Length * shape.Rounds, packets, spacing, targets.Count, Nat.Type, shape.RoundPeriodMs);

        int sent = 0;
        var aimedAt = targets;
        for (int pass = 0; pass < shape.Rounds; pass++)
        {
            if (pass > 0)
            {
                // Cancellation during either delay propagates to the caller, unlike send failures,
                // which are logged and skipped.
                await Task.Delay(PunchWaitMs(shape.RoundPeriodMs), cancellationToken);
            }
            // Adaptive target set: the source of the latest received probe joins
            // the remaining passes.
            var merged = PeerReflexiveTargets.Merge(aimedAt, LastProbeReceivedFrom);
            // The target list is rebuilt only when the merge changes its size. A peer-reflexive
            // source already in the list leaves the rounds untouched.
            if (merged.Count != aimedAt.Count)
            {
                aimedAt = merged;
                rounds = _holePunch.SimultaneousPunch
                    ? new[] { aimedAt }
                    : aimedAt.Select(t => new[] { t }).ToArray();
                _logger.LogInformation("[UDP-DIAG] Peer-reflexive target {Target} joined the remaining punch passes ({Targets} target(s) now)",
                    LastProbeReceivedFrom, aimedAt.Count);
            }
            foreach (var round in rounds)
            {
                for (int burst = 0; burst < packets; burst++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var target in round)
                    {
                        try { await _udpClient.SendAsync(new byte[] { 255 }, target, cancellationToken); sent++; }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { _logger.LogDebug("[UDP-DIAG] Punch datagram to {Target} failed: {Error}", target, ex.Message); }
                    }
                    // The delay follows every burst, including the last one of a round, so each
                    // round lasts packets × spacing.
                    await Task.Delay(PunchWaitMs(spacing), cancellationToken);
                }
            }
        }
        return sent;
    }

    /// <summary>Sends punch datagrams from the live socket toward the established
    /// peer path and the latest probe source, re-resolved each round, for up to
    /// <paramref name="window"/> and a bounded number of datagrams.</summary>
    public async Task<int> RepunchActiveAsync(TimeSpan window, CancellationToken cancellationToken = default)
    {
        if (_udpClient is null || !_active) return 0;
        var targets = ReversePunchTargets.Combine(_peerEndPoint, LastProbeReceivedFrom);
        if (targets.Length == 0) return 0;
        var plan = HolePunchPlan.For(Nat, _holePunch);
        // Example: with 2 targets and 15 packets, each round sends 30 datagrams, so the cap of 240
        // is reached after 8 rounds.
        int packets = Math.Clamp(plan.PacketsPerRound, 1, 15);
        int period = Math.Clamp(plan.RoundPeriodMs, NackDelayMs, IngressWindowMs);
        long deadline = Environment.TickCount64 + (long)window.TotalMilliseconds;
        int sent = 0;
        _logger.LogInformation("[UDP-DIAG] Reverse punch from the live socket: {Packets} datagram(s) every {Period}ms toward {Targets} for up to {Window}s (nat={Nat})", packets, period, string.Join(',', targets), window.TotalSeconds, Nat.Type);
        while (sent < 240
            && Environment.TickCount64 < deadline)
        {
            foreach (var target in targets)
            {
                for (int i = 0; i < packets && sent < 240 && Environment.TickCount64 < deadline; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // SendToPeerAsync applies the same relay wrapping as every other datagram.
                    try { await SendToPeerAsync(new byte[] { 255 }, target, "reverse punch").ConfigureAwait(false); sent++; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { _logger.LogDebug("[UDP-DIAG] Reverse punch to {Target} failed: {Error}", target, ex.Message); }
                }
            }
            // Re-resolve the destinations each round.
            var widened = ReversePunchTargets.Combine(_peerEndPoint, LastProbeReceivedFrom);
            // The target list only grows. A shorter re-resolution keeps the previous destinations.
            if (widened.Length > targets.Length) targets = widened;
            // Cancellation while waiting ends the loop and returns the count, but cancellation
            // between sends throws.
            try { await Task.Delay(period, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        return sent;
    }

    // Inbound probe numbering: a numbered probe carries the marker, its index and
    // the run length after the nonce; runs are kept per sender nonce.
    private void RecordInboundProbeRun(byte[] data, int length)
    {
        if (length < ProbeRunHeaderBytes) return;
        if (data[9] != 167) return;
        int index = data[10], planned = data[11];
        // A packet whose index falls outside its own announced run length is ignored.
        if (planned == 0 || index >= planned) return;
        // Runs are keyed by the sender's nonce. Every validation sample draws a fresh nonce, so
        // each sample from the peer is counted as its own run.
        string peer = Convert.ToHexString(data, 1, 8);
        long now = Environment.TickCount64;
        lock (_peerProbeRunSync)
        {
            PruneStalePeerProbeRuns(now);
            if (!_peerProbeRuns.TryGetValue(peer, out var run))
            {
                // At most 32 runs are kept. A new sender beyond that evicts the run seen longest
                // ago.
                if (_peerProbeRuns.Count >= 32)
                {
                    // Evict the least recently seen run.
                    var oldest = _peerProbeRuns.MinBy(entry => entry.Value.LastSeenTick).Key;
                    if (oldest is not null) _peerProbeRuns.Remove(oldest);
                }
                run = new PeerProbeRun();
                _peerProbeRuns[peer] = run;
            }
            // Planned keeps the largest run length announced under this nonce.
            run.Planned = Math.Max(run.Planned, planned);
            run.Indexes.Add(index);
            run.LastSeenTick = now;
        }
    }

    /// <summary>Sums the probe runs seen within the run window: how many were planned,
    /// how many arrived, and whether the latest one is still within the window.</summary>
    private (int Planned, int Arrived, bool Current)? InboundProbeRun()
    {
        long now = Environment.TickCount64;
        lock (_peerProbeRunSync)
        {
            if (_peerProbeRuns.Count == 0) return null;
            int planned = 0, arrived = 0;
            long latest = 0;
            foreach (var run in _peerProbeRuns.Values)
            {
                // Runs last seen outside the window add nothing. With none left, the result is
                // null, and the log shows n/a.
                if (now - run.LastSeenTick > PeerProbeRunWindowMs) continue;
                planned += run.Planned;
                arrived += run.Indexes.Count;
                latest = Math.Max(latest, run.LastSeenTick);
            }
            return planned > 0 ? (planned, arrived, now - latest <= PeerProbeRunWindowMs) : null;
        }
    }

    private static bool IsValidationEcho(byte[] buffer, byte[] nonce)
    {
        // Requests carry 251 and echoes carry 250. A datagram carrying the nonce under any other
        // marker is not an echo.
        if (buffer.Length < 9 || buffer[0] != UdpWireProtocol.CtrlValidateEcho) return false; // validation probe response
        return buffer.AsSpan(1, 8).SequenceEqual(nonce);
    }

    private async Task EchoValidationAsync(byte[] request, IPEndPoint source)
    {
        // Requests too short to hold the marker and nonce get no echo.
        if (_udpClient is null || request.Length < 9) return;
        // The echo has the same length as the request, so the reply crosses the path at the size
        // the peer probed, in the opposite direction.
        var reply = new byte[request.Length];
        System.Buffer.BlockCopy(request, 0, reply, 0, request.Length);
        reply[0] = UdpWireProtocol.CtrlValidateEcho; // validation probe response
        await SendToPeerAsync(reply, source, "validation echo");
    }

    /// <summary>Logs a probe response and returns the endpoint to use for the peer:
    /// the probed endpoint when the answer came from it, otherwise the answer's
    /// source, which is also recorded as the latest probe source.</summary>
    private IPEndPoint AcceptProbeResponse(IPEndPoint probed, IPEndPoint source, int attempt)
    {
        if (source.Equals(probed))
        {
            _logger.LogInformation("UDP probe to {Endpoint} succeeded (attempt #{Attempt}, RTT={Rtt}ms)", probed, attempt, ProbeRtt?.TotalMilliseconds ?? -1);
            return probed;
        }
        _logger.LogInformation("UDP probe: answer came from {Source} instead of probed {Probed} (attempt #{Attempt}, RTT={Rtt}ms) — symmetric NAT/CGNAT remap; using answer source as peer endpoint", source, probed, attempt, ProbeRtt?.TotalMilliseconds ?? -1);
        // A remapped source becomes the latest probe source, which PunchAsync merges into its
        // targets and RepunchActiveAsync punches toward.
        LastProbeReceivedFrom = source;
        return source;
    }

    public Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default)
        => SendAsync(data, offset, length, paced: false, ct);

    /// <summary>
    /// A paced send goes on the startup lane, and an unpaced send uses no lane.
    /// </summary>
    public Task SendAsync(byte[] data, int offset, int length, bool paced, CancellationToken ct = default)
        => SendAsync(data, offset, length, paced ? PaceLane.Startup : PaceLane.None, ct);
}
