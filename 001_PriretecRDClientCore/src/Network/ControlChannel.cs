/*
 * Sends control messages through a bounded queue to a caller-supplied delivery function and tracks
 * which ones the peer confirms. Submit and SubmitAck stamp a sequence number, plus an id for tiers
 * that need acknowledgement, and enqueue the message. A pump task hands each item over, and a
 * sweeper task re-enqueues unacknowledged items when their retry time passes, until attempts or
 * the time budget run out. NoteInbound classifies arrivals, MarkHandled records processed ids, and
 * NoteAck retires pending items and feeds ControlRtoEstimator, whose timeout sets retry delays.
 * Start must run before anything is sent, and DisposeAsync stops both tasks.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Owns the outbound queue, the table of messages awaiting confirmation and the inbound sequence
/// state. Counters are updated with Interlocked so that public readers and the two background tasks
/// can run concurrently.
/// </summary>
public sealed class ControlChannel : IAsyncDisposable
{
    /// <summary>
    /// The delivery function receives the stamped JSON, the tier and the attempt number, and
    /// returns whether the hand-off succeeded. Queue capacity is at least 2, so a QueueDepth of 0
    /// still gives two slots. Wait mode never blocks here because Enqueue only uses TryWrite and
    /// handles a full queue itself.
    /// </summary>
    public ControlChannel(Func<string, ControlTier, int, ValueTask<bool>> deliver, ILogger logger, ControlChannelOptions? options = null)
    {
        _deliver = deliver;
        _logger = logger;
        _opt = options ?? ControlChannelOptions.Default;
        _queue = Channel.CreateBounded<Outbound>(new BoundedChannelOptions(Math.Max(2, _opt.QueueDepth))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });
    }

    /// <summary>
    /// A second call returns early because _pump is already set. Both tasks share the closing token
    /// captured here. Passing CancellationToken.None to Task.Run makes sure they start even after
    /// closing was requested; in that case they exit on their first wait.
    /// </summary>
    public void Start()
    {
        if (_pump != null) return;
        var token = _closing.Token;
        _pump = Task.Run(() => PumpAsync(token), CancellationToken.None);
        _sweeper = Task.Run(() => SweepAsync(token), CancellationToken.None);
    }

    /// <summary>
    /// Raised with the id and an attempt count when an acknowledged-tier message is given up. The
    /// count is 0 when the message never entered the queue (Unqueue), and otherwise it is the
    /// number of attempts made when the sweeper exhausts it. Handlers run on the thread that gave
    /// up, which may be the sweeper task.
    /// </summary>
    public event Action<long, int>? OnUnconfirmed;

    /// <summary>
    /// Raised by NoteAck only after a pending entry is removed; stray or repeated acks do not raise
    /// it.
    /// </summary>
    public event Action<long>? OnConfirmed;

    /// <summary>
    /// This is the next sequence number to be handed out, not the last one used, because _nextSeq
    /// starts at 1 and Submit takes Increment minus one.
    /// </summary>
    public long Sequence => Volatile.Read(ref _nextSeq);

    /// <summary>
    /// Counts messages the pump has handed over at least once that are not yet acknowledged,
    /// exhausted or cleared by dispose.
    /// </summary>
    public int PendingCount => _awaiting.Count;

    /// <summary>
    /// Refreshed by every NoteAck call, including acks for ids that are not pending.
    /// </summary>
    public double? SecondsSinceLastAck => SinceTick(_lastAckTick);

    /// <summary>
    /// Refreshed only by inbound messages with a readable envelope, never by unsequenced ones.
    /// </summary>
    public double? SecondsSincePeerActivity => SinceTick(_lastPeerActivityTick);

    /// <summary>
    /// Null until the estimator has either a real sample or a prior from ObservePathRtt.
    /// </summary>
    public double? ControlRttMs => _rto.SmoothedRttMs;

    /// <summary>
    /// With the queue-aware option, the value is the RTO raised to at least twice the ack interval,
    /// plus the smoothed send-queue delay, clamped to 200..30000 ms. For example, an RTO of 300, an
    /// interval of 200 and a delay of 150 give max(300, 400) + 150 = 550. Without the option it is
    /// the raw estimator value, which is 0 before any sample.
    /// </summary>
    public long RetryTimeoutMs => PerformanceOptions.QueueAwareRtoEnabled
        ? ControlQueueAwareRto.EffectiveMs(_rto.RtoMs, _opt.AckIntervalMs, SmoothedSendQueueDelayMs)
        : _rto.RtoMs;

    public double? SmoothedSendQueueDelayMs
    {
        get
        {
            // NaN, the unset marker, is mapped to null as well.
            if (Interlocked.Read(ref _sendQueueDelaySamples) == 0) return null;
            var queueDelayMs = Volatile.Read(ref _sendQueueDelayMs);
            return double.IsNaN(queueDelayMs) ? null : queueDelayMs;
        }
    }

    /// <summary>
    /// Keeps an exponential average that gives the new sample a weight of 0.25, and the first
    /// sample replaces the NaN marker directly. For example, an average of 40 and a sample of 80
    /// give 40*0.75 + 80*0.25 = 50. Negative, NaN and infinite samples are ignored.
    /// </summary>
    public void ObserveSendQueueDelay(double queueDelayMs)
    {
        if (!double.IsFinite(queueDelayMs) || queueDelayMs < 0) return;
        var previous = Volatile.Read(ref _sendQueueDelayMs);
        Volatile.Write(ref _sendQueueDelayMs, double.IsNaN(previous)
            ? queueDelayMs
            : previous * 0.75 + queueDelayMs * 0.25);
        Interlocked.Increment(ref _sendQueueDelaySamples);
    }

    /// <summary>
    /// Seeds the estimator from a round trip measured elsewhere. It only takes effect before the
    /// first control-level sample.
    /// </summary>
    public void ObservePathRtt(double rttMs) => _rto.ObservePrior(rttMs);

    /// <summary>
    /// Converts a stored Environment.TickCount64 value into elapsed seconds, with 0 reserved to
    /// mean never. For example, a tick recorded 2500 ms ago gives 2.5.
    /// </summary>
    private static double? SinceTick(long seenTick) =>
        seenTick == 0 ? null : (Environment.TickCount64 - seenTick) / 1000.0;

    /// <summary>
    /// For callers that stamped the JSON themselves. The given seq and id are used as they are and
    /// do not advance _nextSeq or _nextId. It counts as a first submission, so a full queue logs
    /// the message and reports its id as unconfirmed.
    /// </summary>
    public bool TrySubmit(string stampedJson, ControlTier tier, long id, long seq)
        => Enqueue(new Outbound(stampedJson, tier, seq, id), retry: false);

    /// <summary>
    /// True once shutdown has been requested.
    /// </summary>
    public bool IsClosing => _closing.IsCancellationRequested;

    /// <summary>
    /// Returns false when the channel is closing or when no slot could be freed. retry is true only
    /// for re-sends from the sweeper. Those are not counted as new submissions and, if they fail,
    /// are left to the sweeper instead of being reported through Unqueue.
    /// </summary>
    private bool Enqueue(Outbound item, bool retry)
    {
        if (_closing.IsCancellationRequested)
        {
            Interlocked.Increment(ref _rejected);
            return false;
        }
        if (!retry) Interlocked.Increment(ref _submitted);
        if (_queue.Writer.TryWrite(item)) return true;
        // Under load the queue can be full. Dropping the newest message here
        // would silently discard the latest state, so evict the
        // oldest supersedable item instead and let the new value take its slot.
        // The buffer therefore stays bounded without losing the freshest data.
        if (_queue.Reader.TryPeek(out var head) && head is not null && ControlTiers.IsSupersedable(head.Tier)
            && _queue.Reader.TryRead(out var evicted) && evicted is not null)
        {
            if (!ControlTiers.IsSupersedable(evicted.Tier))
            {
                // Another reader took the peeked item first; the one read here is
                // not supersedable, so it is reported as not queued.
                Unqueue(evicted, "the queue was reclaimed during teardown", Interlocked.Read(ref _superseded));
            }
            else
            {
                // Counts displaced supersedable messages. The evicted message is dropped without
                // any OnUnconfirmed report.
                var evictCount = Interlocked.Increment(ref _superseded);
                if (evictCount <= 3 || evictCount % 200 == 0)
                { // first three, then every 200th
                    _logger.LogWarning(
                        "[CONTROL] Queued {OldTier} message seq={Old} gave its slot to {NewTier} seq={New} (count={Count}, pending={Pending}, queue={Queue}, reason={Code})",
                        evicted.Tier, evicted.Seq, item.Tier, item.Seq, evictCount, PendingCount, _queue.Reader.Count, "CONTROL_QUEUE_FULL");
                }
            }
            // This second TryWrite can still fail if another writer took the freed slot first; the
            // code then falls through to rejection.
            if (_queue.Writer.TryWrite(item)) return true;
        }
        // Rejections are counted for retries too, but only first submissions are logged and
        // reported.
        var count = Interlocked.Increment(ref _rejected);
        if (!retry) Unqueue(item, "the control queue is full", count);
        return false;
    }

    /// <summary>
    /// Reports a message that never entered the queue. Only acknowledged-tier messages with a real
    /// id raise OnUnconfirmed, with attempts 0 because no pending entry exists for them yet; other
    /// tiers are only logged. count drives the same throttle: the first three are logged, then
    /// every 200th.
    /// </summary>
    private void Unqueue(Outbound item, string detail, long count)
    {
        if (count <= 3 || count % 200 == 0)
            _logger.LogError(
                "[CONTROL] Control message (tier={Tier}, seq={Seq}) was not queued: {Detail} (count={Count}, reason={Code})",
                item.Tier, item.Seq, detail, count, "CONTROL_QUEUE_FULL");
        if (ControlTiers.RequiresAcknowledgement(item.Tier) && item.Id != ControlEnvelope.NoId)
        {
            Interlocked.Increment(ref _unconfirmed);
            OnUnconfirmed?.Invoke(item.Id, 0);
        }
    }

    /// <summary>
    /// Every message uses up a sequence number, but ids are drawn only for tiers that need
    /// acknowledgement. Because both counters start at 1, Increment minus one hands out 1, 2, 3 and
    /// so on. The id is stamped into the JSON here, while the pending entry is created later by the
    /// pump.
    /// </summary>
    public bool Submit(string json, ControlTier tier)
    {
        var seq = Interlocked.Increment(ref _nextSeq) - 1;
        var id = ControlTiers.RequiresAcknowledgement(tier) ? Interlocked.Increment(ref _nextId) - 1 : ControlEnvelope.NoId;
        return Enqueue(new Outbound(ControlEnvelope.Stamp(json, seq, id), tier, seq, id), retry: false);
    }

    public bool SubmitAck(long id)
    {
        var seq = Interlocked.Increment(ref _nextSeq) - 1;
        // The acknowledgement gets its own sequence number but carries NoId, so a rejection of it
        // never raises OnUnconfirmed.
        return Enqueue(new Outbound(ControlEnvelope.Ack(seq, id), ControlTier.Ordered, seq, ControlEnvelope.NoId), retry: false);
    }

    /// <summary>
    /// Classifies an inbound message by its sequence number and updates the
    /// loss accounting. A gap in the sequence is recorded and logged.
    /// </summary>
    public ControlVerdict NoteInbound(string json, out ControlInbound inbound)
    {
        // inbound is preset so callers get a defined value even for unsequenced messages, which
        // skip all accounting.
        inbound = new ControlInbound(-1L, ControlEnvelope.NoId, ControlEnvelope.NoId);
        if (!ControlEnvelope.TryRead(json, out var seq, out var ack, out var epoch))
            return ControlVerdict.Unsequenced;

        inbound = new ControlInbound(seq, ack, epoch);

        Interlocked.Increment(ref _inbound);
        Volatile.Write(ref _lastPeerActivityTick, Environment.TickCount64);
        // _lastInboundSeq is the highest sequence number seen, or -1 before the first message. It
        // is read once, and every branch below compares against that snapshot.
        var previous = Volatile.Read(ref _lastInboundSeq);
        if (previous < 0)
        {
            // The first message only sets the high-water mark, so it never counts as a gap, even
            // if it starts above 1.
            Interlocked.CompareExchange(ref _lastInboundSeq, seq, previous);
        }
        else if (seq < previous)
        {
            // seq < previous is ambiguous: it is either a new peer channel,
            // whose counter restarted because the peer restarted its control
            // channel, or an older frame that the unordered UDP path delivered
            // late. The two cannot be told apart except by how far back they are.
            // Restart on a large jump, or on a jump back to the very start of a
            // channel by at least InboundRestartMinGap; anything else is reordering.
            var behind = previous - seq;
            // Examples: previous 100 and seq 1 gives behind 99 > 64, a restart. Previous 5 and seq
            // 1 gives behind 4 >= 2, also a restart. Previous 2 and seq 1 gives behind 1, which
            // counts as reordering, and so does previous 50 with seq 30. Both outcomes still reach
            // the handled-id check below.
            var restart = behind > InboundReorderWindow
                || (seq <= 1 && !(behind < InboundRestartMinGap));
            if (restart)
            {
                // The mark is moved down unconditionally, so later frames of the new channel are
                // measured from seq.
                Interlocked.Exchange(ref _lastInboundSeq, seq);
                _logger.LogInformation(
                    "[CONTROL] Peer sequence restarted at {Seq} (was {Previous}) — a new control channel, not a duplicate",
                    seq, previous);
            }
            else
            {
                // A reordered frame leaves the mark unchanged and is still delivered, unless its
                // id was already handled.
                var reordered = Interlocked.Increment(ref _reorderedInbound);
                if (reordered <= 3 || reordered % 200 == 0)
                    _logger.LogInformation(
                        "[CONTROL] Control message seq={Seq} arrived after seq={Previous} — reordered, not a restart (count={Count})",
                        seq, previous, reordered);
            }
        }
        else if (seq > previous)
        {
            // Raises the mark only if no other thread has moved it since it was read.
            Interlocked.CompareExchange(ref _lastInboundSeq, seq, previous);
            if (seq > previous + 1)
            {
                // For example, previous 10 and seq 14 record 3 missing messages (11, 12, 13) and
                // one gap event. If 11 arrives later, it is classified as reordering, and the
                // missing count is not reduced.
                var missing = seq - previous - 1;
                Interlocked.Add(ref _missingMessages, missing);
                var gapCount = Interlocked.Increment(ref _gaps);
                if (gapCount <= 3 || gapCount % 50 == 0)
                    _logger.LogWarning(
                        "[CONTROL] {Missing} control message(s) between seq={Previous} and seq={Seq} never arrived (gap events={Gaps}, reason={Code})",
                        missing, previous, seq, gapCount, "CONTROL_SEQUENCE_GAP");
            }
        }
        else if (ack == ControlEnvelope.NoId || Seen(ack))
        {
            // Reached only when seq equals the mark. A repeat with no id, or with an id already
            // handled, is dropped. A repeat whose id is not yet handled falls through and is
            // delivered.
            var dup = Interlocked.Increment(ref _duplicates);
            if (dup <= 3 || dup % 200 == 0)
                _logger.LogWarning(
                    "[CONTROL] Duplicate control message seq={Seq} (peer still at {Previous}) — not handled again (count={Count}, reason={Code})",
                    seq, previous, dup, "CONTROL_DUPLICATE");
            return ControlVerdict.Duplicate;
        }
        // Catches a message whose sequence number looked new, restarted or reordered but whose id
        // MarkHandled has already recorded, so it is not run a second time.
        if (ack != ControlEnvelope.NoId && Seen(ack))
        {
            var dup = Interlocked.Increment(ref _duplicates);
            if (dup <= 3 || dup % 200 == 0)
                _logger.LogInformation(
                    "[CONTROL] Control message {Id} was already handled — re-acknowledged without re-running it (count={Count}, reason={Code})",
                    ack, dup, "CONTROL_DUPLICATE");
            return ControlVerdict.Duplicate;
        }
        // The channel records the id as handled only when the caller later calls MarkHandled.
        return ControlVerdict.Deliver;
    }

    /// <summary>Convenience overload for callers that do not need the metadata.</summary>
    public ControlVerdict NoteInbound(string json)
        => NoteInbound(json, out _);

    /// <summary>
    /// Keeps the last SeenIdWindow distinct ids in insertion order and forgets the oldest once the
    /// window is exceeded. For example, a window of 3 after ids 1, 2, 3, 4 keeps 2, 3, 4, so a
    /// repeat of 1 would be delivered again. Adding a known id again does nothing and does not
    /// refresh its position.
    /// </summary>
    public void MarkHandled(long id)
    {
        if (id == ControlEnvelope.NoId) return;
        lock (_handledLock)
        {
            if (!_handledIds.TryAdd(id, 0)) return;
            _handledOrder.Enqueue(id);
            while (_handledOrder.Count > _opt.SeenIdWindow)
                _handledIds.TryRemove(_handledOrder.Dequeue(), out _);
        }
    }

    /// <returns>True when the id was still awaiting confirmation.</returns>
    public bool NoteAck(long id)
    {
        // Any ack refreshes the last-ack time, even one for an unknown id.
        Volatile.Write(ref _lastAckTick, Environment.TickCount64);
        if (!_awaiting.TryRemove(id, out var pending))
        {
            // Stray acks include unknown ids, ids already confirmed, and ids the sweeper gave up
            // on or dispose cleared.
            var count = Interlocked.Increment(ref _strayAcks);
            if (count <= 3 || count % 100 == 0)
                _logger.LogDebug("[CONTROL] Acknowledgement for control message {Id} which is not pending (count={Count}, reason={Code})", id, count, "CONTROL_DUPLICATE");
            return false;
        }
        Interlocked.Increment(ref _confirmed);
        // Karn's rule: only a message acknowledged on its first attempt
        // yields an unambiguous sample. A retried message's ack could
        // belong to either transmission, so its round trip is discarded.
        if (pending.Attempts == 1 && pending.SentTick > 0)
        {
            // SentTick is the time of the latest attempt, set by ArmAttempt just before the
            // delivery call, so the sample includes the time that call took. For example, a send
            // at tick 10000 and an ack at tick 10120 give 120 ms. A zero-length round trip is
            // discarded.
            var rtt = Environment.TickCount64 - pending.SentTick;
            if (rtt > 0) _rto.Observe(rtt);
        }
        OnConfirmed?.Invoke(id);
        if (pending.Attempts > 1)
            _logger.LogInformation("[CONTROL] Control message {Id} confirmed after {Attempts} attempt(s)", id, pending.Attempts);
        return true;
    }

    public long StrayAcks => Interlocked.Read(ref _strayAcks);

    /// <summary>
    /// Each counter is read separately, so the values may not all come from the same moment.
    /// </summary>
    public ControlChannelReport Snapshot() => new(
        Interlocked.Read(ref _submitted), Interlocked.Read(ref _sent),
        Interlocked.Read(ref _sendFailures), Interlocked.Read(ref _sendStalled),
        Interlocked.Read(ref _superseded), Interlocked.Read(ref _rejected),
        Interlocked.Read(ref _confirmed), Interlocked.Read(ref _retried),
        Interlocked.Read(ref _unconfirmed), Interlocked.Read(ref _inbound),
        Interlocked.Read(ref _gaps), Interlocked.Read(ref _missingMessages),
        Interlocked.Read(ref _duplicates), _awaiting.Count,
        SecondsSinceLastAck, SecondsSincePeerActivity, ControlRttMs, RetryTimeoutMs);

    /// <summary>
    /// Reads one item at a time, so a slow hand-off delays everything queued behind it, up to the
    /// send budget. Acknowledged-tier items are registered in _awaiting before the send, so an ack
    /// that races the send still finds its entry.
    /// </summary>
    private async Task PumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(ct))
            {
                var critical = ControlTiers.RequiresAcknowledgement(item.Tier);
                // Other tiers always go out as attempt 1 and leave no pending entry.
                var attempt = critical ? ArmAttempt(item) : 1;
                var delivered = false;
                try
                {
                    delivered = await DeliverWithBudgetAsync(item, attempt, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A message that cannot be handed over is not fatal to the
                    // pump: the confirmation engine owns its retry schedule.
                    _logger.LogWarning(ex, "[CONTROL] Control send threw (tier={Tier}, seq={Seq}, reason={Code})", item.Tier, item.Seq, "CONTROL_SEND_FAILED");
                }
                // A false return, a timeout and an exception all count as a send failure.
                if (delivered)
                {
                    Interlocked.Increment(ref _sent);
                }
                else
                {
                    var failures = Interlocked.Increment(ref _sendFailures);
                    if (critical)
                    {
                        // A critical message stays pending and is re-sent by the
                        // confirmation engine rather than being silently sunk here.
                        if (failures <= 3 || failures % 100 == 0)
                            _logger.LogWarning(
                                "[CONTROL] Confirmed message (seq={Seq}) could not be handed to the path — the retry schedule owns it now (count={Count}, reason={Code})",
                                item.Seq, failures, "CONTROL_SEND_FAILED");
                    }
                    else if (failures <= 3 || failures % 100 == 0)
                    {
                        _logger.LogWarning(
                            "[CONTROL] {Tier} control message (seq={Seq}) was not sent (count={Count}, reason={Code})",
                            item.Tier, item.Seq, failures, "CONTROL_SEND_FAILED");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // After this the loop is finished for good, and Start will not restart it because
            // _pump stays set.
            _logger.LogError(ex, "[CONTROL] Control pump stopped — control messages will not be delivered (reason={Code})", "CONTROL_SEND_FAILED");
        }
    }

    /// <summary>
    /// Hands one message to the path, but never lets a hand-off that stops
    /// inside the awaited send call hold up the entire control pump. Only
    /// calls that exceed the send budget end this way.
    /// </summary>
    private async ValueTask<bool> DeliverWithBudgetAsync(Outbound item, int attempt, CancellationToken ct)
    {
        // AsTask lets WaitAsync apply a timeout. A timeout abandons only the wait: the send itself
        // keeps running and its result is ignored. On closing, WaitAsync throws
        // OperationCanceledException, which the pump's per-item catch logs as a send failure
        // before its read loop ends.
        var send = _deliver(item.Json, item.Tier, attempt).AsTask();
        try
        {
            return await send.WaitAsync(TimeSpan.FromMilliseconds(_opt.SendBudgetMs), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            var stalled = Interlocked.Increment(ref _sendStalled);
            _logger.LogWarning(
                "[CONTROL] Control hand-off (tier={Tier}, seq={Seq}) exceeded {Budget}ms and was abandoned — the rest of the control channel keeps going (count={Count}, reason={Code})",
                item.Tier, item.Seq, _opt.SendBudgetMs, stalled, "RELAY_SEND_TIMEOUT");
            return false;
        }
    }

    /// <summary>
    /// Creates the pending entry on the first send, with the current tick as FirstQueuedTick, so
    /// the total budget counts from the first hand-off rather than from Submit. It then raises the
    /// attempt count and schedules the next retry. Clearing InFlight releases the sweeper's claim
    /// now that the retry has reached the pump. The first call returns 1, and the call after a
    /// sweeper re-enqueue returns 2.
    /// </summary>
    private int ArmAttempt(Outbound item)
    {
        var now = Environment.TickCount64;
        var pending = _awaiting.GetOrAdd(item.Id, _ => new Pending(item, now));
        lock (pending)
        {
            pending.InFlight = false;
            pending.Attempts++;
            pending.SentTick = now;
            pending.NextRetryTick = now + NextRetryDelayMs(pending.Attempts);
            return pending.Attempts;
        }
    }

    /// <summary>
    /// Every SweepIntervalMs it scans _awaiting, so retry timing is rounded up to sweep ticks. An
    /// entry is skipped while a retry is already queued (InFlight) or while its retry time has not
    /// yet come.
    /// </summary>
    private async Task SweepAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_opt.SweepIntervalMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var now = Environment.TickCount64;
                foreach (var (id, pending) in _awaiting)
                {
                    int attempts;
                    bool exhausted;
                    lock (pending)
                    {
                        if (pending.InFlight || now < pending.NextRetryTick) continue;
                        attempts = pending.Attempts;
                        // Gives up when the attempt limit is reached or the total budget since the
                        // first send is spent. With MaxAttempts 5, the fifth attempt is never
                        // followed by a sixth; the message is declared unconfirmed at the next
                        // sweep after that attempt falls due.
                        exhausted = attempts >= _opt.MaxAttempts || now - pending.FirstQueuedTick >= BudgetMs();
                        // Claims the entry under its lock, so a later sweep does not queue a
                        // second copy before the pump arms this one.
                        if (!exhausted) pending.InFlight = true;
                    }
                    if (exhausted)
                    {
                        // TryRemove settles the race with NoteAck: if the ack removed the entry
                        // first, nothing is reported.
                        if (!_awaiting.TryRemove(id, out _)) continue;
                        var unconfirmed = Interlocked.Increment(ref _unconfirmed);
                        _logger.LogError(
                            "[CONTROL] Control message {Id} was never acknowledged after {Attempts} attempt(s) — the peer or the control path is not answering (count={Count}, reason={Code})",
                            id, attempts, unconfirmed, "CONTROL_UNACKNOWLEDGED");
                        OnUnconfirmed?.Invoke(id, attempts);
                        continue;
                    }
                    // Counts attempted re-queues, including ones that then fail to enqueue.
                    Interlocked.Increment(ref _retried);
                    if (!Enqueue(pending.Item, retry: true))
                    {
                        // Could not be queued (full or closing): free the
                        // in-flight flag so a later sweep tries again.
                        lock (pending)
                        {
                            pending.InFlight = false;
                            // Backs off by the full MaxRetryMs instead of the normal schedule.
                            // Attempts is not raised because the pump never saw this try.
                            pending.NextRetryTick = now + _opt.MaxRetryMs;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CONTROL] Control retry sweep stopped — confirmed messages will not be retried (reason={Code})", "CONTROL_UNACKNOWLEDGED");
        }
    }

    /// <summary>
    /// Uses RetryTimeoutMs as it stands when each attempt is armed, so delays follow the latest
    /// RTO.
    /// </summary>
    private long NextRetryDelayMs(int attempt) => ControlRetryPolicy.DelayMs(
        attempt, RetryTimeoutMs, _opt.FirstRetryMs, _opt.MaxRetryMs, double.NaN);

    /// <summary>
    /// Recomputed on every check, so the budget also moves with the current RTO.
    /// </summary>
    private long BudgetMs() => ControlRetryPolicy.BudgetMs(
        _opt.TotalBudgetMs, RetryTimeoutMs, _opt.MaxAttempts);

    private bool Seen(long id)
    {
        // The lock is needed because MarkHandled changes _handledIds and _handledOrder together.
        lock (_handledLock)
            return _handledIds.ContainsKey(id);
    }

    /// <summary>
    /// Counts are captured before shutdown so they can be logged. Completing the writer first makes
    /// later TryWrite calls fail, and cancelling then stops both tasks, each of which gets one
    /// second. Items still queued are drained and counted as never sent, and pending entries are
    /// dropped without raising OnUnconfirmed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_closing.IsCancellationRequested) return;
        var awaiting = _awaiting.Count;
        var queued = _queue.Reader.Count;
        _queue.Writer.TryComplete();
        _closing.Cancel();
        try { if (_pump != null) await _pump.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "[CONTROL] Control pump did not finish within the drain window (reason={Code})", "CONTROL_UNACKNOWLEDGED"); }
        try { if (_sweeper != null) await _sweeper.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "[CONTROL] Control retry sweep did not stop within the drain window"); }
        var abandoned = 0;
        while (_queue.Reader.TryRead(out _)) abandoned++;
        if (abandoned > 0)
            _logger.LogError(
                "[CONTROL] {Count} control message(s) were still queued when the channel closed — they were never sent (reason={Code})",
                abandoned, "CONTROL_NOT_DELIVERED");
        if (awaiting > 0)
            _logger.LogWarning("[CONTROL] Control channel closed with {Pending} unacknowledged message(s) (reason={Code})", awaiting, "CONTROL_NOT_DELIVERED");
        _awaiting.Clear();
    }

    /// <summary>
    /// The sweeper re-enqueues this same instance, and its Json already carries the stamped seq and
    /// id, so a retry repeats them exactly.
    /// </summary>
    private sealed record Outbound(string Json, ControlTier Tier, long Seq, long Id);

    /// <summary>
    /// Mutable fields are changed under a lock on the instance itself, in ArmAttempt and
    /// SweepAsync. NoteAck reads Attempts and SentTick after removing the entry, without taking
    /// that lock.
    /// </summary>
    private sealed class Pending
    {
        public readonly Outbound Item;
        /// <summary>
        /// Set once at the first hand-off and measured against the total budget.
        /// </summary>
        public readonly long FirstQueuedTick;
        public int Attempts;
        public long NextRetryTick;
        public long SentTick;
        /// <summary>
        /// True from the sweeper's re-enqueue until the pump arms the entry again.
        /// </summary>
        public bool InFlight;
        public Pending(Outbound item, long firstQueuedTick) { Item = item; FirstQueuedTick = firstQueuedTick; }
    }

    private readonly Func<string, ControlTier, int, ValueTask<bool>> _deliver;
    private readonly ILogger _logger;
    private readonly ControlChannelOptions _opt;
    private readonly Channel<Outbound> _queue;
    private readonly ControlRtoEstimator _rto = new();
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Keyed by message id. An entry lives from the first hand-off until it is acknowledged,
    /// exhausted or cleared on dispose.
    /// </summary>
    private readonly ConcurrentDictionary<long, Pending> _awaiting = new();
    /// <summary>
    /// Gives fast lookup, while _handledOrder supplies the eviction order; both change only under
    /// _handledLock.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _handledIds = new();
    private readonly Queue<long> _handledOrder = new();
    private readonly object _handledLock = new();
    private Task? _pump;
    private Task? _sweeper;
    /// <summary>
    /// Both counters start at 1, and callers take the value before the increment.
    /// </summary>
    private long _nextSeq = 1;
    private long _nextId = 1;
    private long _submitted;
    private long _sent;
    private long _sendFailures;
    private long _sendStalled;
    private long _superseded;
    private long _rejected;
    private long _confirmed;
    private long _retried;
    private long _unconfirmed;
    private long _inbound;
    private long _gaps;
    private long _missingMessages;
    private long _duplicates;
    private long _strayAcks;
    private long _reorderedInbound;
    /// <summary>
    /// -1 means that no inbound message has arrived yet.
    /// </summary>
    private long _lastInboundSeq = -1L;
    /// <summary>
    /// A tick of 0 in these two fields means never seen.
    /// </summary>
    private long _lastAckTick;
    private long _lastPeerActivityTick;
    private long _sendQueueDelaySamples;
    /// <summary>
    /// NaN marks that no queue-delay sample exists yet.
    /// </summary>
    private double _sendQueueDelayMs = double.NaN;

    /// <summary>
    /// How far behind the high-water mark an arriving sequence may sit before it
    /// is treated as a peer restart rather than reordering.
    /// </summary>
    private const int InboundReorderWindow = 64;

    /// <summary>
    /// The smallest backward jump to the very start of a channel (seq 0 or 1)
    /// that is treated as a restart; a smaller one is classified as reordering.
    /// </summary>
    private const int InboundRestartMinGap = 2;
}
public static class ControlMessageDispatcher
{
    /// <summary>
    /// Parses the JSON, reads the string property named type, and awaits the matching handler with
    /// that type and the root element. When nothing matches, including when type is missing, the
    /// fallback runs if one is given; otherwise the message is ignored. Invalid JSON makes Parse
    /// throw a JsonException, and a type that is neither a string nor null makes GetString throw.
    /// </summary>
    public static async Task DispatchAsync(
        string json,
        IReadOnlyDictionary<string, Func<string, System.Text.Json.JsonElement, Task>> handlers,
        Func<string, System.Text.Json.JsonElement, Task>? onNoHandler = null)
    {
        // The document lives until this method finishes, which is after the awaited handler
        // completes, so a JsonElement kept beyond that points into a disposed document.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? type = null;
        if (root.TryGetProperty("type", out var typeEl)) type = typeEl.GetString();
        if (type is not null && handlers.TryGetValue(type, out var handler))
        {
            await handler(type, root);
            return;
        }
        if (onNoHandler is not null) await onNoHandler(type!, root);
    }
}
public static class ControlQueueAwareRto
{
    /// <summary>
    /// Full measured send-queue delay is added to the RTO. The result is
    /// clamped to the estimator's <c>MinRtoMs</c> and <c>MaxRtoMs</c> below.
    /// </summary>
    public const double QueueDelayFactor = 1.0;

    /// <summary>
    /// When an ack interval is set, the base is at least twice that interval. For example, an RTO
    /// of 150 with an interval of 100 gives 200, and an RTO of 0 with an interval of 50 gives 100,
    /// which the clamp then raises to 200. With no interval and no RTO sample the base is 0, and 0
    /// is returned without clamping.
    /// </summary>
    public static long EffectiveMs(long rtoMs, long ackIntervalMs, double? queueDelayMs)
    {
        var intervalFloor = Math.Max(0, ackIntervalMs);
        var baseMs = intervalFloor > 0
            ? Math.Max(Math.Max(0, rtoMs), 2 * intervalFloor)
            : rtoMs;
        if (baseMs <= 0) return 0;

        // Negative or non-finite queue delays count as 0.
        var queueMs = queueDelayMs is { } value && double.IsFinite(value)
            ? Math.Max(0, value)
            : 0;
        var effective = baseMs + queueMs * QueueDelayFactor;
        return (long)Math.Clamp(Math.Round(effective), ControlRtoEstimator.MinRtoMs, ControlRtoEstimator.MaxRtoMs);
    }
}
/// <summary>
/// A TCP-style estimator: the smoothed RTT uses a gain of 1/8 and the variance a gain of 1/4. RTO
/// is SRTT + max(1, 4*variance), clamped to 200..30000 ms. All state is guarded by _gate.
/// </summary>
public sealed class ControlRtoEstimator
{
    public const long MinRtoMs = 200;
    public const long MaxRtoMs = 30_000;

    private readonly object _gate = new();
    /// <summary>
    /// -1 means no sample or prior exists yet.
    /// </summary>
    private double _srttMs = -1;
    private double _rttVarMs;

    public double? SmoothedRttMs
    {
        get { lock (_gate) return _srttMs < 0 ? null : _srttMs; }
    }

    public bool HasSample
    {
        get { lock (_gate) return _srttMs >= 0; }
    }

    /// <summary>
    /// Zero samples are raised to 1 ms. The first sample sets SRTT to itself and the variance to
    /// half of it: 100 gives SRTT 100, variance 50 and RTO 300. A later 140 gives a variance of
    /// 0.75*50 + 0.25*40 = 47.5, an SRTT of 105 and an RTO of 105 + 190 = 295.
    /// </summary>
    public void Observe(double rttMs)
    {
        if (!double.IsFinite(rttMs) || rttMs < 0) return;
        rttMs = Math.Max(rttMs, 1.0);
        lock (_gate)
        {
            if (_srttMs < 0)
            {
                _srttMs = rttMs;
                _rttVarMs = rttMs / 2.0;
                return;
            }
            // The variance is updated first because it must use the previous SRTT.
            _rttVarMs = 0.75 * _rttVarMs + 0.25 * Math.Abs(_srttMs - rttMs);
            _srttMs = 0.875 * _srttMs + 0.125 * rttMs;
        }
    }

    /// <summary>
    /// Adopts a prior measurement as the initial estimate when no
    /// control-level sample exists yet. Ignored once the estimator has
    /// observed a real control round trip.
    /// </summary>
    public void ObservePrior(double rttMs)
    {
        // Unlike Observe, a zero value is rejected here rather than raised to 1.
        if (!double.IsFinite(rttMs) || rttMs <= 0) return;
        lock (_gate)
        {
            if (_srttMs >= 0) return; // a real sample always outranks a prior
            _srttMs = rttMs;
            _rttVarMs = rttMs / 2.0;
        }
    }

    public long RtoMs
    {
        get
        {
            lock (_gate)
            {
                // Returns 0 before any sample or prior, bypassing the clamp. After that, small
                // estimates are clamped up: for example, SRTT 20 with variance 2 gives 28, which
                // becomes 200.
                if (_srttMs < 0) return 0;
                var rto = _srttMs + Math.Max(1.0, 4.0 * _rttVarMs);
                return (long)Math.Clamp(rto, MinRtoMs, MaxRtoMs);
            }
        }
    }
}
