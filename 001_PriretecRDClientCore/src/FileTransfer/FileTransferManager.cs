using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Moves files between peers directly over TCP.
///
/// VERIFICATION OWNERSHIP: every inbound file is hashed exactly once, by the manager, AFTER
/// all of its bytes have arrived and BEFORE the file is visible at its final path or reported
/// as completed. A <see cref="FileTransferMessage.Complete"/> from the sender only means
/// "I sent everything I could" — the receiver must still hash the assembled bytes, and only
/// its verdict decides success.
/// </summary>
public sealed class FileTransferManager : IAsyncDisposable
{
    /// <summary>
    /// Floor and ceiling for how long the sender waits for the verdict after the last chunk
    /// went out. A receiver must read the assembled file back before it answers, so on a
    /// measured link the budget grows with that read-back.
    /// </summary>
    private const int MinVerdictTimeoutMs = 20_000;
    private const int MaxVerdictTimeoutMs = 120_000;
    private const int ProgressIntervalMs = 250;

    /// <summary>
    /// The reason sent back when every job slot is taken, so the remote state shows WHY an
    /// offer went nowhere instead of timing out silently.
    /// </summary>
    public const string TooManyJobsReason = "Rejected_TooManyJobs";

    /// <summary>
    /// The pending-offer queue is full. This is about queue occupancy measured in offers,
    /// never about the size of any file.
    /// </summary>
    public const string TooManyQueuedReason = "Rejected_TooManyQueuedOffers";

    /// <summary>The aggregate payload-bytes ceiling across every in-flight transfer was reached.</summary>
    public const string InFlightBytesReason = "Rejected_InFlightBytesLimit";

    /// <summary>The session is draining: every job that still could not finish was failed with this.</summary>
    public const string DrainedReason = "SessionDraining";

    /// <summary>A receiving transfer sat PENDING with no action — no accept, no reject — past the deadline.</summary>
    public const string OfferExpiredReason = "OfferExpired";

    /// <summary>
    /// Per-manager cap; the shared cap across every manager applies as well.
    /// </summary>
    public const int DefaultMaxActiveTransfers = 8;

    /// <summary>The session-wide job ceiling, shared by EVERY manager in the process.</summary>
    public const int DefaultGlobalMaxActiveTransfers = 32;
    public const int DefaultMaxQueuedOffers = 16;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes unacknowledged across this manager's senders.
    /// </summary>
    public const long DefaultMaxInFlightBytes = 64L * 1024 * 1024;

    /// <summary>How often the one-line JOB-TELEMETRY summary is logged.</summary>
    public const int TelemetryIntervalMs = 15_000;

    /// <summary>How long a received offer may sit with no accept/reject before it is failed, not leaked.</summary>
    public const int DefaultPendingOfferTimeoutMs = 300_000;

    /// <summary>
    /// Verdicts the manager keeps in the descriptor cache after a transfer ends. A
    /// delayed or re-sent verification request inside this window is still answered
    /// from the original result instead of stalling behind a timeout.
    /// </summary>
    private const int FinishedVerdictRetention = 64;

    /// <summary>Failure reason for an in-progress transfer that stopped receiving acknowledgements.</summary>
    public const string NoProgressReason = "no_verified_progress";

    private readonly ILogger<FileTransferManager> _logger;

    private int _activeJobs;
    private int _peakActiveJobs;
    private long _rejectedJobs;
    private long _rejectedQueued;
    private long _rejectedInFlightBytes;
    private long _completedJobs;
    private long _failedJobs;
    private long _cancelledJobs;
    private long _skippedJobs;

    /// <summary>
    /// PROCESS-wide admission state, shared by every manager. Guarded by
    /// <see cref="GlobalAdmissionGate"/>: admission and its counter must move together.
    /// </summary>
    private static readonly object GlobalAdmissionGate = new();
    private static int _globalActiveJobs;
    private static int _globalPeakActiveJobs;
    private static long _globalRejectedJobs;
    private static int _globalMaxActiveTransfers = DefaultGlobalMaxActiveTransfers;

    /// <summary>One gate per content key, so two sends of the same file never race over the same offer record.</summary>
    private static readonly ConcurrentDictionary<Guid, OfferGate> OfferGates = new();
    private static readonly object OfferGateSync = new();

    private readonly System.Threading.Timer? _telemetryTimer;
    private int _telemetryTicks;
    /// <summary>
    /// 0 or 1. Set once by DrainAsync and never cleared.
    /// </summary>
    private int _draining;
    private Task? _verifyWorker;
    private const int AcceptTimeoutMs = 15_000;
    private readonly Func<byte[], CancellationToken, Task> _sendDataAsync;
    private readonly Func<byte[], bool, CancellationToken, Task>? _sendDataPriorityAsync;
    private readonly Func<FileLinkBudget>? _linkBudget;
    private readonly IFileLinkObserver? _linkObserver;
    private int _activeSenders;
    private int _lastSendWindowBytes;
    private bool _disposed;

    /// <summary>
    /// Supplied by the session that owns the socket: true while the receiver has not been
    /// seen answering. Repairs are deferred while it holds.
    /// </summary>
    private readonly Func<bool>? _linkUnresponsive;

    /// <summary>How long an in-progress transfer may go without an acknowledged byte before it is failed.</summary>
    public int NoProgressTimeoutMs { get; set; } = 20_000;

    /// <summary>Optional test hook the assemblers use to inject write faults.</summary>
    public Func<int, Exception>? WriteFaultInjector { get; set; }

    private readonly ConcurrentDictionary<Guid, FileTransferState> _transfers = new();
    private readonly ConcurrentDictionary<Guid, FileTransferDescriptor> _descriptors = new();
    private readonly ConcurrentDictionary<Guid, ChunkSendLedger> _senders = new();
    private readonly ConcurrentDictionary<Guid, byte> _senderPumps = new();
    private readonly ConcurrentDictionary<Guid, ChunkedFileAssembler> _assemblers = new();
    /// <summary>
    /// Sender side: one verdict source per pumping transfer, resolved by Verified, VerifyFailed,
    /// FileError or a connection failure.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileVerifyResult>> _verdicts = new();
    private readonly ConcurrentDictionary<Guid, long> _lastProgressReport = new();

    /// <summary>
    /// Verdicts already reached for transfers whose assembly is gone — so a peer's
    /// verification request that lost a race with finalize is answered from the original
    /// result instead of stalling behind a timeout.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileVerifyResult> _receiverVerdicts = new();

    /// <summary>Outgoing offer record, kept until the peer's verdict so a reconnect can replay the offer.</summary>
    private readonly ConcurrentDictionary<Guid, string> _offerRecords = new();

    private readonly ConcurrentDictionary<Guid, FileAckCoalescer> _ackCoalescers = new();
    private readonly ConcurrentDictionary<Guid, FileBatchDescriptor> _batches = new();
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<string>> _batchPaths = new();
    private readonly ConcurrentDictionary<Guid, string> _batchDestinations = new();
    private readonly ConcurrentDictionary<Guid, FileTreeDescriptor> _trees = new();
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<string>> _treePaths = new();
    private readonly ConcurrentDictionary<Guid, FileTreeDestinationPlan> _treeDestinations = new();
    private readonly object _admissionGate = new();
    /// <summary>
    /// Ids currently holding a job slot; membership here is what makes ReleaseJob idempotent.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _admitted = new();
    /// <summary>
    /// FIFO of finished ids that drives eviction in RememberFinishedVerdict.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _finishedVerdicts = new();
    private int _maxActiveTransfers = DefaultMaxActiveTransfers;
    private int _maxQueuedOffers = DefaultMaxQueuedOffers;
    private long _maxInFlightBytes = DefaultMaxInFlightBytes;
    private int _pendingOfferTimeoutMs = DefaultPendingOfferTimeoutMs;
    private readonly ConcurrentDictionary<Guid, int> _lastLoggedWindow = new();
    /// <summary>
    /// Only VerifyLoopAsync reads; any message handler may write.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Guid> _verifications =
        System.Threading.Channels.Channel.CreateUnbounded<Guid>(new System.Threading.Channels.UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
    /// <summary>
    /// Ids queued for verification or being verified right now.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _verifying = new();
    private readonly CancellationTokenSource _lifecycle = new();

    /// <summary>How many send pumps may work at once on this link.</summary>
    private readonly SemaphoreSlim _sendSlots = new(FileWindowPolicy.MaxConcurrentSends, FileWindowPolicy.MaxConcurrentSends);

    /// <summary>The user-visible story of the transfers this manager knows about.</summary>
    public FileTransferTimeline Timeline { get; } = new(null);
    /// <summary>
    /// The last phase written to the timeline for each transfer.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileTransferPhase> _timelinePhase = new();

    /// <param name="sendDataAsync">The connection's writer for serialized messages.</param>
    /// <param name="linkBudget">Measured capacity of the outbound link. Null keeps the unmeasured defaults.</param>
    /// <param name="linkObserver">Optional observer fed the RTT and loss evidence of every ack that advances the front.</param>
    /// <param name="sendDataPriorityAsync">Optional priority-aware writer: control messages may go ahead of
    /// queued Chunk payloads; when absent every byte goes out FIFO through <paramref name="sendDataAsync"/>.</param>
    public FileTransferManager(
        ILogger<FileTransferManager> logger,
        Func<byte[], CancellationToken, Task> sendDataAsync,
        Func<FileLinkBudget>? linkBudget = null,
        IFileLinkObserver? linkObserver = null,
        int maxActiveTransfers = DefaultMaxActiveTransfers,
        int maxQueuedOffers = DefaultMaxQueuedOffers,
        long maxInFlightBytes = DefaultMaxInFlightBytes,
        Func<byte[], bool, CancellationToken, Task>? sendDataPriorityAsync = null,
        bool startTelemetryTimer = true,
        Func<bool>? linkUnresponsive = null)
    {
        _logger = logger;
        _sendDataAsync = sendDataAsync;
        _linkUnresponsive = linkUnresponsive;
        _linkBudget = linkBudget;
        _linkObserver = linkObserver;
        _sendDataPriorityAsync = sendDataPriorityAsync;
        // Assigned through the properties so their range checks apply; a value below one throws
        // from the constructor.
        MaxActiveTransfers = maxActiveTransfers;
        MaxQueuedOffers = maxQueuedOffers;
        MaxInFlightBytes = maxInFlightBytes;
        // The periodic job-health line also drives offer expiry; callers that create many
        // managers can switch it off.
        if (startTelemetryTimer)
            _telemetryTimer = new System.Threading.Timer(_ => LogTelemetry(), null,
                TelemetryIntervalMs, TelemetryIntervalMs);
    }

    private static OfferGate AcquireOfferGate(Guid contentKey)
    {
        lock (OfferGateSync)
        {
            // Users changes only under OfferGateSync. A gate is therefore never dropped from the
            // map while another caller is between GetOrAdd and its wait.
            var gate = OfferGates.GetOrAdd(contentKey, _ => new OfferGate());
            gate.Users++;
            return gate;
        }
    }

    private static void ReleaseOfferGate(Guid contentKey, OfferGate gate, bool semaphoreHeld = true)
    {
        // semaphoreHeld is false when the wait was cancelled. With a one-slot semaphore, a release
        // without a matching wait would either throw or let a second holder in.
        if (semaphoreHeld) gate.Semaphore.Release();
        lock (OfferGateSync)
        {
            gate.Users--;
            if (gate.Users == 0)
                OfferGates.TryRemove(new KeyValuePair<Guid, OfferGate>(contentKey, gate));
        }
    }

    private FileLinkBudget CurrentLinkBudget()
        => _linkBudget?.Invoke() ?? FileLinkBudget.Unmeasured;

    /// <summary>
    /// How many received offers may wait unanswered (<see cref="TooManyQueuedReason"/>).
    /// Nothing here refuses a single file for being too large.
    /// </summary>
    public int MaxQueuedOffers
    {
        get => Volatile.Read(ref _maxQueuedOffers);
        set
        {
            // A rejected value throws before the store, so the previous setting stays in force.
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value),
                "At least one offer must be queueable");
            Volatile.Write(ref _maxQueuedOffers, value);
        }
    }

    /// <summary>
    /// Upper bound on payload bytes held in flight across every active transfer.
    /// Admission of a new transfer is refused once the aggregate reaches it.
    /// </summary>
    public long MaxInFlightBytes
    {
        get => Interlocked.Read(ref _maxInFlightBytes);
        set
        {
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value),
                "At least one byte must be in flight");
            Interlocked.Exchange(ref _maxInFlightBytes, value);
        }
    }

    /// <summary>Received or sent offers still waiting for an accept/reject.</summary>
    public int PendingOfferCount =>
        _transfers.Values.Count(s => s.Status == FileTransferStatus.Pending);

    /// <summary>
    /// How long a received offer may wait for an answer before it is failed and its slot
    /// freed. Zero to disable.
    /// </summary>
    public int PendingOfferTimeoutMs
    {
        get => Volatile.Read(ref _pendingOfferTimeoutMs);
        set
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value),
                "A timeout cannot be negative");
            Volatile.Write(ref _pendingOfferTimeoutMs, value);
        }
    }

    /// <summary>Accepted send pumps waiting for a send slot.</summary>
    public int QueuedSendCount =>
        Math.Max(0, _senderPumps.Count - ActiveSendCount);

    /// <summary>Offers turned away because the pending queue was already full.</summary>
    public long RejectedQueuedOfferCount => Interlocked.Read(ref _rejectedQueued);

    /// <summary>Transfers refused because the aggregate in-flight byte ceiling was reached.</summary>
    public long RejectedInFlightByteCount => Interlocked.Read(ref _rejectedInFlightBytes);

    /// <summary>Which gate would refuse a new transfer right now, evaluated in a fixed order.</summary>
    private enum AdmissionResult
    {
        Admitted,
        TooManyJobs,
        TooManyQueued,
        TooManyInFlightBytes,
    }

    /// <summary>Read-only evaluation of the admission gates — admits nothing.</summary>
    private AdmissionResult DescribeAdmission()
    {
        // A draining manager refuses every new job with the job-limit reason. The checks run in a
        // fixed order, so when several gates are closed at once the caller sees the first one: job
        // caps, then the pending-offer queue, then the byte ceiling.
        if (Volatile.Read(ref _draining) != 0) return AdmissionResult.TooManyJobs;
        if (ActiveJobCount >= MaxActiveTransfers) return AdmissionResult.TooManyJobs;
        if (GlobalActiveJobCount >= GlobalMaxActiveTransfers) return AdmissionResult.TooManyJobs;
        // PendingOfferCount counts pending transfers in both directions, so offers this side sent
        // also fill the queue.
        if (PendingOfferCount >= MaxQueuedOffers) return AdmissionResult.TooManyQueued;
        if (AggregateInFlightBytes >= MaxInFlightBytes) return AdmissionResult.TooManyInFlightBytes;
        return AdmissionResult.Admitted;
    }

    private static string ReasonOf(AdmissionResult result) => result switch
    {
        AdmissionResult.TooManyQueued => TooManyQueuedReason,
        AdmissionResult.TooManyInFlightBytes => InFlightBytesReason,
        _ => TooManyJobsReason,
    };

    /// <summary>Throws an actionable error when admission is refused, naming the gate that refused.</summary>
    private void ThrowIfAdmissionRefused(string source)
    {
        var refusal = DescribeAdmission();
        if (refusal == AdmissionResult.Admitted) return;
        // Guid.Empty because no transfer id exists yet at this point.
        RecordJobRejection(Guid.Empty, source, refusal);
        throw new FileTransferJobLimitException(ReasonOf(refusal));
    }

    private void RecordJobRejection(Guid transferId, string source,
                                    AdmissionResult result = AdmissionResult.TooManyJobs)
    {
        Interlocked.Increment(ref _rejectedJobs);
        Interlocked.Increment(ref _globalRejectedJobs);
        if (result == AdmissionResult.TooManyQueued) Interlocked.Increment(ref _rejectedQueued);
        if (result == AdmissionResult.TooManyInFlightBytes) Interlocked.Increment(ref _rejectedInFlightBytes);
        FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "admission_refused", transferId,
            FileTransferPhase.Pending, 0, 0, 0,
            $"reason={ReasonOf(result)} source={source} {JobTelemetryLine}");
    }

    /// <summary>Admits a transfer item if the job cap allows; counts it otherwise.</summary>
    private bool TryAdmit(Guid transferId, string source) => TryAdmit(transferId, source, out _);

    /// <summary>Admits a transfer item, naming the gate that refused it.</summary>
    private bool TryAdmit(Guid transferId, string source, out string reason)
    {
        reason = string.Empty;
        // Locks are always taken in this order: this manager's gate, then the global gate.
        // ReleaseJob takes only the global gate, so the two are never acquired the other way
        // round.
        lock (_admissionGate)
        {
            if (_admitted.ContainsKey(transferId)) return true; // a re-send never double-counts

            var refusal = DescribeAdmission();
            if (refusal != AdmissionResult.Admitted)
            {
                reason = ReasonOf(refusal);
                RecordJobRejection(transferId, source, refusal);
                return false;
            }
            // Reserved inside the lock so two concurrent admissions can never both slip past
            // the ceiling; released in ReleaseJob together with the per-manager pair.
            lock (GlobalAdmissionGate)
            {
                // DescribeAdmission read the global count without this lock, so another manager
                // may have taken the last shared slot since then. The check is repeated here,
                // under the same lock as the increment, so two managers can never both pass a
                // ceiling with one slot left.
                if (_globalActiveJobs >= GlobalMaxActiveTransfers)
                {
                    reason = TooManyJobsReason;
                    RecordJobRejection(transferId, source, AdmissionResult.TooManyJobs);
                    return false;
                }

                _globalActiveJobs++;
                if (_globalActiveJobs > _globalPeakActiveJobs)
                    Volatile.Write(ref _globalPeakActiveJobs, _globalActiveJobs);
            }
            _admitted[transferId] = 0;
            var active = Interlocked.Increment(ref _activeJobs);
            if (active > _peakActiveJobs) Volatile.Write(ref _peakActiveJobs, active);
            FileTransferLog.Lifecycle(_logger, LogLevel.Debug, "admitted", transferId,
                FileTransferPhase.Pending, 0, 0, 0, $"source={source} {JobTelemetryLine}");
            return true;
        }
    }

    /// <summary>Releases a job's admission slot exactly once (idempotent).</summary>
    private bool ReleaseJob(Guid transferId, Action? outcome = null)
    {
        // Whoever removes the id from _admitted first does the accounting, and only that caller's
        // outcome counter runs. Any later call is a no-op whatever outcome it passes, so the first
        // terminal path decides whether the job counts as completed, failed, cancelled or skipped.
        if (!_admitted.TryRemove(transferId, out _)) return false;
        Interlocked.Decrement(ref _activeJobs);
        lock (GlobalAdmissionGate)
        {
            // The shared count never goes below zero, even if releases across managers outnumber
            // admissions.
            if (_globalActiveJobs > 0) _globalActiveJobs--;
        }
        outcome?.Invoke();
        _logger.LogDebug("[FILE-JOBS] released id={TransferId} {Counters}", transferId, JobTelemetryLine);
        return true;
    }

    /// <summary>
    /// Sends the Accept; if it cannot be delivered the transfer is failed, and the exception
    /// still reaches the caller that asked for the accept.
    /// </summary>
    private async Task SendAcceptOrFailAsync(Guid transferId, FileTransferState state,
                                             CancellationToken ct)
    {
        try
        {
            await SendMessageAsync(new FileTransferMessage.Accept(transferId), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Fail runs before the rethrow, so the slot is freed even though the caller sees the
            // exception.
            Fail(state, $"accept could not be sent: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Raises an event handler; a subscriber that throws is logged instead of breaking the
    /// transfer's own bookkeeping.
    /// </summary>
    private void RaiseSafely(EventHandler<FileTransferState>? handler, FileTransferState state, string eventName)
    {
        if (handler is null) return;
        try
        {
            handler(this, state);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FILE-XFER] event={Event} id={TransferId} reason=subscriber_threw",
                eventName, state.TransferId);
        }
    }

    /// <summary>
    /// Releases an admitted job that never became a running transfer: its state, descriptor,
    /// offer record and every tracking entry go with it.
    /// </summary>
    private void AbandonAdmittedJob(Guid transferId, string reason, Exception? error = null)
    {
        _transfers.TryRemove(transferId, out var state);
        _descriptors.TryRemove(transferId, out _);
        ForgetBatch(transferId);
        ForgetTree(transferId);
        ForgetVerdict(transferId);
        DeleteOfferRecord(transferId);
        _lastProgressReport.TryRemove(transferId, out _);
        state?.Cleanup();
        // No TransferFailed event is raised: the job was never shown as a running transfer.
        if (!ReleaseJob(transferId, CountFailed)) return; // another path already accounted for it
        FileTransferLog.Failed(_logger, transferId, FileTransferPhase.Pending, 0, 0, 0,
            $"abandoned before it became a job: {reason}", error);
    }

    /// <summary>
    /// Named entry points for the counters, so the telemetry line reads as intent.
    /// Interlocked-incremented: completions run concurrently on the transfer threads.
    /// </summary>
    private void CountCompleted() => Interlocked.Increment(ref _completedJobs);
    private void CountFailed() => Interlocked.Increment(ref _failedJobs);
    private void CountCancelled() => Interlocked.Increment(ref _cancelledJobs);
    private void CountSkipped() => Interlocked.Increment(ref _skippedJobs);
    /// <summary>A local reject is counted as a failed job, not a cancelled or skipped one.</summary>
    private void CountLocalReject() => Interlocked.Increment(ref _failedJobs);

    /// <summary>Keeps a finished transfer's descriptor and verdict for a bounded number of later transfers.</summary>
    private void RememberFinishedVerdict(Guid transferId)
    {
        // The limit is a count, not a time. With 64 retained, the 65th finished transfer evicts
        // the oldest one's descriptor and stored verdict. After that, a late VerifyRequest for the
        // evicted id is no longer answered from the cache.
        _finishedVerdicts.Enqueue(transferId);
        while (_finishedVerdicts.Count > FinishedVerdictRetention &&
               _finishedVerdicts.TryDequeue(out var evicted))
        {
            _descriptors.TryRemove(evicted, out _);
            _receiverVerdicts.TryRemove(evicted, out _);
        }
    }

    private void ForgetVerdict(Guid transferId)
    {
        _descriptors.TryRemove(transferId, out _);
        _receiverVerdicts.TryRemove(transferId, out _);
    }

    /// <summary>
    /// The verdict budget: the floor when the link is unmeasured, otherwise three ack timeouts
    /// plus the time to move one window plus ten seconds, clamped to the floor and ceiling.
    /// </summary>
    private static int VerdictTimeoutMs(FileLinkBudget budget)
    {
        if (!budget.IsMeasured) return MinVerdictTimeoutMs;
        // Time to put one full window on the wire: bytes × 8 bits × 1000 ms ÷ bits per second.
        // Example: a 1,048,576-byte window at 10,000,000 bps takes about 839 ms. With a 500 ms ack
        // timeout the total is 1,500 + 839 + 10,000 = 12,339 ms, which the clamp raises to 20,000.
        var windowMs = FileWindowPolicy.WindowBytes(budget, FileWindowPolicy.ChunkSizeBytes(budget)) * 8000d / budget.RateBps;
        var totalMs = FileWindowPolicy.AckTimeoutMs(budget) * 3 + windowMs + 10_000d;
        // Whatever the budget, the sender never waits less than 20 s or more than 120 s for a
        // verdict.
        return (int)Math.Clamp(totalMs, MinVerdictTimeoutMs, MaxVerdictTimeoutMs);
    }

    /// <summary>
    /// Fails every TRACKED transfer when the connection they rode has died. Without this a
    /// dead link strands every tracked transfer and keeps its admission slot.
    /// </summary>
    public void FailActiveTransfers(string reason) => FailActiveTransfers(reason, false);

    /// <summary>
    /// Connection-scoped failure. With <paramref name="preserveJournal"/> the transfers are
    /// interrupted instead: their temp assembly and offer record stay so the same file can resume.
    /// Every sender still waiting for a verdict is answered with the failure.
    /// </summary>
    public void FailActiveTransfers(string reason, bool preserveJournal)
    {
        // A snapshot is taken first, because Fail and Interrupt remove entries while the loop
        // runs.
        var active = _transfers.Values.ToArray();
        FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "fault", Guid.Empty,
            FileTransferPhase.Done, 0, 0, 0,
            $"failing={active.Length} reason={reason} {JobTelemetryLine}");
        foreach (var transfer in active)
        {
            var detail = $"{reason} (phase={transfer.Phase}, acked={transfer.BytesTransferred}/{transfer.FileSize}, idle={transfer.IdleMs}ms)";
            if (preserveJournal) Interrupt(transfer, detail);
            else Fail(transfer, detail);
        }
        // Answered after the loop so a pump waiting on its verdict wakes with the failure instead
        // of its own timeout, even when preserveJournal kept the transfer resumable.
        foreach (var verdict in _verdicts.Values.ToArray())
            verdict.TrySetResult(FileVerifyResult.Failure(reason));
    }

    private bool LinkIsUnresponsive() => _linkUnresponsive?.Invoke() ?? false;

    private void LogTimeline(Guid transferId, LogLevel level)
    {
        var lines = Timeline.Render(20);
        if (lines.Count == 0) return;
        _logger.Log(level, "[FILE-TIMELINE] id={TransferId} lines={Count}\n{Timeline}",
            transferId, lines.Count, string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Pauses every unfinished transfer while the link is down: they show Reconnecting and
    /// their senders hold repairs until the link comes back.
    /// </summary>
    public void SuspendForReconnect(string reason)
    {
        var paused = 0;
        foreach (var state in _transfers.Values)
        {
            // Every running status is paused. An offer still Pending keeps waiting for its answer
            // and its expiry, so a resume does not turn it into a running transfer.
            if (state.Status is FileTransferStatus.Pending
                             or FileTransferStatus.Rejected or FileTransferStatus.Cancelled
                             or FileTransferStatus.Failed or FileTransferStatus.Completed
                             or FileTransferStatus.Skipped)
                continue;
            state.Status = FileTransferStatus.Reconnecting;
            state.ErrorMessage = reason;
            state.Phase = FileTransferPhase.AwaitingAck;
            paused++;
        }
        foreach (var (transferId, ledger) in _senders)
        {
            if (_transfers.TryGetValue(transferId, out var state) && state.Status == FileTransferStatus.Reconnecting)
                ledger.HoldRepairsUntilResume();
        }
        if (paused > 0)
        {
            Timeline.Record("link", $"down — {reason} ({paused} job(s) paused)");
            FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "fault", Guid.Empty,
                FileTransferPhase.AwaitingAck, 0, 0, 0,
                $"suspend_for_reconnect jobs={paused} reason={reason} {JobTelemetryLine}");
        }
    }

    /// <summary>
    /// Resumes the paused transfers: receivers re-announce what they already hold, and senders
    /// hold repairs until the first ack after the reconnect.
    /// </summary>
    public void ResumeAfterReconnect()
    {
        foreach (var (transferId, assembler) in _assemblers)
        {
            // An assembler with nothing received has nothing to re-announce.
            if (assembler.ReceivedChunks <= 0) continue;
            var bitmap = assembler.AckBitmapWindow(out var firstChunk);
            // Not awaited; SendResumeAckAsync swallows its own errors, so one dead send cannot
            // stop the loop.
            _ = SendResumeAckAsync(transferId, assembler.AckedBytes, bitmap, firstChunk);
        }

        var resumed = 0;
        foreach (var state in _transfers.Values)
        {
            if (state.Status != FileTransferStatus.Reconnecting) continue;
            state.Status = FileTransferStatus.InProgress;
            state.ErrorMessage = null;
            state.Touch();
            resumed++;
        }
        foreach (var (transferId, ledger) in _senders)
        {
            if (_transfers.TryGetValue(transferId, out var state) && state.Status == FileTransferStatus.InProgress)
                ledger.HoldRepairsUntilFirstAck(TimeSpan.FromSeconds(1));
        }
        if (resumed > 0)
        {
            Timeline.Record("link", $"up — resuming {resumed} job(s) from the acknowledged offset");
            FileTransferLog.Lifecycle(_logger, LogLevel.Information, "progress", Guid.Empty,
                FileTransferPhase.Sending, 0, 0, 0,
                $"resume_after_reconnect jobs={resumed} {JobTelemetryLine}");
        }
    }

    /// <summary>Workers currently sending.</summary>
    public int ActiveSendCount => Volatile.Read(ref _activeSenders);

    /// <summary>Window value the most recent dispatch was sized with.</summary>
    public int LastSendWindowBytes => Volatile.Read(ref _lastSendWindowBytes);

    /// <summary>Sent-but-unacknowledged payload bytes of every active send on this manager.</summary>
    public long AggregateInFlightBytes => _senders.Values.Sum(ledger => ledger.InFlightBytes);

    /// <summary>
    /// The job cap, mutable between transfers. Guards against zero/negative values so the
    /// cap can never be configured into uselessness.
    /// </summary>
    public int MaxActiveTransfers
    {
        get => Volatile.Read(ref _maxActiveTransfers);
        set
        {
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value),
                "At least one job must be admitted");
            Volatile.Write(ref _maxActiveTransfers, value);
        }
    }

    /// <summary>
    /// The SHARED job cap — see <see cref="DefaultGlobalMaxActiveTransfers"/>. Configure once
    /// per process at startup.
    /// </summary>
    public static int GlobalMaxActiveTransfers
    {
        get => Volatile.Read(ref _globalMaxActiveTransfers);
        set
        {
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value),
                "At least one job must be admitted");
            Volatile.Write(ref _globalMaxActiveTransfers, value);
        }
    }

    /// <summary>Transfers currently running on THIS manager.</summary>
    public int ActiveJobCount => Volatile.Read(ref _activeJobs);

    /// <summary>Highest <see cref="ActiveJobCount"/> ever observed on this manager.</summary>
    public int PeakActiveJobCount => Volatile.Read(ref _peakActiveJobs);

    /// <summary>Transfers currently running across EVERY manager in the process.</summary>
    public static int GlobalActiveJobCount => Volatile.Read(ref _globalActiveJobs);

    /// <summary>Highest <see cref="GlobalActiveJobCount"/> ever observed in this process.</summary>
    public static int GlobalPeakActiveJobCount => Volatile.Read(ref _globalPeakActiveJobs);

    /// <summary>Offers turned away since this manager was constructed.</summary>
    public long RejectedJobCount => Interlocked.Read(ref _rejectedJobs);

    /// <summary>Offers turned away by any manager since the process started.</summary>
    public static long GlobalRejectedJobCount => Interlocked.Read(ref _globalRejectedJobs);

    /// <summary>Jobs that reached a verified completion (sent or received).</summary>
    public long CompletedJobCount => Interlocked.Read(ref _completedJobs);

    /// <summary>Jobs that ended in a real failure.</summary>
    public long FailedJobCount => Interlocked.Read(ref _failedJobs);

    /// <summary>Jobs that ended because the local side cancelled them.</summary>
    public long CancelledJobCount => Interlocked.Read(ref _cancelledJobs);

    /// <summary>Jobs the destination already had (skip policy).</summary>
    public long SkippedJobCount => Interlocked.Read(ref _skippedJobs);

    /// <summary>One-line summary of the job counters.</summary>
    public string JobTelemetryLine =>
        string.Join(' ',
            $"active={ActiveJobCount}/{MaxActiveTransfers}",
            $"peak={PeakActiveJobCount}",
            $"global={GlobalActiveJobCount}/{GlobalMaxActiveTransfers}",
            $"globalPeak={GlobalPeakActiveJobCount}",
            $"rejected={RejectedJobCount}",
            $"globalRejected={GlobalRejectedJobCount}",
            $"completed={CompletedJobCount}",
            $"failed={FailedJobCount}",
            $"cancelled={CancelledJobCount}",
            $"skipped={SkippedJobCount}");

    public event EventHandler<FileTransferState>? TransferStarted;
    public event EventHandler<FileTransferState>? TransferProgress;
    public event EventHandler<FileTransferState>? TransferCompleted;
    public event EventHandler<FileTransferState>? TransferFailed;
    public event EventHandler<FileTransferState>? TransferSkipped;

    /// <summary>Raised when a peer offers a file and the local side has not yet accepted or rejected it.</summary>
    public event EventHandler<FileTransferState>? IncomingTransferRequest;

    /// <summary>All transfers the manager currently knows about.</summary>
    public IEnumerable<FileTransferState> GetTransfers() => _transfers.Values;

    /// <summary>Removes a finished transfer from the known-transfers list. No-op for in-flight ones.</summary>
    public bool Dismiss(Guid transferId)
    {
        if (!_transfers.TryGetValue(transferId, out var state)) return false;
        if (state.Status is FileTransferStatus.Pending or FileTransferStatus.InProgress or FileTransferStatus.Reconnecting)
            return false;
        if (!_transfers.TryRemove(transferId, out _)) return false;
        ForgetVerdict(transferId);
        return true;
    }

    /// <summary>Snapshot of the known batches (both sent and received).</summary>
    public IEnumerable<FileBatchDescriptor> GetBatches() => _batches.Values;
    public IEnumerable<FileTreeDescriptor> GetTrees() => _trees.Values;

    /// <summary>Transfers the local disk still holds bytes for, resumable with no sender involved.</summary>
    public IReadOnlyList<ResumableTransferInfo> GetResumableTransfers() => ResumableTransferStore.ListIncoming();

    /// <summary>
    /// Resends a file that is still on disk. The offer reuses the saved id and chunk plan, so
    /// the peer's journal can resume from the prefix it already acknowledged.
    /// </summary>
    public Task ResumeSendAsync(Guid fileId, CancellationToken ct = default)
    {
        if (fileId == Guid.Empty) throw new ArgumentException("A resume needs the file id the earlier offer used", nameof(fileId));
        // The source path comes from the resumable store; without an entry for the id the resume
        // cannot go on.
        if (!ResumableTransferStore.TryGetSource(fileId, out var path))
            throw new FileNotFoundException($"فایل مبدأ انتقال {fileId} دیگر در دسترس نیست — ادامه از همان مسیر قبلی ممکن نیست", fileId.ToString());
        if (!File.Exists(path)) throw new FileNotFoundException("فایل مبدأ برای ادامه پیدا نشد", path);
        _logger.LogInformation("Resuming send {FileId} from {Path} — the offer keeps its id and chunk plan", fileId, path);
        // The id itself is not passed on. SendFileAsync rehashes the file and reuses the earlier
        // id only if its offer record still matches name, size and SHA-256.
        return SendFileAsync(path, ct);
    }

    /// <summary>
    /// Accepts a known offer into a destination directory under its own safe file name; the
    /// assembler then resumes against its journal when one exists.
    /// </summary>
    public Task ResumeTransferAsync(Guid transferId, string destinationDirectory, CancellationToken ct = default)
    {
        if (!_transfers.TryGetValue(transferId, out _))
            throw new InvalidOperationException($"Transfer {transferId} not found");
        if (_trees.ContainsKey(transferId))
            throw new InvalidOperationException($"Transfer {transferId} is a directory tree; use AcceptTreeAsync");
        if (!_descriptors.TryGetValue(transferId, out var descriptor))
            throw new InvalidOperationException($"Transfer {transferId} has no descriptor to verify against");
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("A resume needs a destination directory", nameof(destinationDirectory));
        var fileName = FileBatchDescriptor.SafeFileName(descriptor.FileName);
        // An offer name that sanitizes to nothing is refused.
        if (fileName.Length == 0)
            throw new InvalidOperationException($"Transfer {transferId} has no safe destination name");
        var destination = Path.Combine(Path.GetFullPath(destinationDirectory), fileName);
        return AcceptTransferAsync(transferId, destination, ct, DuplicatePolicy.Rename);
    }

    public async Task SendFileAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("File not found", filePath);
        // Admits nothing; it fails fast before the whole file is hashed. The real reservation is
        // TryAdmit, once the id is known.
        ThrowIfAdmissionRefused("send-file");

        var fileInfo = new FileInfo(filePath);
        var budget = CurrentLinkBudget();

        // Content identity for resume: the same prefix of the same file maps to the same offer
        // record, so sending it again reuses the earlier id and chunk plan and the receiver's
        // journal has something to resume against.
        var sha256 = await HashPrefixAsync(filePath, fileInfo.Length, ct).ConfigureAwait(false);
        var contentKey = FileTransferJournal.ContentKey(fileInfo.Name, fileInfo.Length, sha256);
        var offerPath = Path.Combine(Path.GetTempPath(), "Priretec.RD", "outgoing", $"{contentKey:N}.offer");

        Guid transferId = Guid.Empty;
        int chunkSize = 65536;
        // The gate is counted before the wait, so ReleaseOfferGate removes it only when no caller
        // is using it or waiting on it.
        var gate = AcquireOfferGate(contentKey);
        var semaphoreHeld = false;
        var admitted = false;
        FileTransferState state;
        FileTransferDescriptor descriptor;
        try
        {
            // Two sends of the same content are serialized here, because both would read and
            // rewrite the same offer record file.
            await gate.Semaphore.WaitAsync(ct).ConfigureAwait(false);
            semaphoreHeld = true;

            // Reuse needs name, size and hash to match. The earlier chunk size is kept even if the
            // current link budget would pick another, so the peer sees the same chunk plan as
            // before.
            if (FileTransferJournal.TryRead(offerPath, out var prior, out _) &&
                prior.FileName == fileInfo.Name && prior.FileSize == fileInfo.Length &&
                string.Equals(prior.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Same content as an offer the peer may already have.
                transferId = prior.FileId;
                chunkSize = prior.ChunkSize;
            }
            else
            {
                transferId = Guid.NewGuid();
                chunkSize = FileWindowPolicy.ChunkSizeBytes(budget);
            }

            // A re-send of an id that still holds a slot returns true without taking a second one.
            if (!TryAdmit(transferId, "send-file", out var refusal))
                throw new FileTransferJobLimitException(refusal);
            admitted = true;

            state = new FileTransferState(transferId, fileInfo.Name, (ulong)fileInfo.Length, FileTransferDirection.Sending)
            {
                LocalPath = filePath,
                Status = FileTransferStatus.Pending,
            };

            descriptor = FileTransferDescriptor.Create(
                transferId, fileInfo.Name, fileInfo.Length, chunkSize, sha256);

            _transfers[transferId] = state;
            _descriptors[transferId] = descriptor;

            FileTransferJournal.Write(offerPath, descriptor, ReadOnlySpan<byte>.Empty);
            _offerRecords[transferId] = offerPath;
            ResumableTransferStore.RememberSource(transferId, filePath);
        }
        catch (Exception ex)
        {
            // Only an admitted job has anything to undo; a refused TryAdmit throws straight
            // through.
            if (admitted) AbandonAdmittedJob(transferId, $"offer preparation failed: {ex.Message}", ex);
            throw;
        }
        finally
        {
            // Runs whether or not the offer was prepared, so a gate never outlives its users.
            ReleaseOfferGate(contentKey, gate, semaphoreHeld);
        }

        _logger.LogInformation(
            "Requesting file transfer: {Filename} ({Size} bytes, {Chunks} chunks of {ChunkKB}KB, sha256={Hash}, rate={RateMbps:F1}Mbps, rtt={Rtt:F0}ms, window={WindowKB}KB)",
            state.Filename, state.FileSize, descriptor.TotalChunks, descriptor.ChunkSize / 1024, sha256[..16] + "…",
            budget.RateBps / 1e6, budget.RttMs, FileWindowPolicy.WindowBytes(budget, descriptor.ChunkSize) / 1024);

        var request = new FileTransferMessage.Request(
            transferId, state.Filename, state.FileSize, chunkSize, descriptor.TotalChunks, sha256, "", "");
        try
        {
            await SendMessageAsync(request, ct);
        }
        catch (Exception sendEx)
        {
            // The offer itself cannot be delivered, so no verdict message will ever arrive.
            AbandonAdmittedJob(transferId, $"offer could not be sent: {sendEx.Message}", sendEx);
            throw;
        }
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "offer_sent", transferId,
            FileTransferPhase.Pending, 0, descriptor.FileSize, 0,
            $"name={state.Filename} chunks={descriptor.TotalChunks} chunkBytes={descriptor.ChunkSize} sha256={sha256}");

        // Re-announce the offer every few seconds in case one was lost; if nobody answers
        // within the window the transfer is failed instead of left pending.
        _ = Task.Run(async () =>
        {
            // Example: the offer is re-sent at about 3, 6, 9, 12 and 15 s, then failed if it is
            // still Pending.
            var deadline = Environment.TickCount64 + AcceptTimeoutMs;
            try
            {
                // Cancelling the caller's token ends the re-announcements and also skips the
                // "never accepted" failure; the transfer is left as it stands.
                while (!ct.IsCancellationRequested && Environment.TickCount64 < deadline)
                {
                    await Task.Delay(3000, ct).ConfigureAwait(false);
                    if (!_transfers.TryGetValue(transferId, out var stillPending) ||
                        stillPending.Status != FileTransferStatus.Pending) return;
                    try { await SendMessageAsync(request, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { _logger.LogDebug("Retrying the offer for {TransferId} failed: {Error}", transferId, ex.Message); }
                }
                if (_transfers.TryGetValue(transferId, out var pending) &&
                    pending.Status == FileTransferStatus.Pending)
                {
                    Fail(pending, "peer never accepted the transfer");
                }
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        // Raised only after the offer reached the writer; an offer that could not be sent was
        // abandoned above without this event.
        RaiseSafely(TransferStarted, state, "started");
    }

    /// <summary>
    /// Sends several files as one transfer: one accept covers all of them, one verified
    /// stream moves the bytes, and the receiver splits them at the end.
    /// </summary>
    public Task SendFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        if (filePaths is null || filePaths.Count == 0)
            throw new ArgumentException("A batch needs at least one file", nameof(filePaths));
        return SendFilesCoreAsync(filePaths, ct);
    }

    private async Task SendFilesCoreAsync(IReadOnlyList<string> filePaths, CancellationToken ct)
    {
        ThrowIfAdmissionRefused("send-batch");
        var budget = CurrentLinkBudget();
        var chunkSize = FileWindowPolicy.ChunkSizeBytes(budget);
        var (entries, aggregateHash) = await HashBatchAsync(filePaths, chunkSize, ct).ConfigureAwait(false);

        // Compared case-insensitively because every member lands in one destination directory
        // under its own name. With two equal names, the second would overwrite the first during
        // the split.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            if (!names.Add(entry.FileName))
                throw new ArgumentException($"Two batch files have the same name '{entry.FileName}'", nameof(filePaths));
        }

        var batch = new FileBatchDescriptor
        {
            BatchId = Guid.NewGuid(),
            Files = entries,
            AggregateSha256 = aggregateHash,
            ChunkSize = chunkSize,
        };
        var descriptor = BatchDescriptorOf(batch);
        if (!TryAdmit(batch.BatchId, "send-batch", out var refusal))
            throw new FileTransferJobLimitException(refusal);

        FileTransferState state;
        FileTransferMessage.Request request;
        try
        {
            state = new FileTransferState(batch.BatchId, $"batch ({entries.Count} files)", (ulong)batch.TotalBytes,
                FileTransferDirection.Sending)
            {
                Status = FileTransferStatus.Pending,
            };
            _batches[batch.BatchId] = batch;
            _batchPaths[batch.BatchId] = filePaths.ToArray();
            _transfers[batch.BatchId] = state;
            _descriptors[batch.BatchId] = descriptor;
            // Registered at offer time; SendChunksAsync replaces it when the pump starts.
            _verdicts[batch.BatchId] = new TaskCompletionSource<FileVerifyResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            var contentKey = FileTransferJournal.ContentKey("batch.bin", batch.TotalBytes, aggregateHash);
            var offerPath = Path.Combine(Path.GetTempPath(), "Priretec.RD", "outgoing", $"{contentKey:N}.offer");
            FileTransferJournal.Write(offerPath, descriptor, ReadOnlySpan<byte>.Empty);
            _offerRecords[batch.BatchId] = offerPath;

            // The single-file fields stay empty. The receiver checks the tree and batch JSON
            // first, so a matching batch never reaches the single-file validation.
            request = new FileTransferMessage.Request(batch.BatchId, string.Empty, 0, 0, 0, string.Empty, batch.ToJson(), "");
            _logger.LogInformation("Requesting batch of {Count} files ({Bytes} bytes, {Chunks} chunks of {ChunkKB}KB)",
                entries.Count, batch.TotalBytes, batch.TotalChunks, chunkSize / 1024);
            await SendMessageAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AbandonAdmittedJob(batch.BatchId, $"batch offer failed: {ex.Message}", ex);
            throw;
        }

        _ = Task.Run(async () =>
        {
            var deadline = Environment.TickCount64 + AcceptTimeoutMs;
            try
            {
                while (!ct.IsCancellationRequested && Environment.TickCount64 < deadline)
                {
                    await Task.Delay(3000, ct).ConfigureAwait(false);
                    if (!_transfers.TryGetValue(batch.BatchId, out var stillPending) ||
                        stillPending.Status != FileTransferStatus.Pending) return;
                    try { await SendMessageAsync(request, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { _logger.LogDebug("Retrying batch offer for {BatchId} failed: {Error}", batch.BatchId, ex.Message); }
                }
                if (_transfers.TryGetValue(batch.BatchId, out var pending) &&
                    pending.Status == FileTransferStatus.Pending)
                    Fail(pending, "peer never accepted the batch");
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        RaiseSafely(TransferStarted, state, "started");
    }

    /// <summary>
    /// Directory-tree transfer: a folder moves WITH its structure, as ONE offer id, ONE
    /// declared total and ONE aggregate hash. Symlinks and reparse points are never followed.
    /// </summary>
    public Task SendDirectoryAsync(string rootDirectory, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("A directory root is required", nameof(rootDirectory));
        return SendDirectoryCoreAsync(rootDirectory, ct);
    }

    private async Task SendDirectoryCoreAsync(string rootDirectory, CancellationToken ct)
    {
        ThrowIfAdmissionRefused("send-tree");
        var root = Path.GetFullPath(rootDirectory);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Directory not found: " + root);
        if (IsReparsePoint(root))
            throw new IOException("Directory root is a symlink or reparse point and is not followed: " + root);

        var (files, directories, emptyFiles) = EnumerateTree(root);
        if (files.Count == 0)
            throw new ArgumentException("A directory tree needs at least one non-empty file to carry the shared verification stream", nameof(rootDirectory));

        var budget = CurrentLinkBudget();
        var chunkSize = FileWindowPolicy.ChunkSizeBytes(budget);
        var (entries, aggregateHash) = await HashTreeAsync(files, chunkSize, ct).ConfigureAwait(false);

        var tree = new FileTreeDescriptor
        {
            TreeId = Guid.NewGuid(),
            Files = entries,
            Directories = directories,
            EmptyFiles = emptyFiles,
            AggregateSha256 = aggregateHash,
            ChunkSize = chunkSize,
        };
        var descriptor = BatchDescriptorOf(tree.ToBatch());
        if (!TryAdmit(tree.TreeId, "send-tree", out var refusal))
            throw new FileTransferJobLimitException(refusal);

        FileTransferState state;
        FileTransferMessage.Request request;
        try
        {
            state = new FileTransferState(tree.TreeId,
                $"directory ({files.Count} files, {directories.Count} empty directories)",
                (ulong)tree.TotalBytes, FileTransferDirection.Sending)
            {
                LocalPath = root,
                Status = FileTransferStatus.Pending,
            };
            _trees[tree.TreeId] = tree;
            _treePaths[tree.TreeId] = files.Select(x => x.FullPath).ToArray();
            _transfers[tree.TreeId] = state;
            _descriptors[tree.TreeId] = descriptor;
            _verdicts[tree.TreeId] = new TaskCompletionSource<FileVerifyResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The tree id is part of the content key, so a tree's offer record is never reused by
            // a later send of the same folder.
            var contentKey = FileTransferJournal.ContentKey($"tree:{tree.TreeId:N}", tree.TotalBytes, aggregateHash);
            var offerPath = Path.Combine(Path.GetTempPath(), "Priretec.RD", "outgoing", $"{contentKey:N}.offer");
            FileTransferJournal.Write(offerPath, descriptor, ReadOnlySpan<byte>.Empty);
            _offerRecords[tree.TreeId] = offerPath;

            request = new FileTransferMessage.Request(tree.TreeId, string.Empty, 0, 0, 0, string.Empty, "", tree.ToJson());
            _logger.LogInformation("Requesting directory {Root} ({Files} files, {Dirs} empty directories, {Bytes} bytes, {Chunks} chunks)",
                root, files.Count, directories.Count, tree.TotalBytes, tree.TotalChunks);
            await SendMessageAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AbandonAdmittedJob(tree.TreeId, $"tree offer failed: {ex.Message}", ex);
            throw;
        }

        _ = Task.Run(async () =>
        {
            var deadline = Environment.TickCount64 + AcceptTimeoutMs;
            try
            {
                while (!ct.IsCancellationRequested && Environment.TickCount64 < deadline)
                {
                    await Task.Delay(3000, ct).ConfigureAwait(false);
                    if (!_transfers.TryGetValue(tree.TreeId, out var stillPending) ||
                        stillPending.Status != FileTransferStatus.Pending) return;
                    try { await SendMessageAsync(request, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { _logger.LogDebug("Retrying tree offer for {TreeId} failed: {Error}", tree.TreeId, ex.Message); }
                }
                if (_transfers.TryGetValue(tree.TreeId, out var pending) &&
                    pending.Status == FileTransferStatus.Pending)
                    Fail(pending, "peer never accepted the directory tree");
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        RaiseSafely(TransferStarted, state, "started");
    }

    /// <summary>
    /// Directory-tree receive into one destination root. Every entry destination is resolved
    /// and checked for containment before anything is accepted.
    /// </summary>
    public Task AcceptTreeAsync(Guid treeId, string destinationDirectory, CancellationToken ct = default) =>
        AcceptTreeAsync(treeId, destinationDirectory, (relative, isDirectory) =>
            Priretec.RD.Client.Core.Network.Tcp.TcpFileDestination.ResolveRelative(
                destinationDirectory, relative, isDirectory), ct);

    /// <summary>
    /// Accepts a directory tree with an explicit destination mapping. <paramref name="resolver"/>
    /// returns the full local path for a tree-relative entry; any path that falls outside the
    /// destination directory is refused.
    /// </summary>
    public async Task AcceptTreeAsync(Guid treeId, string destinationDirectory,
        FileTreePathResolver resolver, CancellationToken ct = default)
    {
        if (!_trees.TryGetValue(treeId, out var tree))
            throw new InvalidOperationException($"Directory tree {treeId} not found");
        if (!_transfers.TryGetValue(treeId, out var state))
            throw new InvalidOperationException($"Directory tree {treeId} has no transfer state");
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("A directory tree needs a destination directory", nameof(destinationDirectory));

        // The plan is built before the state changes. A tree with an escaping path throws here and
        // stays Pending.
        Directory.CreateDirectory(destinationDirectory);
        var root = Path.GetFullPath(destinationDirectory);
        var plan = BuildTreePlan(tree, root, resolver);
        var descriptor = BatchDescriptorOf(tree.ToBatch());
        var tempDir = Path.Combine(Path.GetTempPath(), "Priretec.RD", "incoming");
        state.LocalPath = Path.Combine(tempDir, $"tree-{treeId:N}.assembled");
        state.Status = FileTransferStatus.InProgress;
        state.StartTime = DateTimeOffset.UtcNow;
        state.BytesTransferred = 0;

        ChunkedFileAssembler assembler;
        try
        {
            // Trees and batches are assembled non-resumable; only single files resume from a
            // journal.
            assembler = new ChunkedFileAssembler(
                descriptor, tempDir, resumable: false, resumeScope: root, logger: _logger)
            {
                WriteFaultInjector = WriteFaultInjector,
            };
        }
        catch (IOException diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
        {
            // Disk full while creating the assembly fails the transfer without ever sending an
            // Accept.
            await FailDiskFullAsync(treeId, diskFull);
            return;
        }
        // Registered before the Accept goes out, so chunks that follow it immediately find the
        // assembler.
        _assemblers[treeId] = assembler;
        _treeDestinations[treeId] = plan;

        _logger.LogInformation("Accepted directory tree {TreeId} assembling before {Directory}", treeId, root);
        // A failed Accept fails the transfer and rethrows to the caller, so TransferStarted is not
        // raised for it.
        await SendAcceptOrFailAsync(treeId, state, ct);
        RaiseSafely(TransferStarted, state, "started");
    }

    public async Task AcceptBatchAsync(Guid batchId, string destinationDirectory, CancellationToken ct = default)
    {
        if (!_batches.TryGetValue(batchId, out var batch))
            throw new InvalidOperationException($"Batch {batchId} not found");
        if (!_transfers.TryGetValue(batchId, out var state))
            throw new InvalidOperationException($"Batch {batchId} has no transfer state");
        if (!_descriptors.TryGetValue(batchId, out var descriptor))
            throw new InvalidOperationException($"Batch {batchId} has no descriptor");
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("A batch needs a destination directory", nameof(destinationDirectory));

        Directory.CreateDirectory(destinationDirectory);
        var destination = Path.GetFullPath(destinationDirectory);
        var tempDir = Path.Combine(Path.GetTempPath(), "Priretec.RD", "incoming");

        state.LocalPath = Path.Combine(tempDir, $"batch-{batchId:N}.assembled");
        state.Status = FileTransferStatus.InProgress;
        state.StartTime = DateTimeOffset.UtcNow;
        state.BytesTransferred = 0;

        ChunkedFileAssembler assembler;
        try
        {
            assembler = new ChunkedFileAssembler(descriptor, tempDir, resumable: false,
                                                 resumeScope: destination, logger: _logger)
            {
                WriteFaultInjector = WriteFaultInjector,
            };
        }
        catch (IOException diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
        {
            await FailDiskFullAsync(batchId, diskFull);
            return;
        }
        _assemblers[batchId] = assembler;
        _batchDestinations[batchId] = destination;

        _logger.LogInformation("Accepted batch {BatchId} ({Count} files) assembling before {Directory}",
            batchId, batch.Files.Count, destination);
        await SendAcceptOrFailAsync(batchId, state, ct);
        RaiseSafely(TransferStarted, state, "started");
    }

    /// <summary>
    /// Starts receiving a previously offered transfer, saving it to the given path. The
    /// default duplicate policy is <see cref="DuplicatePolicy.Rename"/>, overridable per call.
    /// </summary>
    public async Task AcceptTransferAsync(Guid transferId, string savePath, CancellationToken ct = default,
                                          DuplicatePolicy policy = DuplicatePolicy.Rename)
    {
        if (!_transfers.TryGetValue(transferId, out var state))
            throw new InvalidOperationException($"Transfer {transferId} not found");
        if (!_descriptors.TryGetValue(transferId, out var descriptor))
            throw new InvalidOperationException($"Transfer {transferId} has no descriptor to verify against");

        // Skip decides BEFORE the Accept is sent: no bytes flow and the job leaves the active set.
        if (policy == DuplicatePolicy.Skip && (File.Exists(savePath) || Directory.Exists(savePath)))
        {
            await SkipTransferAsync(transferId, $"Skipped: destination already exists ({savePath})");
            return;
        }

        state.LocalPath = savePath;
        state.Status = FileTransferStatus.InProgress;
        state.Phase = FileTransferPhase.Sending;
        state.StartTime = DateTimeOffset.UtcNow;
        state.BytesTransferred = 0;
        state.Touch();

        // Assemble in a temp file, never straight at the destination. The assembler resumes
        // from a confirmed-prefix journal when one exists and matches this exact file hash,
        // so a sender that reconnects after a network drop does not have to start over.
        var tempDir = Path.Combine(Path.GetTempPath(), "Priretec.RD", "incoming");
        var tempScope = Path.GetFullPath(savePath);
        ChunkedFileAssembler assembler;
        try
        {
            assembler = new ChunkedFileAssembler(descriptor, tempDir, resumable: true,
                                                 resumeScope: tempScope, policy: policy,
                                                 logger: _logger)
            {
                WriteFaultInjector = WriteFaultInjector,
            };
        }
        catch (IOException diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
        {
            await FailDiskFullAsync(transferId, diskFull);
            return;
        }
        _assemblers[transferId] = assembler;
        // Bytes already confirmed in the journal count as transferred from the start, so progress
        // does not drop to zero on a resume.
        if (assembler.ResumedFromJournal)
        {
            // The bytes already confirmed on disk count as transferred from the first moment.
            state.BytesTransferred = (ulong)assembler.AckedBytes;
            _logger.LogInformation(
                "Resuming transfer {TransferId} from {Received}/{Total} confirmed chunks ({Bytes} bytes) before {Path}",
                transferId, assembler.ReceivedChunks, assembler.TotalChunks, assembler.AckedBytes, savePath);
        }
        else
        {
            _logger.LogInformation("Accepted transfer {TransferId}; assembling to a .part file before {Path}", transferId, savePath);
        }

        await SendAcceptOrFailAsync(transferId, state, ct);
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "accepted", transferId,
            FileTransferPhase.Sending, assembler.AckedBytes, descriptor.FileSize, 0,
            $"dest={savePath} temp={assembler.TempPath} resumed={assembler.ResumedFromJournal} policy={policy}");

        // Tell a sender that is replaying after a reconnect exactly what we already hold, so it
        // resumes past that point rather than retransmitting the prefix we still have.
        if (assembler.ReceivedChunks > 0)
        {
            var bitmap = assembler.AckBitmapWindow(out var firstChunk);
            await SendMessageAsync(
                new FileTransferMessage.ChunkAck(transferId, (ulong)assembler.AckedBytes, bitmap, firstChunk), ct);
        }

        RaiseSafely(TransferStarted, state, "started");
    }

    /// <summary>Rejects a pending incoming transfer.</summary>
    public async Task RejectTransferAsync(Guid transferId, string reason = "Rejected by user", CancellationToken ct = default)
    {
        // Local teardown runs before the Reject is sent, so nothing stays tracked even if the send
        // then throws.
        if (_transfers.TryRemove(transferId, out var state))
        {
            state.Status = FileTransferStatus.Rejected;
            state.ErrorMessage = reason;
            state.Cleanup();
        }
        // Counted as a failed job only if the id still held its slot.
        ReleaseJob(transferId, CountLocalReject);
        ForgetVerdict(transferId);
        Cleanup(transferId, abandon: true);
        DeleteOfferRecord(transferId);
        _logger.LogInformation("Rejected transfer {TransferId}: {Reason}", transferId, reason);
        await SendMessageAsync(new FileTransferMessage.Reject(transferId, reason), ct);
    }

    /// <summary>
    /// Destination already exists and policy is Skip: refuse the item, remove its tracking,
    /// and report Skipped. No transfer work is queued, hashed or sent.
    /// </summary>
    private async Task SkipTransferAsync(Guid transferId, string reason)
    {
        if (_transfers.TryRemove(transferId, out var skippedState))
        {
            skippedState.Status = FileTransferStatus.Skipped;
            skippedState.ErrorMessage = reason;
            skippedState.Cleanup();

            _logger.LogInformation("Skipped transfer {TransferId}: {Reason}", transferId, reason);
            TransferSkipped?.Invoke(this, skippedState);
            ReleaseJob(transferId, CountSkipped);
            ForgetVerdict(transferId);
        }
        await CleanupAsync(transferId, abandon: true).ConfigureAwait(false);
        DeleteOfferRecord(transferId);
        // Best effort: the sender may already have closed the connection.
        await SendBestEffortAsync(new FileTransferMessage.Reject(transferId, reason), transferId).ConfigureAwait(false);
    }

    /// <summary>Cancels an in-progress transfer.</summary>
    public async Task CancelTransferAsync(Guid transferId, CancellationToken ct = default)
    {
        if (_transfers.TryRemove(transferId, out var state))
        {
            state.Status = FileTransferStatus.Cancelled;
            // A cancelled verdict ends this transfer's send pump without failing it.
            _verdicts.GetValueOrDefault(transferId)?.TrySetCanceled();
            state.Cleanup();
            RaiseSafely(TransferFailed, state, "failed");
            ReleaseJob(transferId, CountCancelled);
            ForgetVerdict(transferId);
        }
        Cleanup(transferId, abandon: true);
        DeleteOfferRecord(transferId);
        // Sent after the local teardown, so nothing stays held even if the send then throws.
        if (state is not null)
            await SendMessageAsync(new FileTransferMessage.FileError(transferId, "Cancelled"), ct);
    }

    /// <summary>Feed an inbound file-transfer protocol message to the manager.</summary>
    public async Task HandleMessageAsync(FileTransferMessage message, CancellationToken ct = default)
    {
        switch (message)
        {
            case FileTransferMessage.Request request:
                await HandleRequestAsync(request, ct);
                break;
            case FileTransferMessage.Accept accept:
                await HandleAcceptAsync(accept, ct);
                break;
            case FileTransferMessage.Reject reject:
                HandleReject(reject);
                break;
            case FileTransferMessage.Chunk chunk:
                await HandleChunkAsync(chunk, ct);
                break;
            case FileTransferMessage.ChunkAck ack:
                HandleChunkAck(ack);
                break;
            case FileTransferMessage.VerifyRequest verifyRequest:
                await HandleVerifyRequestAsync(verifyRequest, ct);
                break;
            case FileTransferMessage.Verified verified:
                HandleVerified(verified);
                break;
            case FileTransferMessage.VerifyFailed failed:
                HandleVerifyFailed(failed);
                break;
            case FileTransferMessage.Complete complete:
                _logger.LogDebug(
                    "Transfer {TransferId}: sender finished sending; waiting for the hash verdict", complete.TransferId);
                break;
            case FileTransferMessage.FileError error:
                HandleError(error);
                break;
            case FileTransferMessage.Progress progress:
                HandleProgress(progress);
                break;
        }
    }

    private async Task HandleRequestAsync(FileTransferMessage.Request request, CancellationToken ct)
    {
        // A duplicate offer for a transfer that is still Pending gets no answer. Only an already
        // accepted one is answered again.
        if (_transfers.ContainsKey(request.TransferId))
        {
            // Already own this transfer. If it was accepted, answer again: the first Accept
            // may have been lost.
            if (_assemblers.ContainsKey(request.TransferId))
                await SendMessageAsync(new FileTransferMessage.Accept(request.TransferId), ct);
            return;
        }

        string refusal;
        // Admission comes before the offer is parsed. Every offer, well-formed or not, is refused
        // when a gate is closed, and the reason travels back in the Reject.
        if (!TryAdmit(request.TransferId, "incoming-offer", out refusal))
        {
            await SendMessageAsync(new FileTransferMessage.Reject(request.TransferId, refusal), ct);
            return;
        }

        // Once the offer's state is tracked, the slot belongs to that state and is released by its
        // normal end paths. The catch below undoes only an admission that no state owns yet.
        var pendingAdmission = true;
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "offer_received", request.TransferId,
            FileTransferPhase.Pending, 0, (long)request.FileSize,
            0, $"name={request.Filename} sha256={request.Sha256 ?? "-"}");
        try
        {
            // Directory-tree offer.
            if (!string.IsNullOrEmpty(request.TreeJson) &&
                FileTreeDescriptor.TryParse(request.TreeJson, out var tree) && tree is not null &&
                tree.TreeId == request.TransferId)
            {
                var treeDescriptor = BatchDescriptorOf(tree.ToBatch());
                var treeState = new FileTransferState(request.TransferId,
                    $"directory ({tree.Files.Count} files, {tree.Directories.Count} empty directories)",
                    (ulong)tree.TotalBytes, FileTransferDirection.Receiving)
                {
                    Status = FileTransferStatus.Pending,
                };
                _trees[request.TransferId] = tree;
                _transfers[request.TransferId] = treeState;
                _descriptors[request.TransferId] = treeDescriptor;
                pendingAdmission = false;
                _logger.LogInformation("Incoming directory tree request: {Files} files, {Dirs} empty directories",
                    tree.Files.Count, tree.Directories.Count);
                RaiseIncomingRequest(treeState);
                return;
            }

            // Multi-file batch offer.
            if (!string.IsNullOrEmpty(request.BatchJson) &&
                FileBatchDescriptor.TryParse(request.BatchJson, out var batch) && batch is not null &&
                batch.BatchId == request.TransferId)
            {
                var batchDescriptor = BatchDescriptorOf(batch);
                var batchState = new FileTransferState(request.TransferId,
                    $"batch ({batch.Files.Count} files)", (ulong)batch.TotalBytes, FileTransferDirection.Receiving)
                {
                    Status = FileTransferStatus.Pending,
                };
                _batches[request.TransferId] = batch;
                _transfers[request.TransferId] = batchState;
                _descriptors[request.TransferId] = batchDescriptor;
                pendingAdmission = false;
                _logger.LogInformation("Incoming batch request: {Count} files ({Bytes} bytes, {Chunks} chunks)",
                    batch.Files.Count, batch.TotalBytes, batchDescriptor.TotalChunks);
                RaiseIncomingRequest(batchState);
                return;
            }

            // The offer must carry its own integrity description. A transfer that cannot be
            // described cannot be verified, so it is refused.
            var chunkSize = request.ChunkSize > 0 ? request.ChunkSize : 65536;
            // Reached when no tree or batch JSON matched the transfer id. Missing values default
            // to 64 KiB chunks and a rounded-up chunk count; example: 150,000 bytes → 3 chunks.
            var totalChunks = request.TotalChunks > 0
                ? request.TotalChunks
                : (int)((request.FileSize + (ulong)chunkSize - 1) / (ulong)chunkSize);

            var descriptor = new FileTransferDescriptor(
                request.TransferId,
                request.Filename,
                (long)request.FileSize,
                chunkSize,
                totalChunks,
                request.Sha256 ?? string.Empty);

            if (!descriptor.IsValid)
            {
                _logger.LogWarning("Transfer {TransferId} offered without a size, chunk plan or SHA-256 — rejected", request.TransferId);
                await SendMessageAsync(
                    new FileTransferMessage.Reject(request.TransferId, "Sender did not provide chunk size, chunk count or SHA-256"), ct);
                // No state was tracked for this offer, so the slot is given back here.
                if (pendingAdmission) ReleaseJob(request.TransferId, CountFailed);
                return;
            }

            _logger.LogInformation(
                "Incoming file transfer request: {Filename} ({Size} bytes, {Chunks} chunks)",
                request.Filename, request.FileSize, totalChunks);

            var state = new FileTransferState(
                request.TransferId, request.Filename, request.FileSize, FileTransferDirection.Receiving)
            {
                Status = FileTransferStatus.Pending,
            };

            _transfers[request.TransferId] = state;
            _descriptors[request.TransferId] = descriptor;
            pendingAdmission = false;

            // Ownership of the user's answer passes to the app/UI layer through this event.
            // The manager neither accepts nor rejects here.
            RaiseIncomingRequest(state);
        }
        catch (Exception offerEx) when (pendingAdmission)
        {
            AbandonAdmittedJob(request.TransferId, $"incoming offer could not be tracked: {offerEx.Message}", offerEx);
            throw;
        }
    }

    /// <summary>Raises the incoming-offer event; a throwing subscriber is logged, not propagated.</summary>
    private void RaiseIncomingRequest(FileTransferState state)
    {
        try
        {
            IncomingTransferRequest?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FILE-XFER] event={Event} id={TransferId} phase={Phase} reason=handler_threw",
                "offer_received", state.TransferId, state.Phase);
        }
    }

    private Task HandleAcceptAsync(FileTransferMessage.Accept accept, CancellationToken ct)
    {
        if (!_transfers.TryGetValue(accept.TransferId, out var state) ||
            !_descriptors.TryGetValue(accept.TransferId, out var descriptor))
        {
            _logger.LogWarning("Accept for unknown transfer {TransferId}", accept.TransferId);
            return Task.CompletedTask;
        }

        // An accept is acted on only while the offer is still live, and a duplicate accept
        // never starts a second send pump for the same transfer.
        if (state.Status is FileTransferStatus.Rejected or FileTransferStatus.Cancelled
                          or FileTransferStatus.Failed or FileTransferStatus.Completed
                          or FileTransferStatus.Skipped
            || !_senderPumps.TryAdd(accept.TransferId, 0))
        {
            _logger.LogDebug("Accept for {TransferId} ignored: a send pump already owns it (status {Status})",
                accept.TransferId, state.Status);
            return Task.CompletedTask;
        }

        // Only the caller that won the TryAdd above gets here, so exactly one pump runs per
        // transfer. It runs on the message handler's token, so cancelling that token stops it.
        state.Status = FileTransferStatus.InProgress;
        state.StartTime = DateTimeOffset.UtcNow;

        // Start sending chunks in the background
        _ = Task.Run(() => SendChunksAsync(state, descriptor, ct), ct);

        return Task.CompletedTask;
    }

    private void HandleReject(FileTransferMessage.Reject reject)
    {
        if (_transfers.TryRemove(reject.TransferId, out var rejectedState))
        {
            rejectedState.Status = FileTransferStatus.Rejected;
            rejectedState.ErrorMessage = reject.Reason;
            rejectedState.Cleanup();

            _logger.LogInformation("Transfer {TransferId} rejected: {Reason}", reject.TransferId, reject.Reason);
            RaiseSafely(TransferFailed, rejectedState, "failed");
            ReleaseJob(reject.TransferId, CountFailed);
            ForgetVerdict(reject.TransferId);
        }
        // Even with an already-removed local state, the assembler may still hold a .part file.
        Cleanup(reject.TransferId, abandon: true);
        // Runs even when no local state was found, so a stale offer record does not linger.
        DeleteOfferRecord(reject.TransferId);
    }

    private async Task SendChunksAsync(FileTransferState state, FileTransferDescriptor descriptor, CancellationToken ct)
    {
        var transferId = state.TransferId;
        // The ack timeout is held to 400–2000 ms, whatever the link budget returns.
        var ackTimeoutMs = Math.Clamp(FileWindowPolicy.AckTimeoutMs(CurrentLinkBudget()), 400, 2000);
        var ledger = new ChunkSendLedger(descriptor, 8, ackTimeoutMs);

        // Registered before the pump waits for a slot, so the transfer's in-flight bytes are
        // visible from the start; removed in the finally below on every exit.
        _senders[transferId] = ledger;

        // Stays Queued until a send slot frees; at most three pumps send at once on this manager.
        state.Phase = FileTransferPhase.Queued;

        if (_sendSlots.CurrentCount == 0)
            FileTransferLog.Lifecycle(_logger, LogLevel.Debug, "pump_queued", transferId,
                state.Phase, 0, descriptor.FileSize, 0,
                $"senders={ActiveSendCount} queued={QueuedSendCount}");
        try
        {
            await _sendSlots.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Removing the ledger drops this transfer's bytes from AggregateInFlightBytes.
            // Removing the pump marker lets a later Accept start a pump again.
            _senders.TryRemove(transferId, out _);
            _senderPumps.TryRemove(transferId, out _);
            return;
        }
        var dispatched = true;
        Interlocked.Increment(ref _activeSenders);
        state.Phase = FileTransferPhase.Sending;
        Timeline.Record("phase", $"pump started ({descriptor.TotalChunks} chunk(s), {descriptor.ChunkSize / 1024}KB)");
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "pump_started", transferId,
            state.Phase, 0, descriptor.FileSize, 0,
            $"senders={ActiveSendCount} chunkBytes={descriptor.ChunkSize} chunks={descriptor.TotalChunks}");

        // Registered before the first chunk goes out, so a verdict that comes back quickly is not
        // lost. For batches and trees this replaces the source created at offer time.
        var verdict = new TaskCompletionSource<FileVerifyResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _verdicts[transferId] = verdict;
        try
        {
            // A multi-file batch or tree reads many sources in order; a single file opens one stream.
            FileBatchSource? batchSource = null;
            if (_trees.TryGetValue(transferId, out var tree) && _treePaths.TryGetValue(transferId, out var treePaths))
                batchSource = new FileBatchSource(tree.ToBatch(), treePaths);
            else if (_batches.TryGetValue(transferId, out var batch) && _batchPaths.TryGetValue(transferId, out var paths))
                batchSource = new FileBatchSource(batch, paths);

            await using (batchSource)
            {
                // Opened with write and delete sharing so the user's file stays usable during the
                // send. A change after hashing shows up as a short read here or as a hash mismatch
                // on the receiver.
                using var stream = batchSource is null
                    ? new FileStream(state.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                                     descriptor.ChunkSize, useAsync: true)
                    : null;

                var buffer = new byte[descriptor.ChunkSize];
                // Progress is pushed every 32 sends for files over 64 chunks and every 4 sends
                // otherwise. PublishProgress then limits the event itself to one every 250 ms per
                // transfer.
                var publishEvery = descriptor.TotalChunks > 64 ? 32 : 4;
                var sentSincePublish = 0;
                while (!ct.IsCancellationRequested && !verdict.Task.IsCompleted)
                {
                    var progressed = false;
                    state.Phase = FileTransferPhase.Sending;
                    // The ceiling is checked against the sum over every sender on this manager.
                    // That includes pumps still queued for a slot, since their ledgers were
                    // registered before the wait.
                    var withinBudget = AggregateInFlightBytes < MaxInFlightBytes;
                    var windowBytes = FileWindowPolicy.SharedWindowBytes(CurrentLinkBudget(), descriptor.ChunkSize,
                        Volatile.Read(ref _activeSenders), state.PacingFactor);
                    Volatile.Write(ref _lastSendWindowBytes, windowBytes);
                    LogWindowChange(transferId, state, windowBytes, ledger.InFlightBytes);
                    // A zero or negative shared window also stops fresh chunks for this pass.
                    if (windowBytes <= 0) withinBudget = false;
                    var sendFaulted = false;

                    // Reads one chunk and writes it to the peer. False ends the pump (the
                    // transfer was failed); a failed write only stops this pass.
                    async Task<bool> SendChunkAsync(int chunkIndex, int attempt, bool repair)
                    {
                        var offset = (long)chunkIndex * descriptor.ChunkSize;
                        // The last chunk is shorter than the others. Example: a 150,000-byte file
                        // with 65,536-byte chunks has full chunks at offsets 0 and 65,536, and
                        // chunk 2 at 131,072 holds 18,928 bytes.
                        var length = (int)Math.Min(descriptor.ChunkSize, descriptor.FileSize - offset);
                        int read;
                        try
                        {
                            read = batchSource is null
                                ? await ReadAtAsync(stream!, buffer, offset, length, ct).ConfigureAwait(false)
                                : await batchSource.ReadAsync(buffer, offset, length, ct).ConfigureAwait(false);
                        }
                        catch (IOException ex)
                        {
                            Fail(state, $"source read failed at chunk {chunkIndex}: {ex.Message}");
                            return false;
                        }
                        // A short read means the source shrank after the offer was hashed. A short
                        // chunk could never match the offered SHA-256, so the transfer fails here
                        // instead of sending it.
                        if (read != length)
                        {
                            Fail(state, $"source changed while sending: chunk {chunkIndex} read {read} of {length} bytes");
                            return false;
                        }

                        // Trims to the bytes actually read, which matters for the shorter last
                        // chunk. The message also gets its own array, because the buffer is reused
                        // for the next chunk.
                        var payload = buffer.AsSpan(0, read).ToArray();
                        var chunkSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant();
                        try
                        {
                            await SendMessageAsync(new FileTransferMessage.Chunk(transferId, chunkIndex, (ulong)offset, read,
                                descriptor.TotalChunks, chunkSha, payload), ct).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // A write failure ends this pass but not the transfer. The callback
                            // returns true, both loops stop on sendFaulted, and the outer loop
                            // tries again on its next iteration.
                            sendFaulted = true;
                            _logger.LogDebug("Chunk {Chunk} (attempt {Attempt}, repair={Repair}) of {TransferId} could not be sent: {Error}",
                                chunkIndex, attempt, repair, transferId, ex.Message);
                            return true;
                        }

                        // Set only after a successful write. A pass with no successful write falls
                        // through to WaitForProgressAsync instead of spinning on the link.
                        progressed = true;
                        if (++sentSincePublish >= publishEvery)
                        {
                            sentSincePublish = 0;
                            PublishProgress(state, ledger);
                        }
                        return true;
                    }

                    // Fresh chunks first, while the window and the aggregate budget allow.
                    while (!sendFaulted && withinBudget && ledger.InFlightBytes < windowBytes &&
                           ledger.TryNextFresh(out var freshIndex, out var freshAttempt))
                    {
                        // A chunk acknowledged between selection and send is recorded as a stale
                        // selection, not sent again.
                        if (ledger.IsAcked(freshIndex))
                        {
                            ledger.NoteStaleSelection(freshIndex);
                            continue;
                        }
                        if (!await SendChunkAsync(freshIndex, freshAttempt, repair: false).ConfigureAwait(false))
                            return;
                    }

                    // Repairs are deferred while the receiver is not answering.
                    if (LinkIsUnresponsive())
                    {
                        ledger.NoteDeferredRepairPass();
                    }
                    else
                    {
                        // This loop is not gated by withinBudget or the window. Repairs still go
                        // out when the aggregate in-flight ceiling has stopped fresh chunks; only
                        // an unresponsive link holds them back.
                        while (!sendFaulted && ledger.TryNextRepair(out var repairIndex, out var repairAttempt))
                        {
                            if (ledger.IsAcked(repairIndex))
                            {
                                ledger.NoteStaleSelection(repairIndex);
                                continue;
                            }
                            if (!await SendChunkAsync(repairIndex, repairAttempt, repair: true).ConfigureAwait(false))
                                return;
                        }
                    }

                    if (ledger.IsFullyAcked)
                        break;
                    if (ledger.Exhausted)
                    {
                        Fail(state, $"{ledger.UnackedChunks} chunk(s) could not be delivered after {ledger.MaxAttempts} attempts");
                        return;
                    }
                    // If every unacknowledged chunk is already on the wire, the receiver just
                    // needs time to acknowledge.
                    if (!progressed)
                    {
                        state.Phase = FileTransferPhase.AwaitingAck;
                        await ledger.WaitForProgressAsync(20, ct).ConfigureAwait(false);
                    }
                }

                // A cancelled pump or transfer just returns: no failure is reported, and the
                // finally releases its slot, ledger and job.
                if (ct.IsCancellationRequested || verdict.Task.IsCanceled)
                    return;

                state.Phase = FileTransferPhase.AwaitingAck;
                FileTransferLog.Lifecycle(_logger, LogLevel.Information, "chunks_complete", transferId,
                    state.Phase, ledger.AckedBytes, descriptor.FileSize, state.StartTime is { } startedAt
                        ? (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds : 0,
                    $"chunks={descriptor.TotalChunks} retransmits={ledger.RetransmitCount} maxAttempt={ledger.MaxAttemptsUsed} " +
                    $"sends={ledger.SendsTotal} fresh={ledger.FreshSends} repair={ledger.RepairSends} " +
                    $"max_sends_per_chunk={ledger.MaxSendsPerChunk}");

                // Surface the send statistics on the state, not just in a log line.
                state.Retransmits = ledger.RetransmitCount;
                state.SendsTotal = ledger.SendsTotal;
                state.FreshSends = ledger.FreshSends;
                state.RepairSends = ledger.RepairSends;
                state.MaxSendsPerChunk = ledger.MaxSendsPerChunk;
                var (once, twice, more) = ledger.SendSpread;
                state.OnceSent = once;
                state.TwiceSent = twice;
                state.MoreSent = more;
                state.RepairHolds = ledger.RepairHolds;
                state.RepairsBlockedWhileHeld = ledger.RepairsBlockedWhileHeld;
                state.RepairsDeferredWhileUnresponsive = ledger.RepairsDeferredWhileUnresponsive;
                state.WasteSends = ledger.WasteSends;
                state.FirstWasteChunk = ledger.FirstWasteChunk;
                state.AckRaceSends = ledger.AckRaceSends;

                // The VerifyRequest is repeated every 1.5 s until a verdict arrives or the budget
                // runs out. Example: at the 20,000 ms floor that is up to about 14 requests before
                // the transfer fails.
                var verdictTimeoutMs = VerdictTimeoutMs(CurrentLinkBudget());
                var verdictDeadline = Environment.TickCount64 + verdictTimeoutMs;
                while (!verdict.Task.IsCompleted && Environment.TickCount64 < verdictDeadline && !ct.IsCancellationRequested)
                {
                    await SendMessageAsync(new FileTransferMessage.VerifyRequest(transferId), ct).ConfigureAwait(false);
                    // Waiting for the receiver's hash is not a stall; the verdict deadline bounds it.
                    state.Touch();
                    // WhenAny does not throw when the delay is cancelled; the loop condition then
                    // sees the cancellation.
                    await Task.WhenAny(verdict.Task, Task.Delay(1500, ct)).ConfigureAwait(false);
                }

                if (!verdict.Task.IsCompleted)
                {
                    Fail(state, $"peer never confirmed the transfer ({verdictTimeoutMs}ms after the last chunk)");
                    return;
                }

                var result = await verdict.Task.ConfigureAwait(false);
                if (!result.Ok)
                {
                    Fail(state, $"peer rejected the file: {result.Reason}");
                    return;
                }

                // Genuine success: only here is the record complete and verified.
                Timeline.Record("verify", "receiver confirmed the SHA-256");
                PublishProgress(state, ledger);
                state.Status = FileTransferStatus.Completed;
                state.Phase = FileTransferPhase.Done;
                Timeline.Record("verdict", $"completed ({ledger.RetransmitCount} retransmit(s))");
                LogTimeline(state.TransferId, LogLevel.Information);
                // The completed transfer leaves the tracked set before its job is released, so
                // drain and sweeps never see it again.
                _transfers.TryRemove(transferId, out _);
                state.Cleanup();
                DeleteOfferRecord(transferId);
                FileTransferLog.Lifecycle(_logger, LogLevel.Information, "completed", transferId,
                    FileTransferPhase.Done, ledger.AckedBytes, descriptor.FileSize,
                    state.StartTime is { } sentAt ? (long)(DateTimeOffset.UtcNow - sentAt).TotalMilliseconds : 0,
                    $"name={state.Filename} sha256={descriptor.Sha256} retransmits={ledger.RetransmitCount}");
                RaiseSafely(TransferCompleted, state, "completed");
                RememberFinishedVerdict(transferId);
                ReleaseJob(transferId, CountCompleted);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Transfer {TransferId} cancelled", transferId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending file {Filename}", state.Filename);
            Fail(state, ex.Message);
        }
        finally
        {
            // This try is entered only after WaitAsync took a send slot, so the slot and the
            // active-sender count are given back exactly once here. The cancel-while-queued exit
            // above returns before it.
            if (dispatched) { Interlocked.Decrement(ref _activeSenders); _sendSlots.Release(); }
            _senders.TryRemove(transferId, out _);
            _verdicts.TryRemove(transferId, out _);
            _senderPumps.TryRemove(transferId, out _);
            // Passes no outcome. This is a no-op when success or Fail already released the job.
            // When the pump ends by cancellation, this call gives the slot back and no outcome
            // counter moves.
            ReleaseJob(transferId);
            ForgetBatch(transferId);
            ForgetTree(transferId);
        }
    }

    private async Task<int> ReadAtAsync(FileStream stream, byte[] buffer, long offset, int length, CancellationToken ct)
    {
        var total = 0;
        while (total < length)
        {
            // Positional reads do not move the stream position, so repairs can read any chunk, in
            // any order, from the one handle. A zero read means end of file and returns the short
            // total, which the caller treats as a changed source.
            var read = await RandomAccess.ReadAsync(stream.SafeFileHandle, buffer.AsMemory(total, length - total), offset + total, ct).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    private async Task HandleChunkAsync(FileTransferMessage.Chunk chunk, CancellationToken ct)
    {
        if (!_transfers.TryGetValue(chunk.TransferId, out var state) ||
            !_assemblers.TryGetValue(chunk.TransferId, out var assembler))
        {
            _logger.LogWarning("Received chunk for unknown transfer {TransferId}", chunk.TransferId);
            return;
        }

        ChunkAcceptResult accepted;
        try
        {
            accepted = assembler.AcceptChunk(
                chunk.ChunkIndex,
                chunk.ChunkOffset,
                chunk.ChunkSize,
                chunk.TotalChunks,
                chunk.Sha256,
                chunk.Data,
                chunk.DataOffset,
                chunk.DataLength);
        }
        catch (IOException diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
        {
            await FailLocalWriteAsync(chunk.TransferId, FileTransferIoPolicy.DiskFullMessage(diskFull), diskFull, diskFull: true)
                .ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to accept chunk {Chunk} for transfer {TransferId}",
                chunk.ChunkIndex, chunk.TransferId);
            // The assembler could not persist the data (read-only target, access denied,
            // locked file, I/O error): fail with that specific reason.
            await FailLocalWriteAsync(chunk.TransferId,
                $"local write failed at chunk {chunk.ChunkIndex}: {ex.Message}",
                ex, diskFull: false).ConfigureAwait(false);
            return;
        }

        FileAckCoalescer coalescer;
        try
        {
            coalescer = GetOrCreateCoalescer(chunk.TransferId, assembler);
        }
        catch (IOException diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
        {
            await FailLocalWriteAsync(chunk.TransferId,
                FileTransferIoPolicy.DiskFullMessage(diskFull), diskFull, diskFull: true)
                .ConfigureAwait(false);
            return;
        }
        // Every chunk, duplicate or new, goes to the coalescer so the sender keeps getting acks.
        // Verification is queued only by a newly accepted chunk that completes the set; a repeated
        // last chunk does not queue it again.
        await coalescer.AcceptAsync(chunk, accepted, ct).ConfigureAwait(false);
        // A new chunk is progress: the receiver's bytes and idle clock move, so the stall sweep
        // does not fail a receive that is still arriving.
        if (accepted == ChunkAcceptResult.Accepted)
        {
            state.BytesTransferred = (ulong)assembler.AckedBytes;
            state.Touch();
        }

        // If this was the last piece, queue whole-file verification and finalization.
        if (accepted != ChunkAcceptResult.Accepted || !assembler.HasEveryChunk)
        {
            return;
        }

        QueueVerification(chunk.TransferId);
    }

    private void QueueVerification(Guid transferId)
    {
        // At most one verification per transfer is queued or running at a time. The marker is
        // cleared in the worker's finally, so a later VerifyRequest can queue the transfer again.
        if (!_verifying.TryAdd(transferId, 0)) return;
        // The worker starts with the first verification. It then serves every transfer of this
        // manager one at a time, off the socket reader.
        _verifyWorker ??= Task.Run(VerifyLoopAsync);
        // An unbounded channel refuses a write only after its writer is completed, which
        // DisposeAsync does. The marker is dropped so the id does not look queued forever.
        if (!_verifications.Writer.TryWrite(transferId))
        {
            _verifying.TryRemove(transferId, out _);
        }
    }

    private async Task VerifyLoopAsync()
    {
        try
        {
            // Ends when DisposeAsync cancels the lifecycle token or completes the channel; the
            // cancellation is caught below.
            await foreach (var transferId in _verifications.Reader.ReadAllAsync(_lifecycle.Token).ConfigureAwait(false))
            {
                try
                {
                    await VerifyAndFinishAsync(transferId).ConfigureAwait(false);
                }
                catch (Exception diskFull) when (FileTransferIoPolicy.IsDiskFull(diskFull))
                {
                    // Disk-full is matched first so the transfer fails with the disk-full reason
                    // and the peer gets that notice. Every other error fails the transfer with its
                    // own message.
                    await FailDiskFullAsync(transferId, diskFull).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Transfer {TransferId} verification worker failed", transferId);
                    if (_transfers.TryGetValue(transferId, out var failed))
                        Fail(failed, ex.Message);
                }
                finally
                {
                    _verifying.TryRemove(transferId, out _);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Verifies the fully-assembled file against the sender's SHA-256, then and only
    /// then renames it to its final path and reports completion. On any verification
    /// failure the state is set to Failed, the temp file is deleted, and the
    /// corrupt file is never visible at the destination path.
    /// </summary>
    private async Task VerifyAndFinishAsync(Guid transferId)
    {
        // State and assembler are removed independently; missing either means the transfer is over.
        if (!(_transfers.TryGetValue(transferId, out var state) && _assemblers.TryGetValue(transferId, out var assembler)) ||
            !assembler.HasEveryChunk)
            return;

        // Verifying and Committing are skipped by FailStalledTransfers, so a long hash of a large
        // file is not taken for a stall.
        state.Phase = FileTransferPhase.Verifying;
        var verdict = await assembler.VerifyAsync(_lifecycle.Token).ConfigureAwait(false);
        // Stored before anything is sent, so a VerifyRequest that arrives during finalize or the
        // split is answered from this result and does not queue a second hash.
        _receiverVerdicts[transferId] = verdict;

        if (!verdict.Ok)
        {
            state.Phase = FileTransferPhase.Done;
            FileTransferLog.Lifecycle(_logger, LogLevel.Error, "verify_failed", transferId,
                FileTransferPhase.Verifying, assembler.AckedBytes, assembler.Descriptor.FileSize, 0,
                $"temp={assembler.TempPath} reason={verdict.Reason}");
            await SendBestEffortAsync(new FileTransferMessage.VerifyFailed(transferId, verdict.Reason), transferId);
            state.Status = FileTransferStatus.Failed;
            state.ErrorMessage = verdict.Reason;
            _transfers.TryRemove(transferId, out _);
            RaiseSafely(TransferFailed, state, "failed");
            ReleaseJob(transferId, CountFailed);
            ForgetVerdict(transferId);
            await CleanupAsync(transferId, abandon: true);
            return;
        }

        state.Phase = FileTransferPhase.Committing;
        // For a batch or tree, LocalPath is the temp .assembled file set at accept time, so this
        // only finalizes the container and the members appear in the split below. For a single
        // file, LocalPath is the destination itself.
        await assembler.FinalizeAsync(state.LocalPath, _lifecycle.Token).ConfigureAwait(false);

        // A verified tree/batch assembly is split into its exact original files now, so the
        // receiver finishes with the real layout rather than one assembled container.
        if (_trees.TryGetValue(transferId, out var tree) && _treeDestinations.TryGetValue(transferId, out var treePlan))
        {
            try
            {
                await FinishTreeAsync(tree, state.LocalPath, treePlan, _lifecycle.Token).ConfigureAwait(false);
                // The container is deleted only after every member has been moved into place.
                TryDeleteAssembly(state.LocalPath);
            }
            catch (Exception ex) when (FileTransferIoPolicy.IsDiskFull(ex))
            {
                TryDeleteAssembly(state.LocalPath);
                await FailDiskFullAsync(transferId, ex).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Kind} {TransferId} failed while splitting the verified assembly", "Directory tree", transferId);
                await SendBestEffortAsync(new FileTransferMessage.VerifyFailed(transferId, ex.Message), transferId);
                state.Status = FileTransferStatus.Failed;
                state.ErrorMessage = ex.Message;
                _transfers.TryRemove(transferId, out _);
                RaiseSafely(TransferFailed, state, "failed");
                TryDeleteAssembly(state.LocalPath);
                ReleaseJob(transferId, CountFailed);
                ForgetVerdict(transferId);
                await CleanupAsync(transferId, abandon: true);
                return;
            }
        }
        else if (_batches.TryGetValue(transferId, out var batch) &&
                 _batchDestinations.TryGetValue(transferId, out var batchDestination))
        {
            try
            {
                await FinishBatchAsync(batch, state.LocalPath, batchDestination, _lifecycle.Token).ConfigureAwait(false);
                TryDeleteAssembly(state.LocalPath);
            }
            catch (Exception ex) when (FileTransferIoPolicy.IsDiskFull(ex))
            {
                TryDeleteAssembly(state.LocalPath);
                await FailDiskFullAsync(transferId, ex).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Kind} {TransferId} failed while splitting the verified assembly", "Batch", transferId);
                await SendBestEffortAsync(new FileTransferMessage.VerifyFailed(transferId, ex.Message), transferId);
                state.Status = FileTransferStatus.Failed;
                state.ErrorMessage = ex.Message;
                _transfers.TryRemove(transferId, out _);
                RaiseSafely(TransferFailed, state, "failed");
                TryDeleteAssembly(state.LocalPath);
                ReleaseJob(transferId, CountFailed);
                ForgetVerdict(transferId);
                await CleanupAsync(transferId, abandon: true);
                return;
            }
        }

        // Verified goes out only after the split, so when the sender reports success, every member
        // file is already at its final path.
        await SendBestEffortAsync(
            new FileTransferMessage.Verified(transferId, assembler.Descriptor.Sha256), transferId);

        Timeline.Record("verify", "our hash matches the offer");
        state.Status = FileTransferStatus.Completed;
        state.Phase = FileTransferPhase.Done;
        // Reported as the acknowledged total, so the receiver's final byte count matches what the
        // assembler confirmed.
        state.BytesTransferred = (ulong)assembler.AckedBytes;
        Timeline.Record("verdict", "completed (receiver)");
        LogTimeline(state.TransferId, LogLevel.Information);
        _transfers.TryRemove(transferId, out _);
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "completed", transferId,
            FileTransferPhase.Done, assembler.AckedBytes, assembler.Descriptor.FileSize,
            state.StartTime is { } received ? (long)(DateTimeOffset.UtcNow - received).TotalMilliseconds : 0,
            $"name={state.Filename} dest={state.LocalPath} sha256={assembler.Descriptor.Sha256}");
        RaiseSafely(TransferCompleted, state, "completed");
        // CleanupAsync below never touches the descriptor or the stored verdict. A VerifyRequest
        // that arrives after the assembler is gone is therefore still answered Verified;
        // RememberFinishedVerdict limits how long that lasts.
        RememberFinishedVerdict(transferId);
        ReleaseJob(transferId, CountCompleted);
        await CleanupAsync(transferId);
    }

    private async Task HandleVerifyRequestAsync(FileTransferMessage.VerifyRequest request, CancellationToken ct)
    {
        // Checked before the assembler: once a transfer has finished its assembler is gone, but
        // its verdict may still be cached.
        if (_receiverVerdicts.TryGetValue(request.TransferId, out var known))
        {
            // Assembly already gone: answer from the original verdict.
            if (known.Ok && _descriptors.TryGetValue(request.TransferId, out var okDescriptor))
                await SendMessageAsync(
                    new FileTransferMessage.Verified(request.TransferId, okDescriptor.Sha256), ct);
            else
                await SendMessageAsync(
                    new FileTransferMessage.VerifyFailed(request.TransferId, known.Reason), ct);
            return;
        }

        // Nothing is answered while chunks are missing; the sender repeats its request every 1.5
        // s.
        if (!_assemblers.TryGetValue(request.TransferId, out var assembler)) return;
        if (!assembler.HasEveryChunk) return;

        // Verification is queued outside the socket reader. Duplicate requests are no-ops
        // while a hash pass is active.
        if (_verifying.ContainsKey(request.TransferId)) return;
        QueueVerification(request.TransferId);
    }

    private void HandleChunkAck(FileTransferMessage.ChunkAck ack)
    {
        if (!_senders.TryGetValue(ack.TransferId, out var ledger))
            return;

        ledger.OnAck(ack.Bitmap, ack.BitmapStartChunk,
            out var ackedChunks, out var advancedRttMs);

        // Only feed samples from passes that actually advanced the front. Duplicate acks
        // carry no NEW RTT.
        if (ackedChunks > 0)
        {
            // RTT and loss samples come only from acks that advanced the front; a duplicate ack
            // carries no new timing.
            _linkObserver?.ObserveAck(ledger.AckedBytes, advancedRttMs);
            _linkObserver?.ObserveLoss(ackedChunks, ledger.RetransmitCount);
        }

        if (_transfers.TryGetValue(ack.TransferId, out var state))
        {
            // Only an ack that advanced the front resets the idle clock. Repeated duplicate acks
            // therefore cannot keep a stuck transfer away from FailStalledTransfers.
            if (ackedChunks > 0) state.Touch();
            PublishProgress(state, ledger);
        }
    }

    private FileAckCoalescer GetOrCreateCoalescer(Guid transferId, ChunkedFileAssembler assembler)
    {
        if (_ackCoalescers.TryGetValue(transferId, out var existing)) return existing;
        var created = new FileAckCoalescer(assembler, transferId, SendAckAsync, 8, 40);
        if (_ackCoalescers.TryAdd(transferId, created)) return created;
        // Lost the race; adopt the winner and discard ours.
        created.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Read back from the map, which now holds the instance that won the race.
        return _ackCoalescers[transferId];
    }

    /// <summary>Resume handshake must never be able to fault its caller after local assembler state exists.</summary>
    private async Task SendResumeAckAsync(Guid transferId, long ackedBytes, byte[] bitmap, int firstChunk)
    {
        try { await SendAckAsync(transferId, ackedBytes, bitmap, firstChunk, CancellationToken.None); }
        catch (Exception ex) { _logger.LogDebug(ex, "TCP_FILE_RESUME_ACK_FAILED {TransferId}", transferId); }
    }

    /// <summary>Sends one banked-chunk ACK on behalf of the coalescer.</summary>
    private Task SendAckAsync(Guid transferId, long ackedBytes, byte[] bitmap,
                              int bitmapStartChunk, CancellationToken ct)
        => SendMessageAsync(
            new FileTransferMessage.ChunkAck(transferId, (ulong)ackedBytes, bitmap, bitmapStartChunk), ct);

    private void HandleVerified(FileTransferMessage.Verified verified)
    {
        if (!_descriptors.TryGetValue(verified.TransferId, out var descriptor)) return;

        // Compared case-insensitively. A different hash resolves the verdict as a failure, never
        // as success.
        var matches = string.Equals(descriptor.Sha256, verified.Sha256, StringComparison.OrdinalIgnoreCase);
        // When no pump is waiting on this transfer, the message changes nothing.
        _verdicts.GetValueOrDefault(verified.TransferId)?.TrySetResult(
            matches ? FileVerifyResult.Success
                    : FileVerifyResult.Failure($"peer verified a different hash ({verified.Sha256[..Math.Min(16, verified.Sha256.Length)]}…)"));
    }

    /// <summary>
    /// Resolves a waiting pump with the peer's reason; with no pump waiting, nothing changes.
    /// </summary>
    private void HandleVerifyFailed(FileTransferMessage.VerifyFailed failed) =>
        _verdicts.GetValueOrDefault(failed.TransferId)?.TrySetResult(FileVerifyResult.Failure(failed.Reason));

    private void HandleError(FileTransferMessage.FileError error)
    {
        if (_transfers.TryRemove(error.TransferId, out var errorState))
        {
            errorState.Status = FileTransferStatus.Failed;
            errorState.ErrorMessage = error.Message;
            errorState.Cleanup();

            _logger.LogError("Transfer {TransferId} failed: {Message}", error.TransferId, error.Message);
            RaiseSafely(TransferFailed, errorState, "failed");
            ReleaseJob(error.TransferId, CountFailed);
            ForgetVerdict(error.TransferId);
        }
        // A waiting sender pump is answered even when no local state remained for the id.
        _verdicts.GetValueOrDefault(error.TransferId)?.TrySetResult(FileVerifyResult.Failure(error.Message));
        Cleanup(error.TransferId, abandon: true);
    }

    private void HandleProgress(FileTransferMessage.Progress progress)
    {
        // Progress from the peer updates only transfers this side is sending; receivers track
        // their own assembler.
        if (_transfers.TryGetValue(progress.TransferId, out var state) &&
            state.Direction == FileTransferDirection.Sending)
        {
            state.BytesTransferred = progress.BytesTransferred;
            RaiseSafely(TransferProgress, state, "progress");
        }
    }

    /// <summary>
    /// Handles a local write/assemble failure that happened while accepting inbound file
    /// data: the transfer fails with a specific local reason, and the peer is told.
    /// </summary>
    private async Task FailLocalWriteAsync(Guid transferId, string reason, Exception error, bool diskFull)
    {
        if (diskFull)
            _logger.LogWarning(error, "Transfer {TransferId} failed: disk full while writing local data", transferId);
        else
            _logger.LogError(error, "Transfer {TransferId} failed while writing local data", transferId);

        if (_transfers.TryGetValue(transferId, out var state))
        {
            state.Status = FileTransferStatus.Failed;
            state.ErrorMessage = reason;
            _transfers.TryRemove(transferId, out _);
            ForgetBatch(transferId);
            ForgetTree(transferId);
            state.Cleanup();
            RaiseSafely(TransferFailed, state, "failed");
            ReleaseJob(transferId, CountFailed);
            ForgetVerdict(transferId);
        }

        // Written after ForgetVerdict above, which clears _receiverVerdicts. In the other order
        // the failure would be erased, and a later VerifyRequest from the sender would find
        // neither a stored verdict nor an assembler and get no answer.
        _receiverVerdicts[transferId] = FileVerifyResult.Failure(reason);
        _verdicts.GetValueOrDefault(transferId)?.TrySetResult(FileVerifyResult.Failure(reason));
        await CleanupAsync(transferId, abandon: true);

        // The peer is told last, after every local map and the temp assembly are torn down.
        await SendBestEffortAsync(new FileTransferMessage.FileError(transferId, reason), transferId);
    }

    private Task FailDiskFullAsync(Guid transferId, Exception error) =>
        FailLocalWriteAsync(transferId, FileTransferIoPolicy.DiskFullMessage(error), error, diskFull: true);

    /// <summary>Fails a transfer, discards its temp assembly, and tells the peer (best effort).</summary>
    private void Fail(FileTransferState state, string reason) => Fail(state, reason, preserveJournal: false);

    /// <summary>
    /// Marks a transfer as interrupted by a lost connection. The temp assembly and the offer
    /// record are kept, so the same file can resume once the peer is back.
    /// </summary>
    private void Interrupt(FileTransferState state, string reason)
    {
        Timeline.Record("verdict", $"interrupted — {reason}");
        var phaseAtFailure = state.Phase;
        state.Phase = FileTransferPhase.Done;
        state.Status = FileTransferStatus.Reconnecting;
        state.ErrorMessage = reason;
        // Removed from the tracked set even though its status reads Reconnecting. The temp
        // assembly and the offer record stay on disk for a later offer of the same file.
        _transfers.TryRemove(state.TransferId, out _);
        ForgetBatch(state.TransferId);
        ForgetTree(state.TransferId);
        state.Cleanup();
        FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "fault", state.TransferId,
            phaseAtFailure, (long)state.BytesTransferred, (long)state.FileSize, state.IdleMs,
            $"interrupted (journal kept, resumable) reason={reason}");
        // An interruption counts as a failed job in the counters.
        ReleaseJob(state.TransferId, CountFailed);
        ForgetVerdict(state.TransferId);
        // Keep the temp assembly intact; the offer record is kept so a reconnect can re-describe the same file.
        Cleanup(state.TransferId, abandon: false);
        RaiseSafely(TransferFailed, state, "fault");
    }

    private void Fail(FileTransferState state, string reason, bool preserveJournal)
    {
        if (preserveJournal)
        {
            Interrupt(state, reason);
            return;
        }
        var phaseAtFailure = state.Phase;
        Timeline.Record("verdict", $"failed — {reason}");
        state.Phase = FileTransferPhase.Done;
        state.Status = FileTransferStatus.Failed;
        state.ErrorMessage = reason;
        _transfers.TryRemove(state.TransferId, out _);
        ForgetBatch(state.TransferId);
        ForgetTree(state.TransferId);
        state.Cleanup();
        FileTransferLog.Failed(_logger, state.TransferId, phaseAtFailure, (long)state.BytesTransferred,
            (long)state.FileSize, state.IdleMs, reason);
        ReleaseJob(state.TransferId, CountFailed);
        ForgetVerdict(state.TransferId);
        Cleanup(state.TransferId, abandon: true);
        // Best effort — the peer may already be gone; this must not mask the real failure.
        _ = SendBestEffortAsync(new FileTransferMessage.FileError(state.TransferId, reason), state.TransferId);
        // Subscribers hear about the failure last, after all local teardown.
        RaiseSafely(TransferFailed, state, "failed");
    }

    /// <summary>Pushes the contiguous verified-ack edge to the state and reports progress.</summary>
    private void PublishProgress(FileTransferState state, ChunkSendLedger ledger)
    {
        state.BytesTransferred = (ulong)ledger.AckedBytes;
        state.Retransmits = ledger.RetransmitCount;

        // Every real phase change lands in the timeline, once each — progress re-publishes
        // through here constantly.
        var phaseBefore = _timelinePhase.GetOrAdd(state.TransferId, state.Phase);
        if (phaseBefore != state.Phase)
        {
            _timelinePhase[state.TransferId] = state.Phase;
            Timeline.Record("phase", $"{phaseBefore} → {state.Phase}");
        }

        var now = Environment.TickCount64;
        var lastReport = _lastProgressReport.GetOrAdd(state.TransferId, 0);
        // The first report for a transfer always goes out, because the stored time starts at zero.
        if (now - lastReport < ProgressIntervalMs) return;
        _lastProgressReport[state.TransferId] = now;
        RaiseSafely(TransferProgress, state, "progress");
    }

    private void LogWindowChange(Guid transferId, FileTransferState state, int windowBytes, long inFlightBytes)
    {
        if (!_logger.IsEnabled(LogLevel.Debug)) return;
        var last = _lastLoggedWindow.GetOrAdd(transferId, 0);
        // Example: the last logged window was 1,000,000 bytes. A new window of 800,000 differs by
        // 200,000, and 200,000 × 4 is below 1,000,000, so nothing is logged. A window of 740,000
        // differs by 260,000, giving 1,040,000, so it is logged. The first value seen (last == 0)
        // is always logged.
        if (last != 0 && Math.Abs(windowBytes - last) * 4 < last) return;   // quiet under a 25% shift
        _lastLoggedWindow[transferId] = windowBytes;
        FileTransferLog.Pacing(_logger, transferId, state.Phase, windowBytes,
            (int)Math.Min(int.MaxValue, inFlightBytes), state.PacingFactor, ActiveSendCount);
    }

    /// <summary>
    /// Hashes every member file of a batch in one pass each, recording per-file hashes and an
    /// aggregate over the whole batch. Each file is read once here and once more when sent.
    /// </summary>
    private static async Task<(List<FileBatchEntry> Entries, string Aggregate)> HashBatchAsync(
        IReadOnlyList<string> paths, int chunkSize, CancellationToken ct)
    {
        var entries = new List<FileBatchEntry>(paths.Count);
        using var aggregate = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[65536];

        foreach (var path in paths)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Batch file not found", path);
            var name = FileBatchDescriptor.SafeFileName(path);
            if (name.Length == 0) throw new ArgumentException("Batch file has no usable name: " + path, nameof(paths));
            var info = new FileInfo(path);
            // Zero-length members are refused for batches. Directory trees carry empty files
            // separately, outside the byte stream.
            if (info.Length <= 0) throw new ArgumentException("Batch files must not be empty: " + path, nameof(paths));

            using var perFile = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, buffer.Length, true);
            await using (fs)
            {
                // Reads exactly the length FileInfo reported. Growth after that point is ignored,
                // and a file that shrank leaves remaining above zero and throws below.
                long remaining = info.Length;
                while (remaining > 0)
                {
                    var want = (int)Math.Min(buffer.Length, remaining);
                    var read = await fs.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
                    if (read == 0) break;
                    perFile.AppendData(buffer, 0, read);
                    // The aggregate covers every member's bytes back to back in list order, the
                    // same order the receiver walks batch.Files when it splits.
                    aggregate.AppendData(buffer, 0, read);
                    remaining -= read;
                }

                if (remaining != 0) throw new IOException("Batch file changed while hashing: " + path);
                // The per-member chunk count rounds up. Example: 150,000 bytes in 65,536-byte
                // chunks gives (150,000 + 65,535) / 65,536 = 3.
                entries.Add(new FileBatchEntry(name, info.Length, Convert.ToHexString(perFile.GetHashAndReset()).ToLowerInvariant(), chunkSize,
                    (int)((info.Length + chunkSize - 1) / chunkSize)));
            }
        }

        return (entries, Convert.ToHexString(aggregate.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>The one thing this engine refuses to follow: a symlink or reparse point.</summary>
    private static bool IsReparsePoint(string path)
    {
        // A path that vanished between listing and this check counts as not a reparse point.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>Non-recursive, non-skipping enumeration: reparse points are refused explicitly.</summary>
    private static readonly EnumerationOptions TreeEnumeration = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,   // reparse points are refused explicitly below
        IgnoreInaccessible = false,               // unreadable → hard refusal, never skipped
    };

    /// <summary>
    /// One walk of the tree, producing the sorted file list, the empty-directory list and the
    /// empty-file list. Symlinks and reparse points are refused outright.
    /// </summary>
    private static (List<TreeSourceFile> Files, List<string> Directories, List<string> EmptyFiles)
        EnumerateTree(string root)
    {
        var files = new List<TreeSourceFile>();
        var directories = new List<string>();
        var emptyFiles = new List<string>();

        var pending = new Queue<string>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var dir = pending.Dequeue();
            // TreeEnumeration skips no attributes, so hidden and system entries are included.
            // Inaccessible ones throw rather than being passed over.
            var entries = Directory.EnumerateFileSystemEntries(dir, "*", TreeEnumeration).ToArray();
            // The root itself is never listed as an empty directory. An empty root yields no
            // files, and the caller refuses it.
            if (entries.Length == 0 && !string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))
            {
                // Separators are normalized so relative paths in the descriptor always use '/'.
                var relativeDir = Path.GetRelativePath(root, dir).Replace('\\', '/');
                if (!FileTreeDescriptor.IsSafeRelativePath(relativeDir))
                    throw new IOException("Directory tree has an unsafe relative path: " + relativeDir);
                directories.Add(relativeDir);
            }

            foreach (var entry in entries)
            {
                // Tested before the directory check, so a directory symlink is never enqueued and
                // walked.
                if (IsReparsePoint(entry))
                    throw new IOException("Directory tree contains a symlink or reparse point and is not followed: " + entry);

                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                if (!FileTreeDescriptor.IsSafeRelativePath(relative))
                    throw new IOException("Directory tree has an unsafe relative path: " + relative);

                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Enqueue(entry);
                    continue;
                }

                var info = new FileInfo(entry);
                // Zero-length files carry no bytes in the shared stream. They travel as names only
                // and are created empty after the split.
                if (info.Length == 0) { emptyFiles.Add(relative); continue; }
                files.Add(new TreeSourceFile(entry, relative));
            }
        }

        // Ordinal ordering never depends on culture settings.
        files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
        // Files were sorted above. HashTreeAsync hashes in that order and tree.Files carries it,
        // so the aggregate depends only on the set of files, not on the walk order.
        directories.Sort(StringComparer.OrdinalIgnoreCase);
        emptyFiles.Sort(StringComparer.OrdinalIgnoreCase);
        return (files, directories, emptyFiles);
    }

    private sealed record TreeSourceFile(string FullPath, string RelativePath);

    /// <summary>
    /// Hashes every tree file in one pass each (per-file SHA-256 plus the running aggregate),
    /// returning the member descriptors and the aggregate.
    /// </summary>
    private static async Task<(List<FileTreeEntry> Entries, string Aggregate)> HashTreeAsync(
        IReadOnlyList<TreeSourceFile> files, int chunkSize, CancellationToken ct)
    {
        var entries = new List<FileTreeEntry>(files.Count);
        using var aggregate = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[65536];

        foreach (var file in files)
        {
            if (!File.Exists(file.FullPath)) throw new FileNotFoundException("Tree file not found", file.FullPath);
            var info = new FileInfo(file.FullPath);

            using var perFile = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var fs = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, buffer.Length, true);
            await using (fs)
            {
                long remaining = info.Length;
                while (remaining > 0)
                {
                    var want = (int)Math.Min(buffer.Length, remaining);
                    var read = await fs.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
                    if (read == 0) break;
                    perFile.AppendData(buffer, 0, read);
                    aggregate.AppendData(buffer, 0, read);
                    remaining -= read;
                }

                // A file that shrank between listing and hashing fails the whole tree before any
                // offer is sent.
                if (remaining != 0) throw new IOException("Tree file changed while hashing: " + file.FullPath);
                entries.Add(new FileTreeEntry(file.RelativePath, info.Length,
                    Convert.ToHexString(perFile.GetHashAndReset()).ToLowerInvariant(),
                    chunkSize, (int)((info.Length + chunkSize - 1) / chunkSize)));
            }
        }

        return (entries, Convert.ToHexString(aggregate.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// Resolves every destination path UP FRONT, before a single byte moves: each one's full path
    /// must stay inside the destination tree.
    /// </summary>
    private static FileTreeDestinationPlan BuildTreePlan(
        FileTreeDescriptor tree, string root, FileTreePathResolver resolver)
    {
        // Compared with a trailing separator so that a sibling such as "dest2" cannot pass as
        // inside "dest" by string prefix. It also means an entry that resolves to the root itself
        // is refused.
        var rootWithSlash = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in tree.Files)
        {
            var relative = FileTreeDescriptor.NormalizeRelativePath(entry.RelativePath);
            // The resolver's result is made absolute before the containment check, so any ".."
            // segments it leaves in are resolved first and cannot slip past.
            var destination = Path.GetFullPath(resolver(relative, false));
            if (!destination.StartsWith(rootWithSlash, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Tree path '{relative}' escapes the destination directory");
            files[relative] = destination;
        }

        var directories = new List<string>(tree.Directories.Count);
        foreach (var dir in tree.Directories)
        {
            var relative = FileTreeDescriptor.NormalizeRelativePath(dir);
            var destination = Path.GetFullPath(resolver(relative, true));
            if (!destination.StartsWith(rootWithSlash, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Tree path '{relative}' escapes the destination directory");
            directories.Add(destination);
        }

        var emptyFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var empty in tree.EmptyFiles)
        {
            var relative = FileTreeDescriptor.NormalizeRelativePath(empty);
            var destination = Path.GetFullPath(resolver(relative, false));
            if (!destination.StartsWith(rootWithSlash, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Tree path '{relative}' escapes the destination directory");
            emptyFiles[relative] = destination;
        }
        return new FileTreeDestinationPlan { Files = files, Directories = directories, EmptyFiles = emptyFiles };
    }

    /// <summary>
    /// Splits a verified tree assembly into its files, checking each one against its own hash as
    /// it is cut out, then creates the empty files and empty directories.
    /// </summary>
    private static async Task FinishTreeAsync(FileTreeDescriptor tree, string assemblyPath, FileTreeDestinationPlan plan,
        CancellationToken ct)
    {
        await using var source = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var buffer = new byte[65536];
        long offset = 0;

        foreach (var entry in tree.Files)
        {
            var final = plan.PathOf(entry.RelativePath);
            var parent = Path.GetDirectoryName(final)!;
            Directory.CreateDirectory(parent);
            // Written under a name only this tree could own, then renamed, so a member file is
            // never visible half-written.
            var scratch = Path.Combine(parent, $".{Path.GetFileName(final)}.{tree.TreeId:N}.treepart");

            try
            {
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                await using (var output = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true))
                {
                    var remaining = entry.FileSize;
                    while (remaining > 0)
                    {
                        var want = (int)Math.Min(buffer.Length, remaining);
                        var read = await source.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
                        // If the assembly ends before a member's declared size, that is an error,
                        // never a short file.
                        if (read == 0) throw new IOException($"tree assembly ended inside '{entry.RelativePath}'");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        remaining -= read;
                    }
                }

                var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"'{entry.RelativePath}' sha256 {actual[..16]}… != expected {entry.Sha256[..16]}…");

                // Trees never overwrite. A member whose final path already exists throws, its
                // scratch file is deleted and the tree fails. Members moved before it stay in
                // place.
                File.Move(scratch, final, overwrite: false);
                offset += entry.FileSize;
            }
            catch
            {
                // Deletion errors are swallowed so the original exception is the one rethrown.
                try { if (File.Exists(scratch)) File.Delete(scratch); } catch { }
                throw;
            }
        }

        // Checked after the last member, so trailing bytes beyond the declared members also fail
        // the tree.
        if (source.Length != offset)
            throw new IOException($"tree assembly has {source.Length} bytes, expected {offset}");

        foreach (var (relative, destination) in plan.EmptyFiles)
        {
            var parent = Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(parent);
            // CreateNew throws if something already sits at the path, so an existing file is never
            // truncated to zero. Empty files and empty directories are created only after every
            // non-empty member has verified.
            await using var created = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, useAsync: true);
        }

        foreach (var dir in plan.Directories)
            Directory.CreateDirectory(dir);
    }

    /// <summary>The one identity a batch assembly carries: total = sum of member bytes, chunk plan from the batch.</summary>
    private static FileTransferDescriptor BatchDescriptorOf(FileBatchDescriptor batch) =>
        FileTransferDescriptor.Create(batch.BatchId, $"batch ({batch.Files.Count} files)",
            batch.TotalBytes, batch.ChunkSize, batch.AggregateSha256);

    private void ForgetBatch(Guid transferId)
    {
        _batches.TryRemove(transferId, out _);
        _batchPaths.TryRemove(transferId, out _);
        _batchDestinations.TryRemove(transferId, out _);
    }

    private void ForgetTree(Guid transferId)
    {
        _trees.TryRemove(transferId, out _);
        _treePaths.TryRemove(transferId, out _);
        _treeDestinations.TryRemove(transferId, out _);
    }

    private static void TryDeleteAssembly(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Cuts a verified batch assembly back into its member files under the destination
    /// directory, checking each member against its own hash. Written through a temp name
    /// first, then renamed, so a member file is never visible half-written.
    /// </summary>
    private async Task<bool> FinishBatchAsync(FileBatchDescriptor batch, string assemblyPath, string destination, CancellationToken ct)
    {
        Directory.CreateDirectory(destination);
        await using var source = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var buffer = new byte[65536];
        long offset = 0;

        foreach (var entry in batch.Files)
        {
            // Batch/file-specific scratch names keep two batches into the same directory from
            // touching each other's temp files.
            var scratch = Path.Combine(destination, $".{entry.FileName}.{batch.BatchId:N}.batchpart");
            var final = Path.Combine(destination, entry.FileName);
            try
            {
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                await using (var output = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true))
                {
                    var remaining = entry.FileSize;
                    while (remaining > 0)
                    {
                        var want = (int)Math.Min(buffer.Length, remaining);
                        var read = await source.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
                        if (read == 0) throw new IOException($"batch assembly ended inside '{entry.FileName}'");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        remaining -= read;
                    }
                }

                var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"'{entry.FileName}' sha256 {actual[..16]}… != expected {entry.Sha256[..16]}…");

                // Unlike a tree, a batch member replaces an existing file of the same name.
                File.Move(scratch, final, overwrite: true);
                offset += entry.FileSize;
            }
            catch
            {
                // Leave no half-written member behind.
                try { if (File.Exists(scratch)) File.Delete(scratch); } catch { }
                throw;
            }
        }

        // Trailing bytes after the last member fail the batch as well.
        if (source.Length != offset)
            throw new IOException($"batch assembly has {source.Length} bytes, expected {offset}");
        return true;
    }

    /// <summary>SHA-256 of the first <paramref name="length"/> bytes of the file, lowercase hex.</summary>
    private static async Task<string> HashPrefixAsync(string path, long length, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.Read | FileShare.Write | FileShare.Delete, 65536, useAsync: true);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long remaining = length;
        while (remaining > 0)
        {
            var want = (int)Math.Min(buffer.Length, remaining);
            var read = await fs.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
            // A file that shrank since FileInfo was read is hashed only up to its current end.
            if (read == 0) break;
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Disposes any ack coalescer, then releases the assembler (which either closes its temp
    /// file — resumable — or deletes it when <paramref name="abandon"/> is set), and drains the
    /// sender state for this transfer. Idempotent via ConcurrentDictionary.TryRemove.
    /// </summary>
    private async Task CleanupAsync(Guid transferId, bool abandon = false)
    {
        // The coalescer is stopped first because it was built over the assembler and sends acks
        // from it.
        if (_ackCoalescers.TryRemove(transferId, out var coalescer))
        {
            try { await coalescer.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        if (_assemblers.TryRemove(transferId, out var assembler))
        {
            if (abandon) await assembler.AbandonAsync(); else await assembler.DisposeAsync();
        }
        _senders.TryRemove(transferId, out _);
        _verdicts.TryRemove(transferId, out _);
        _senderPumps.TryRemove(transferId, out _);
        ForgetBatch(transferId);
        ForgetTree(transferId);
        // No outcome is passed; a terminal path has normally released the job already, which makes
        // this a no-op.
        ReleaseJob(transferId);
        _lastProgressReport.TryRemove(transferId, out _);
        _lastLoggedWindow.TryRemove(transferId, out _);
    }

    /// <summary>
    /// Synchronous variant for callers that have no reason to await: coalescer and assembler
    /// teardown run in the background, everything else is removed immediately.
    /// </summary>
    private void Cleanup(Guid transferId, bool abandon = false)
    {
        // The maps are cleared at once, so a chunk arriving for this id finds no assembler and is
        // dropped, even while the teardown below still runs.
        if (_ackCoalescers.TryRemove(transferId, out var coalescer))
        {
            _ = Task.Run(async () =>
            {
                try { await coalescer.DisposeAsync().ConfigureAwait(false); }
                catch { }
            });
        }
        if (_assemblers.TryRemove(transferId, out var assembler))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (abandon) await assembler.AbandonAsync().ConfigureAwait(false);
                    else         await assembler.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { _logger.LogDebug("Assembler teardown for {TransferId} failed: {Error}", transferId, ex.Message); }
            });
        }
        _senders.TryRemove(transferId, out _);
        _verdicts.TryRemove(transferId, out _);
        _senderPumps.TryRemove(transferId, out _);
        ForgetBatch(transferId);
        ForgetTree(transferId);
        ReleaseJob(transferId);
        _lastProgressReport.TryRemove(transferId, out _);
        _lastLoggedWindow.TryRemove(transferId, out _);
    }

    /// <summary>Drops the persisted offer record for a transfer.</summary>
    private void DeleteOfferRecord(Guid transferId)
    {
        // File errors are swallowed. ForgetSend runs even when no record path was tracked.
        if (_offerRecords.TryRemove(transferId, out var path))
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
        // A finished transfer stops advertising itself as resumable.
        ResumableTransferStore.ForgetSend(transferId);
    }

    /// <summary>
    /// Serializes one file-transfer message and pushes it to the connection. With a
    /// priority-aware writer, every message except a Chunk is marked as control.
    /// </summary>
    private async Task SendMessageAsync(FileTransferMessage message, CancellationToken ct)
    {
        // Checked first so a cancelled caller never hands a message to the writer.
        ct.ThrowIfCancellationRequested();

        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        if (_sendDataPriorityAsync is not null)
        {
            // Only Chunk payloads travel as bulk; offers, acks and verdicts may overtake queued
            // chunks.
            var control = message is not FileTransferMessage.Chunk;
            await _sendDataPriorityAsync(json, control, ct).ConfigureAwait(false);
        }
        else
        {
            await _sendDataAsync(json, ct).ConfigureAwait(false);
        }
    }

    private async Task SendBestEffortAsync(FileTransferMessage message, Guid transferId)
    {
        try
        {
            // Sent without the caller's token: a failure notice must still go out when that
            // token is already cancelled. A peer that is gone only costs a logged failure.
            await SendMessageAsync(message, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Best-effort notification for {TransferId} could not be sent: {Error}", transferId, ex.Message);
        }
    }

    /// <summary>
    /// Graceful drain for clean shutdown: every active job is given up to
    /// <paramref name="timeout"/> to finish, and whatever is still tracked afterwards is failed
    /// as <see cref="DrainedReason"/>. Safe to call more than once — the second caller returns
    /// immediately.
    /// </summary>
    public async Task<FileTransferDrainResult> DrainAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Draining is never reset. From here on, DescribeAdmission refuses every new job with
        // TooManyJobsReason.
        if (Interlocked.Exchange(ref _draining, 1) != 0)
            return new FileTransferDrainResult(TimeSpan.Zero, 0, 0);

        var started = Environment.TickCount64;
        var activeAtStart = ActiveJobCount;
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "drained", Guid.Empty,
            FileTransferPhase.Done, 0, 0, 0,
            $"begin active={activeAtStart} timeoutMs={(long)timeout.TotalMilliseconds} {JobTelemetryLine}");

        while (ActiveJobCount > 0 &&
               Environment.TickCount64 - started < (long)timeout.TotalMilliseconds &&
               !ct.IsCancellationRequested)
        {
            // Polls every 50 ms until no job holds a slot, the timeout passes or the token is
            // cancelled; a cancelled token ends the wait, and what is left is still failed below.
            await Task.Delay(50, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        // Everything still tracked, including offers still Pending, is failed now.
        var remaining = GetTransfers().ToArray();
        if (remaining.Length != 0)
            FailActiveTransfers($"{DrainedReason} (session closed after {(int)timeout.TotalMilliseconds}ms)");

        var waited = TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
        // Example: 5 active at the start and 2 still tracked after the wait gives drained=3 and
        // failed=2.
        var drained = Math.Max(0, activeAtStart - remaining.Length);
        FileTransferLog.Lifecycle(_logger, LogLevel.Information, "drained", Guid.Empty,
            FileTransferPhase.Done, 0, 0, (long)waited.TotalMilliseconds,
            $"end drained={drained} failed={remaining.Length} waitedMs={(long)waited.TotalMilliseconds} {JobTelemetryLine}");
        return new FileTransferDrainResult(waited, drained, remaining.Length);
    }

    /// <summary>
    /// Fails an in-progress transfer that has had no acknowledged byte for
    /// <see cref="NoProgressTimeoutMs"/>. Transfers already verifying, committing or done are
    /// left alone.
    /// </summary>
    public int FailStalledTransfers()
    {
        var timeoutMs = NoProgressTimeoutMs;
        if (timeoutMs <= 0) return 0;

        var failed = 0;
        // ConcurrentDictionary allows enumeration while Fail removes entries, so the sweep runs on
        // the live map.
        foreach (var state in _transfers.Values)
        {
            // Only InProgress transfers are aged here; Pending and Reconnecting ones are not.
            if (state.Status != FileTransferStatus.InProgress) continue;
            if (state.Phase is FileTransferPhase.Verifying or FileTransferPhase.Committing or FileTransferPhase.Done)
                continue;
            var idleMs = state.IdleMs;
            if (idleMs < timeoutMs) continue;
            FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "failed", state.TransferId,
                state.Phase, (long)state.VerifiedBytes, (long)state.FileSize, idleMs,
                $"reason={NoProgressReason} timeoutMs={timeoutMs}");
            Fail(state, $"{NoProgressReason} (no acknowledged byte for {idleMs}ms)");
            failed++;
        }
        return failed;
    }

    /// <summary>
    /// Fails a RECEIVING offer that is still pending with no answer for longer than
    /// <see cref="PendingOfferTimeoutMs"/>, so it does not hold its slot forever.
    /// </summary>
    public int ExpirePendingOffers()
    {
        var timeoutMs = PendingOfferTimeoutMs;
        if (timeoutMs <= 0) return 0;

        int expired = 0;
        foreach (var state in _transfers.Values)
        {
            // Only received offers expire here. A sent offer is failed by its own 15 s re-announce
            // loop.
            if (state.Direction != FileTransferDirection.Receiving) continue;
            if (state.Status != FileTransferStatus.Pending) continue;
            if (state.Phase != FileTransferPhase.Pending) continue;
            var idleMs = state.IdleMs;
            if (idleMs < timeoutMs) continue;
            FileTransferLog.Lifecycle(_logger, LogLevel.Warning, "offer_expired", state.TransferId,
                state.Phase, 0, (long)state.FileSize, idleMs,
                $"reason={OfferExpiredReason} timeoutMs={timeoutMs}");
            Fail(state, $"{OfferExpiredReason} (no answer after {idleMs}ms)");
            expired++;
        }
        return expired;
    }

    private void LogTelemetry()
    {
        if (Volatile.Read(ref _disposed)) return;
        // This runs on a timer thread, and an exception escaping there would end the process, so
        // both halves catch everything.
        try
        {
            // Idle deadlines are aged on every telemetry tick.
            ExpirePendingOffers();
            FailStalledTransfers();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FILE-XFER] event={Event} phase={Phase} reason=offer_expiry_sweep_failed",
                "offer_expired", FileTransferPhase.Pending);
        }
        try
        {
            var tick = Interlocked.Increment(ref _telemetryTicks);
            // With the 15 s interval, an idle manager logs every fourth tick: once per 60,000 ms.
            var active = ActiveJobCount;
            // One line per interval while transfers live; roughly once a minute otherwise.
            if (active == 0 && tick % 4 != 0) return;

            var inFlight = AggregateInFlightBytes;
            FileTransferLog.Lifecycle(_logger, LogLevel.Information, "telemetry", Guid.Empty,
                FileTransferPhase.Done, inFlight, 0, 0,
                $"pending={PendingOfferCount} queued={QueuedSendCount} inFlight={inFlight} {JobTelemetryLine}");
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Telemetry tick failed: {Error}", ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped first, so no expiry sweep runs into the teardown below.
        _telemetryTimer?.Dispose();
        _lifecycle.Cancel();
        // Completing the writer makes later TryWrite calls fail, so nothing new is queued from
        // this point on.
        _verifications.Writer.TryComplete();
        if (_verifyWorker is not null)
        {
            try { await _verifyWorker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        foreach (var state in _transfers.Values) state.Cleanup();
        // Admission slots are also counted in static, process-wide totals. Releasing them here
        // gives other managers back their share of GlobalMaxActiveTransfers.
        foreach (var id in _admitted.Keys.ToArray()) ReleaseJob(id);
        _transfers.Clear();
        _descriptors.Clear();
        _receiverVerdicts.Clear();
        _finishedVerdicts.Clear();
        _batches.Clear();
        _batchPaths.Clear();
        _batchDestinations.Clear();
        _trees.Clear();
        _treePaths.Clear();
        _treeDestinations.Clear();

        foreach (var id in _assemblers.Keys.ToArray())
        {
            try
            {
                // abandon defaults to false here, so temp assemblies are closed, not deleted, and
                // stay resumable.
                await CleanupAsync(id).ConfigureAwait(false);
            }
            catch (IOException ex) when (FileTransferIoPolicy.IsDiskFull(ex))
            {
                _logger.LogWarning(ex, "Disk full while disposing assembler for {TransferId}; scratch was removed", id);
            }
        }
        foreach (var id in _ackCoalescers.Keys.ToArray())
        {
            if (_ackCoalescers.TryRemove(id, out var coalescer))
                await coalescer.DisposeAsync();
        }
        _lifecycle.Dispose();
    }

    /// <summary>
    /// Users counts callers holding the gate or waiting on it; the one-slot semaphore lets one of
    /// them work on the offer record at a time.
    /// </summary>
    private sealed class OfferGate
    {
        public int Users;
        public readonly SemaphoreSlim Semaphore = new(1, 1);
    }
}
