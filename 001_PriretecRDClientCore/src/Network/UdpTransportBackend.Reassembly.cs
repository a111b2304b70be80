using Priretec.RD.Common;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Fragment intake: drops and duplicates are COUNTED (never silent), and a
/// companion fragment of a message that already expired is reported as LATE rather than
/// recreating the buffer that was just discarded. Recreating it would leave it to expire a
/// second time with every fragment "missing", which is exactly the blind spot the
/// receive-window work is meant to remove.
/// </summary>
public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    private void HandleDataFragment(byte[] data, int length, ushort msgId, int fragIndex, int totalFrags)
    {
        // The first 6 bytes are the fragment header; length must be at least 6. The payload is
        // copied into a buffer of its own.
        var fragmentData = new byte[length - UdpWireProtocol.FragmentHeaderSize];
        Buffer.BlockCopy(data, UdpWireProtocol.FragmentHeaderSize, fragmentData, 0, fragmentData.Length);

        if (IsRecentlyExpired(msgId))
        {
            var late = Interlocked.Increment(ref _lateFragmentsForExpired);
            // Logging is throttled: the first three, then every 100th (counts 1, 2, 3, 100,
            // 200...); the counter itself counts every event.
            if (late <= 3 || late % 100 == 0)
                _logger.LogDebug("[UDP] Fragment {FragIndex} of message {MsgId} arrived after that message expired — discarded (count={Count}, reason={Code})",
                    fragIndex, msgId, late, "LATE_FRAGMENT_DISCARDED");
            return;
        }
        if (IsRecentlyCompleted(msgId))
        {
            // The "late for completed" class the stats label but used to measure nowhere:
            // the tail of a repair burst still in flight when the message is delivered.
            RecordLateDuplicateOfCompleted(msgId, fragIndex, totalFrags);
            return;
        }

        // GetOrAdd makes a racing creator share one buffer; the caps are enforced before
        // insertion, not after.
        if (!_reassemblyBuffers.TryGetValue(msgId, out var buffer))
        {
            MakeRoomForBuffer();                       // a new message never outgrows the caps
            buffer = _reassemblyBuffers.GetOrAdd(msgId, new FragmentBuffer(totalFrags, _maxFragmentPayload));
        }

        // Bytes are added only for accepted fragments, so the total stays equal to what
        // ClaimBuffer later subtracts through BufferedBytes.
        if (buffer.AddFragment(fragIndex, fragmentData))
            Interlocked.Add(ref _bufferedFragmentBytes, fragmentData.Length);
        else
            RecordFragmentDiscarded(msgId, fragIndex, totalFrags);

        // Recovered bytes are counted too, because ClaimBuffer subtracts everything the buffer
        // holds.
        var recoveredBytes = buffer.TryRecover();
        if (recoveredBytes > 0)
            Interlocked.Add(ref _bufferedFragmentBytes, recoveredBytes);

        // Checked after recovery so a message that FEC completes is delivered on this fragment.
        if (buffer.IsComplete)
            CompleteMessage(msgId, buffer, totalFrags, buffer.WasRecovered);
    }

    private void CompleteMessage(ushort msgId, FragmentBuffer buffer, int totalFrags, bool viaFec)
    {
        // Removing the buffer is the claim: only the caller whose TryRemove succeeds delivers, so
        // a fragment thread and the cleanup sweep finishing the same message deliver it once.
        if (ClaimBuffer(msgId) is null) return;

        NoteMessageCompleted();
        // Recorded so later fragments of this ID are counted as late duplicates instead of opening
        // a fresh buffer.
        RememberCompleted(msgId);
        if (buffer.NackAttempts > 0)
        {
            // A message that was asked for and completed is a message that was saved by the
            // request — which is the difference between a repair facility and decoration.
            var answered = Interlocked.Increment(ref _repairsAnswered);
            if (answered <= 5 || answered % 200 == 0)
                _logger.LogDebug("Targeted repair finished message {MsgId} after {Attempts} request(s) ({Frags} fragment(s), {Received} arrived, repaired={Count})",
                    msgId, buffer.NackAttempts, totalFrags, buffer.ReceivedCount, answered);
        }
        var payload = buffer.Assemble();
        if (viaFec)
            _logger.LogDebug("FEC recovered message {MsgId} ({Size}KB, {Frags} fragments, {Received} of them received)",
                msgId, payload.Length / 1024, totalFrags, buffer.ReceivedCount);
        RaiseDataReceived(payload, payload.Length,
            new ReassemblyEvidence(totalFrags, buffer.ReceivedCount, buffer.AgeMs, viaFec, msgId, _lastSourceEndPoint));
    }

    private void RecordFragmentDiscarded(ushort msgId, int fragIndex, int totalFrags)
    {
        // A refusal inside the fragment range is counted as a duplicate; only an index outside
        // 0..totalFrags-1 is counted as rejected.
        if (fragIndex < 0 || fragIndex >= totalFrags)
        {
            var discarded = Interlocked.Increment(ref _fragmentsRejected);
            if (discarded <= 3 || discarded % 100 == 0)
                _logger.LogWarning("[UDP] Fragment {FragIndex} of message {MsgId} is outside its {Total} fragment(s) — discarded (count={Count}, reason={Code})",
                    fragIndex, msgId, totalFrags, discarded, "FRAME_REASSEMBLY_FAILED");
            return;
        }
        var dup = Interlocked.Increment(ref _duplicateFragments);
        if (dup <= 3 || dup % 100 == 0)
            _logger.LogDebug("[UDP] Duplicate fragment {FragIndex} of message {MsgId} discarded (count={Count}, reason={Code})",
                fragIndex, msgId, dup, "STANDBY_PATH_MEDIA");
    }

    /// <summary>
    /// Exactly one caller gets the buffer back, so its bytes are subtracted from the running total
    /// once, however many threads race to claim it.
    /// </summary>
    private FragmentBuffer? ClaimBuffer(ushort msgId)
    {
        if (!_reassemblyBuffers.TryRemove(msgId, out var buffer)) return null;
        Interlocked.Add(ref _bufferedFragmentBytes, -buffer.BufferedBytes);
        return buffer;
    }

    private void MakeRoomForBuffer()
    {
        var maxBuffers = _udpSettings.ReassemblyMaxBuffers;
        var maxBytes = _udpSettings.ReassemblyMaxBufferedBytes;
        // Buffers are tested with >= so one slot is free before the new message opens; bytes are
        // tested with >, and the new fragment is added after this check, so the total can pass the
        // cap by that fragment. For example, with a cap of 64 buffers and 64 held, the oldest is
        // evicted before the 65th opens.
        while (_reassemblyBuffers.Count >= maxBuffers || Interlocked.Read(ref _bufferedFragmentBytes) > maxBytes)
        {
            KeyValuePair<ushort, FragmentBuffer>? oldest = null;
            foreach (var kvp in _reassemblyBuffers)
                if (oldest is null || kvp.Value.CreatedAt < oldest.Value.Value.CreatedAt) oldest = kvp;
            // An empty dictionary ends the loop even when a cap of zero keeps the condition true.
            if (oldest is null) return;

            var claimed = ClaimBuffer(oldest.Value.Key);
            // Another thread claimed it between the scan and the claim; the loop tests the caps
            // again.
            if (claimed is null) continue;               // it expired and went away on its own

            // Recorded as expired so its stragglers are counted as late instead of reopening a
            // buffer with every fragment missing.
            RememberExpired(oldest.Value.Key);
            var expired = NoteMessageExpired();
            var missing = claimed.TotalFragments - claimed.ReceivedCount;
            Volatile.Write(ref _lastExpiredMessageId, oldest.Value.Key);
            Volatile.Write(ref _lastExpiredMissing, missing);
            var evicted = Interlocked.Increment(ref _buffersEvicted);
            if (evicted <= 3 || evicted % 100 == 0)
                _logger.LogWarning("[UDP] Reassembly is at its limit ({Buffers} buffer(s), {Held}KB of {Cap}MB): message {MsgId} discarded with {Missing} of {Total} fragment(s) missing (expired={Expired}, evicted={Evicted}, reason={Code})",
                    _reassemblyBuffers.Count, Interlocked.Read(ref _bufferedFragmentBytes) / 1024, maxBytes / (1024 * 1024),
                    oldest.Value.Key, missing, claimed.TotalFragments, expired, evicted, "REASSEMBLY_BUFFER_EVICTED");
        }
    }

    /// <summary>
    /// How long this message is allowed to live. The window is granted on the
    /// buffer and recorded there.
    /// </summary>
    private long ReassemblyDeadlineMs(FragmentBuffer buffer)
    {
        var deadline = ReassemblyWindow.DeadlineMs(
            buffer.TotalFragments, buffer.ReceivedCount, buffer.SenderPayloadBytes,
            MediaIngressBitsPerSecond,
            _keepaliveRttMs, _keepaliveJitterMs,
            _udpSettings.ReassemblyMinTimeoutMs, _udpSettings.ReassemblyMaxTimeoutMs);
        return buffer.GrantWindow(deadline);             // granted ONCE; what NACK reads back
    }

    /// <summary>
    /// Receive-side media throughput, sampled over windows of at least one second and
    /// smoothed.
    /// </summary>
    private void TrackMediaIngress(int length)
    {
        var now = Environment.TickCount64;
        Interlocked.Add(ref _ingressWindowBytes, length);
        var start = Interlocked.Read(ref _ingressWindowStartTick);
        // A start tick of 0 means no window is open yet. The first packet only opens one, and
        // CompareExchange lets a single thread do it.
        if (start == 0)
        {
            Interlocked.CompareExchange(ref _ingressWindowStartTick, now, 0);
            return;
        }
        var span = now - start;
        if (span < IngressWindowMs) return;              // a short window is a burst, not the rate
        // Only the thread that swaps the start tick closes the window. Bytes added by losing
        // threads stay in the counter for the next window.
        if (Interlocked.CompareExchange(ref _ingressWindowStartTick, now, start) != start) return;

        var bytes = Interlocked.Exchange(ref _ingressWindowBytes, 0);
        // Example: 250,000 bytes over a 1,000 ms window give 250,000 × 8000 / 1000 = 2,000,000
        // bit/s.
        var sample = bytes * 8000.0 / span;
        // The double is stored as long bits so it can be read and written atomically through
        // Interlocked.
        var previous = BitConverter.Int64BitsToDouble(Interlocked.Read(in _mediaIngressBitsPerSecond));
        // The first sample seeds the average. After that the average moves a fraction alpha toward
        // each sample. For example, with alpha 0.25, a previous value of 2 Mbit/s and a sample of
        // 4 Mbit/s give 2.5 Mbit/s.
        var smoothed = previous <= 0 ? sample : previous + (sample - previous) * IngressSmoothingAlpha;
        Interlocked.Exchange(ref _mediaIngressBitsPerSecond, BitConverter.DoubleToInt64Bits(smoothed));
    }

    private void RememberCompleted(ushort msgId)
    {
        // Slots wrap over 256 entries, and the first write goes to slot 1. For example, the 257th
        // completion overwrites slot 1 (257 & 255 = 1). A tick of 0 marks a slot never written.
        var slot = Interlocked.Increment(ref _completedIdsWritten) & 255;
        Volatile.Write(ref _completedMessageIds[slot], msgId);
        Volatile.Write(ref _completedMessageTicks[slot], Environment.TickCount64);
    }

    /// <summary>
    /// An ID matches only within ReassemblyMaxTimeoutMs of its completion, so a wrapped ushort ID
    /// reused after that window opens a new message.
    /// </summary>
    private bool IsRecentlyCompleted(ushort msgId)
    {
        var window = _udpSettings.ReassemblyMaxTimeoutMs;
        var now = Environment.TickCount64;
        for (var i = 0; i < ExpiredIdRingSize; i++)
        {
            var tick = Volatile.Read(ref _completedMessageTicks[i]);
            if (tick == 0 || Volatile.Read(ref _completedMessageIds[i]) != msgId) continue;
            if ((now - tick) <= window) return true;
        }
        return false;
    }

    private void RecordLateDuplicateOfCompleted(ushort msgId, int fragIndex, int totalFrags)
    {
        var count = Interlocked.Increment(ref _lateFragmentsForCompleted);
        if (count <= 3 || count % 100 == 0)
            _logger.LogDebug("[UDP] Fragment {FragIndex}/{Frags} of message {MsgId} arrived after that message was delivered — duplicate discarded (count={Count}, reason={Code})",
                fragIndex, totalFrags, msgId, count, "DUPLICATE_FRAGMENT_DISCARDED");
    }

    private void RememberExpired(ushort msgId)
    {
        var slot = Interlocked.Increment(ref _expiredIdsWritten) & 255;
        Volatile.Write(ref _expiredMessageIds[slot], msgId);
        Volatile.Write(ref _expiredMessageTicks[slot], Environment.TickCount64);
    }

    private bool IsRecentlyExpired(ushort msgId)
    {
        var window = _udpSettings.ReassemblyMaxTimeoutMs;
        var now = Environment.TickCount64;
        for (var i = 0; i < ExpiredIdRingSize; i++)
        {
            var tick = Volatile.Read(ref _expiredMessageTicks[i]);
            if (tick == 0 || Volatile.Read(ref _expiredMessageIds[i]) != msgId) continue;
            if ((now - tick) <= window) return true;     // a LATE fragment, not a new message
        }
        return false;
    }

    /// <summary>
    /// Self-test of the RELAYED path: permit and bind the peer, send a one-byte
    /// probe through the relay and wait for the peer to echo it back.
    /// </summary>
    public async Task<bool> ProbeViaTurnRelayAsync(IPEndPoint peerRelayEndPoint, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_udpClient is null || _dispatcher is null || _turnServerEndPoint is null || _turnHmacKey is null)
            return false;

        _logger.LogDebug("[UDP-DIAG] TURN relay probe: permitting and binding {Peer}", peerRelayEndPoint);
        // Preparation is bounded at 2 s whatever timeout is passed. WaitAsync stops the wait on
        // cancellation; it does not stop PrepareTurnPeerAsync.
        var prepared = await PrepareTurnPeerAsync(peerRelayEndPoint, TimeSpan.FromSeconds(2)).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!prepared) return false;
        cancellationToken.ThrowIfCancellationRequested();

        // PREPARING the relay is not the same as USING it: a tiny probe can be carried
        // while real-sized datagrams are dropped. When bidirectional validation is on, a
        // second round-trip asks whether the relay path CARRIES, both ways.
        var deadline = Environment.TickCount64 + Math.Max(1, timeout.TotalMilliseconds);
        var attempt = 0;
        while (Environment.TickCount64 < deadline)
        {
            attempt++;
            var probeSentAt = Environment.TickCount64;
            try
            {
                var (frame, destination) = WrapForRelay(new byte[] { 255 }, peerRelayEndPoint);
                await _udpClient.SendAsync(frame, destination, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The tiny probe never reached the socket: the TURN server is not answering
                // the data channel at all. This is the "tunnel built, path dead" case.
                SetTurnFailure("TURN_DATA_FAILED", "the relayed probe never reached the socket");
                _logger.LogWarning(
                    "[UDP-DIAG] TURN relay probe #{Attempt} could not be sent to {Peer} ({Error}) (reason={Code})",
                    attempt, peerRelayEndPoint, ex.Message, "TURN_DATA_FAILED");
                return false;
            }

            // Each attempt waits 300 ms before sending again, so a 2 s timeout allows about six
            // attempts.
            var reply = await _dispatcher.WaitForAsync(
                d => IsRelayedProbeEcho(d, peerRelayEndPoint),
                TimeSpan.FromMilliseconds(300),
                $"TURN relay probe #{attempt}",
                cancellationToken).ConfigureAwait(false);
            if (reply is null) continue;

            // The floor of 1 ms keeps an echo that lands in the same tick from reporting a zero
            // RTT.
            RelayProbeRtt = TimeSpan.FromMilliseconds(Math.Max(1, Environment.TickCount64 - probeSentAt));
            if (_probe.BidirectionalValidation
                && !await ValidateMediaPathAsync(peerRelayEndPoint, true, cancellationToken,
                        0, RelayProbeRtt.HasValue ? RelayProbeRtt.Value.TotalMilliseconds : double.NaN).ConfigureAwait(false))
            {
                LastProbeFailedValidation = true;
                SetTurnFailure("TURN_DATA_FAILED", "the relay echoes probes but dropped the real-sized burst");
                _logger.LogWarning(
                    "TURN relay path to {Peer} answers probes yet did not carry the burst — the relay is up and video would still black out, so it is not accepted (reason={Reason}, samples={Samples}, code={Code})",
                    peerRelayEndPoint, LastValidation?.Reason ?? "unknown",
                    LastValidation?.DescribeSamples() ?? "none", "TURN_DATA_FAILED");
                return false;
            }

            _logger.LogInformation("TURN relay probe to {Peer} succeeded after {Attempts} attempt(s) ({Framing})",
                peerRelayEndPoint, attempt, FramingName(peerRelayEndPoint));
            return true;
        }

        // The tunnel can be up, both Permissions accepted and the ChannelBind acknowledged,
        // and still nothing ever comes back from the peer through the relay. This is
        // reported as a dead DATA path, not as a successful initialization.
        SetTurnFailure("TURN_DATA_FAILED", $"no relayed echo came back from {peerRelayEndPoint}");
        _logger.LogWarning(
            "[UDP-DIAG] TURN relay probe TIMEOUT after {Attempts} attempts to {Peer}: the peer was permitted and the relay still never brought an answer back (reason={Code})",
            attempt, peerRelayEndPoint, "TURN_DATA_FAILED");
        return false;
    }

    private string FramingName(IPEndPoint peer)
    {
        var channel = TurnChannelOf(peer);
        // A bound channel means ChannelData framing, shown as four hex digits; otherwise data goes
        // out as Send Indications.
        return channel is null ? "Send Indication" : $"ChannelData 0x{channel.Value:X4}";
    }

    /// <summary>
    /// A probe echo that came back either from the peer's relayed address or through the
    /// TURN server.
    /// </summary>
    private bool IsRelayedProbeEcho(PeerDatagram d, IPEndPoint peerRelayEndPoint)
        => IsProbeEchoDatagram(d)
        && (d.Source.Equals(peerRelayEndPoint) || (_turnServerEndPoint is not null && d.Source.Equals(_turnServerEndPoint)));

    /// <summary>
    /// CreatePermission for a peer's RELAYED address (RFC 5766 §9), sent with the
    /// long-term credential.
    /// </summary>
    private async Task<bool> CreatePermissionAsync(IPEndPoint peer, TimeSpan timeout)
    {
        if (_dispatcher is null || _turnServerEndPoint is null || _turnHmacKey is null) return false;

        // The request comes from a factory, so each build gets a new transaction ID and reads the
        // nonce current at that moment.
        var response = await AskCredentialedTurnAsync(() =>
        {
            var request = BuildAuthenticatedRequest(SIPSorcery.Net.STUNMessageTypesEnum.CreatePermission);
            var txid = AssignTransactionId(request);
            request.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
                SIPSorcery.Net.STUNAttributeTypesEnum.XORPeerAddress, UdpWireProtocol.BuildXorAddress(peer, txid)));
            return request;
        }, timeout, "TURN CreatePermission").ConfigureAwait(false);

        if (response is null)
        {
            SetTurnFailure("TURN_PERMISSION_FAILED", $"no answer for {peer}");
            _logger.LogWarning("TURN CreatePermission for {Peer} got no answer within {Timeout}ms (reason={Code})",
                peer, timeout.TotalMilliseconds, "TURN_PERMISSION_FAILED");
            return false;
        }

        var message = SIPSorcery.Net.STUNMessage.ParseSTUNMessage(response.Value.Buffer, response.Value.Length);
        if (message?.Header.MessageType == SIPSorcery.Net.STUNMessageTypesEnum.CreatePermissionSuccessResponse)
        {
            // A stale failure from an earlier refused peer must not keep poisoning the status
            // after the relay has accepted this one.
            SetTurnFailure(null, null);
            _logger.LogDebug("[UDP-DIAG] TURN CreatePermission succeeded for {Peer}", peer);
            return true;
        }

        var (code, reason) = DescribeTurnError(message);
        var diag = TurnFailureCode(code, "TURN_PERMISSION_FAILED");
        // Permission is granted per RELAYED address, so this failure concerns THIS peer. A later
        // success clears it again (above) — the value is the latest full answer, not a queue.
        SetTurnFailure(diag, $"CreatePermission for {peer}: {code} {reason}");
        _logger.LogWarning("TURN CreatePermission for {Peer} failed: {Code} {Reason} (reason={DiagCode})",
            peer, code != 0 ? code.ToString() : message?.Header.MessageType.ToString(), reason ?? "no error attribute", diag);
        return false;
    }

    private SIPSorcery.Net.STUNMessage BuildAuthenticatedRequest(SIPSorcery.Net.STUNMessageTypesEnum type)
    {
        var request = new SIPSorcery.Net.STUNMessage(type);
        if (_turnUsername is not null)
            request.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
                SIPSorcery.Net.STUNAttributeTypesEnum.Username, System.Text.Encoding.UTF8.GetBytes(_turnUsername)));
        if (_turnNonce is not null)
            request.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
                SIPSorcery.Net.STUNAttributeTypesEnum.Nonce, System.Text.Encoding.UTF8.GetBytes(_turnNonce)));
        if (_turnRealm is not null)
            request.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
                SIPSorcery.Net.STUNAttributeTypesEnum.Realm, System.Text.Encoding.UTF8.GetBytes(_turnRealm)));
        return request;
    }

    private static byte[] BuildSendIndication(IPEndPoint peer, byte[] data)
    {
        // A Send Indication carries no AUTHENTICATION attributes at all (RFC 5766 §10): the
        // permission it rides is tied to the Allocation that CreatePermission was sent on.
        var indication = new SIPSorcery.Net.STUNMessage(SIPSorcery.Net.STUNMessageTypesEnum.SendIndication);
        var indicationTxid = AssignTransactionId(indication);
        indication.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
            SIPSorcery.Net.STUNAttributeTypesEnum.XORPeerAddress, UdpWireProtocol.BuildXorAddress(peer, indicationTxid)));
        indication.Attributes.Add(new SIPSorcery.Net.STUNAttribute(
            SIPSorcery.Net.STUNAttributeTypesEnum.Data, data));
        // The message is encoded with no integrity key and no fingerprint, in line with the
        // no-authentication rule above.
        return indication.ToByteBuffer(null, false);
    }

    private static byte[] AssignTransactionId(SIPSorcery.Net.STUNMessage message)
    {
        var txid = UdpWireProtocol.NewTransactionId();
        message.Header.TransactionId = txid;
        return txid;
    }

    private void CleanupStaleBuffers(object? state)
    {
        var now = Environment.TickCount64;

        // Each buffer lives until its own deadline. Before it, a buffer still missing
        // fragments is a repair candidate; past it, it gets one last recovery attempt
        // and is then abandoned.
        List<(ushort MsgId, FragmentBuffer Buffer, UdpRepairSchedule.Candidate Candidate)>? repairable = null;
        foreach (var kvp in _reassemblyBuffers)
        {
            var timeout = ReassemblyDeadlineMs(kvp.Value);
            var age = now - kvp.Value.CreatedAt;
            // The deadline is computed again on every sweep, but GrantWindow returns the first
            // grant, so age is always measured against the same window.
            if (age <= timeout)
            {
                // Still getting a chance to complete. If it is waiting on fragments, it is
                // a repair candidate.
                var missing = kvp.Value.MissingCount;
                if (missing > 0)
                    (repairable ??= new(4)).Add((kvp.Key, kvp.Value,
                        new UdpRepairSchedule.Candidate(kvp.Key, (int)Math.Min(age, int.MaxValue), timeout, missing)));
                continue;
            }

            // The deadline is reached: this message is not arriving whole — give RS what it
            // has before the buffer disappears.
            var recoveredBytes = kvp.Value.MissingCount > 0 ? kvp.Value.TryRecover() : 0;
            if (recoveredBytes > 0)
                Interlocked.Add(ref _bufferedFragmentBytes, recoveredBytes);
            if (recoveredBytes > 0 && kvp.Value.IsComplete)
            {
                // CompleteMessage claims the buffer, so if a fragment thread delivered it first,
                // nothing is delivered twice.
                CompleteMessage(kvp.Key, kvp.Value, kvp.Value.TotalFragments, viaFec: true);
                continue;
            }

            var claimed = ClaimBuffer(kvp.Key);
            if (claimed is null) continue;                 // a concurrent fragment completed it first
            RememberExpired(kvp.Key);
            var expired = NoteMessageExpired();
            // Only a deadline expiry feeds the fragment-size signal; an eviction under the caps
            // does not.
            NoteReassemblyFailureForFragmentSize();
            var missingCount = claimed.TotalFragments - claimed.ReceivedCount;
            Volatile.Write(ref _lastExpiredMessageId, kvp.Key);
            Volatile.Write(ref _lastExpiredMissing, missingCount);
            _logger.LogWarning("[UDP] Message {MsgId} abandoned after {Age}ms with {Missing} of {Total} fragment(s) missing (expired={Count}, window={Window}ms, reason={Code})",
                kvp.Key, now - claimed.CreatedAt, missingCount, claimed.TotalFragments, expired, timeout,
                "FRAME_REASSEMBLY_FAILED");
        }

        // The list is complete before sorting, so urgency is ranked across every buffer in this
        // sweep.
        if (repairable is not null && repairable.Count > 0)
            AskForRepairs(repairable, now);
    }

    /// <summary>
    /// Ask for what is missing on the most endangered messages, within a fixed
    /// per-sweep budget.
    /// </summary>
    private void AskForRepairs(
        List<(ushort MsgId, FragmentBuffer Buffer, UdpRepairSchedule.Candidate Candidate)> repairable, long now)
    {
        // No socket, no peer or not active: no repair.
        if (_udpClient is null || _peerEndPoint is null || !_active)
            return;

        // Most endangered first: least time left in the window, then most fragments left
        // to ask for ("nearest-to-deadline first"; IDs wrap, so age is elapsed
        // from a timestamp, never the order in which IDs arrived).
        repairable.Sort((a, b) => UdpRepairSchedule.CompareUrgency(a.Candidate, b.Candidate));

        // The budget counts candidates tried, not requests sent: a candidate that RequestRepair
        // declines still uses a slot. For example, 11 candidates give 8 tries and 3 deferred.
        const int sweepBudget = 8;

        var limit = Math.Clamp(sweepBudget, 0, repairable.Count);
        var requestedThisSweep = 0;
        for (var i = 0; i < limit; i++)
        {
            var item = repairable[i];
            if (RequestRepair(item.MsgId, item.Buffer, item.Candidate.AgeMs, now)) requestedThisSweep++;
        }

        // Counted per sweep, so a message deferred across three sweeps adds 3.
        var deferred = repairable.Count - limit;
        if (deferred > 0)
        {
            // The messages past the cut are not gone: the next sweep re-asks for whatever is
            // still missing.
            var total = Interlocked.Add(ref _repairRequestsDeferred, deferred);
            if (total <= 5 || total % 500 == 0)
                _logger.LogDebug("[UDP] {Deferred} repair request(s) deferred to the next sweep (sent={Sent} this sweep, {Ceiling} per sweep, total deferred={Total})",
                    deferred, requestedThisSweep, sweepBudget, total);
        }
    }

    private bool RequestRepair(ushort msgId, FragmentBuffer buffer, long ageMs, long now)
    {
        // A message this young has not had time to be lost yet.
        if (ageMs < NackDelayMs) return false;

        // Nowhere to send it, or not allowed to.
        if (_udpClient is null || _peerEndPoint is null || !_active) return false;

        // More is missing than one request may name: count the refusal once per buffer,
        // however many sweeps it stays around for.
        var missing = buffer.MissingCount;
        if (missing <= 0) return false;
        var maxEntries = UdpRepairSchedule.MaxEntries(buffer.TotalFragments, missing);
        if (missing > maxEntries)
        {
            // TryNoteRefusal succeeds once per buffer, so a buffer that stays oversized across
            // sweeps is counted once.
            if (buffer.TryNoteRefusal()) Interlocked.Increment(ref _repairsRefused);
            return false;
        }

        // Too late to be answered in time: asking would only cost a datagram.
        if (!UdpRepairSchedule.CanAnswerInTime((int)Math.Min(ageMs, int.MaxValue), buffer.GrantedWindowMs,
                _keepaliveRttMs, _keepaliveJitterMs))
        {
            if (buffer.TryNoteTooLate())
            {
                var tooLate = Interlocked.Increment(ref _repairRequestsTooLate);
                if (tooLate <= 5 || tooLate % 200 == 0)
                    _logger.LogDebug("[UDP] Not asking for {Missing} fragment(s) of message {MsgId}: age {Age}ms + trip {Trip:F0}ms no longer fits its {Window}ms window (total skipped={Count})",
                        missing, msgId, ageMs,
                        (double.IsFinite(_keepaliveRttMs) ? Math.Max(0d, _keepaliveRttMs) : 0)
                            + (double.IsFinite(_keepaliveJitterMs) ? Math.Max(0d, _keepaliveJitterMs) : 0),
                        buffer.GrantedWindowMs, tooLate);
            }
            return false;
        }

        // This limits one request per buffer to every NackRepeatMs, however often the sweep runs.
        if (!buffer.TryClaimNack(now, NackRepeatMs)) return false;

        var indices = buffer.MissingIndices(maxEntries);
        // Counted once per request, however many datagrams it spans.
        var requests = Interlocked.Increment(ref _repairsRequested);

        // A NACK is chunked so it never outgrows one datagram.
        var datagrams = 0;
        // The chunks hold 8 indices each. For example, 19 missing indices go out in 3 datagrams of
        // 8, 8 and 3.
        for (var offset = 0; offset < indices.Count; offset += UdpWireProtocol.NackMaxEntries)
        {
            var chunk = indices.GetRange(offset, Math.Min(UdpWireProtocol.NackMaxEntries, indices.Count - offset));
            SendToPeerAsync(UdpWireProtocol.BuildNack(msgId, chunk), _peerEndPoint, "nack request");
            datagrams++;
        }

        if (requests <= 5 || requests % 200 == 0)
            _logger.LogDebug("[UDP] Asking {Peer} to re-send {Missing} fragment(s) of message {MsgId} in {Datagrams} datagram(s) (age={Age}ms, attempt={Attempt}, window={Window}ms, requests={Count})",
                _peerEndPoint, indices.Count, msgId, datagrams, ageMs, buffer.NackAttempts, buffer.GrantedWindowMs, requests);
        return true;
    }

    private void KeepaliveTimerCallback(object? state)
    {
        if (!_active || _disposed || _udpClient is null || _peerEndPoint is null)
            return;

        // Expire before this tick's ping is sent, so the consecutive-miss counter
        // reflects everything known up to now.
        var budget = EffectiveKeepaliveResponseTimeoutMs;
        var expired = _pings.ExpireMisses(Environment.TickCount64, budget);
        if (expired > 0)
            _logger.LogWarning("[UDP-DIAG] {Expired} keepalive ping(s) went unanswered past the {Budget}ms budget (rtt={Rtt:F0}ms, jitter={Jitter:F0}ms) — {Missed} in a row, {InFlight} still in flight",
                expired, budget, KeepaliveRttMs, KeepaliveJitterMs, _pings.ConsecutiveMisses, _pings.UnansweredCount);

        // The ping goes out after misses expire, so the deadline check below sees this tick's send
        // as well.
        SendKeepalivePing();

        if (KeepaliveDeadlineExceeded)
            _logger.LogWarning("[UDP-DIAG] Keepalive deadline exceeded: {Missed} pings unanswered, inbound silence {Silence}ms (peer legacy responses: {Legacy}, our own send failures: {SendFailures}) — handing evidence to the watchdog (reason={Code}, kind={Kind}, budget={Budget}ms, rtt={Rtt:F0}ms)",
                _pings.ConsecutiveMisses, MillisecondsSinceLastPacket, PeerUsesLegacyKeepaliveResponses,
                ConsecutiveKeepaliveSendFailures,
                "UDP_KEEPALIVE_TIMEOUT", "TRANSPORT",
                EffectiveKeepaliveResponseTimeoutMs, KeepaliveRttMs);
    }

    /// <summary>
    /// Send one probe and remember its per-write timestamp for the RTT sample, QUIC-style.
    /// </summary>
    private void SendKeepalivePing()
    {
        if (_udpClient is null || _peerEndPoint is null)
            return;

        // Only send when the ping tracker has room for another ping in flight.
        if (!_pings.CanSend) return;

        var seq = ++_nextPingSequence;
        var packet = new byte[UdpWireProtocol.KeepalivePingSize];
        packet[0] = UdpWireProtocol.CtrlKeepalivePing;
        BitConverter.TryWriteBytes(packet.AsSpan(1), seq);

        try
        {
            var (frame, destination) = WrapForPath(packet, _peerEndPoint);
            _udpClient.Send(frame, frame.Length, destination);
            // The timestamp is taken after Send returns, so the RTT sample excludes the send call.
            // TickCount64 drives miss expiry, and the Stopwatch timestamp drives the RTT.
            var sentWallTimestamp = Stopwatch.GetTimestamp();
            Interlocked.Exchange(ref _lastPingSentTick, Environment.TickCount64);
            _pings.RecordSent(seq, Environment.TickCount64, sentWallTimestamp);
            // The failure streak resets only when a ping actually leaves the socket.
            Volatile.Write(ref _consecutivePingSendFailures, 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("UDP keepalive ping could not be sent to {Peer} ({Count} in a row): {Error}",
                _peerEndPoint, Interlocked.Increment(ref _consecutivePingSendFailures), ex.Message);
            // Deliberately not converted into observed silence: our own failure to send says
            // nothing about the peer.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // Cleared first so that timer callbacks still running return at their _active check.
        _disposed = true;
        _active = false;

        _keepaliveTimer?.Dispose();
        _cleanupTimer?.Dispose();
        StopTurnRenewal();
        var renewal = _turnRenewTask;
        // The wait for renewal is bounded by TurnReleaseBudget, so a stuck renewal cannot hold up
        // disposal; the release Refresh follows it and does not run alongside it.
        if (renewal is not null)
            await Task.WhenAny(renewal, Task.Delay(TurnReleaseBudget)).ConfigureAwait(false);

        // An Allocation left to expire keeps its relayed address, permission entries
        // and bandwidth reservation on the server until its lifetime runs out. Release
        // it on the way out.
        try { await ReleaseTurnAllocationAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "TURN: the release Refresh did not complete (reason={Code})", "TURN_DATA_FAILED"); }

        // The dispatcher is stopped before the socket it reads from is closed.
        if (_dispatcher is not null)
            await _dispatcher.StopAsync();

        _udpClient?.Dispose();

        // Only once the socket is closed.
        var keepAliveSeconds = NatMappingLifetimePolicy.Resolve(_holePunch.WarmStartKeepAliveSeconds, out var keepAliveReason);
        _logger.LogDebug("[WARM] Keeper interval {Seconds}s (reason={Code})", keepAliveSeconds, keepAliveReason);
        WarmStartKeeper.Resume(EffectivePunchPort, keepAliveSeconds, _logger);

        // The credential is worth nothing once the allocation is released; don't leave
        // it on the heap.
        _turnCredential = null;
        _turnHmacKey = null;
        _turnNonce = null;
    }
}
