using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// Client-side authenticated TCP file channel plus transfer manager.
///
/// The channel is recreated when the OS reports a network change. The manager survives that handoff,
/// keeps the logical transfer states alive, and asks the peer for accepted byte offsets on reconnect.
/// </summary>
public sealed class TcpFileTransferSession : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly Guid _sessionId;
    private readonly FileTransferManager _manager;
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;
    private int _disposing;
    private readonly object _linkGate = new();
    private TcpFileChannel _channel;
    /// <summary>
    /// Link state, all guarded by _linkGate. A non-null _linkLost means the link is down; _linkUp
    /// is what senders await while down (null means up); _nextLoss is armed by WaitForLinkLostAsync
    /// while up.
    /// </summary>
    private TaskCompletionSource<string>? _linkLost;
    private TaskCompletionSource<bool>? _linkUp;
    private TaskCompletionSource<string>? _nextLoss;
    private long _retiredBytesWritten;

    internal const long PeerSilenceBeforeDeferringRepairsMs = 250L;

    public TcpFileLinkState LinkState
        => (Volatile.Read(ref _linkLost) is not null) ? TcpFileLinkState.Reconnecting : Volatile.Read(ref _channel).State;
    public IPEndPoint? LocalEndPoint => Volatile.Read(ref _channel).LocalEndPoint;
    public TcpFileLinkKind LinkKind => Volatile.Read(ref _channel).LinkKind;
    public long BytesWritten
    {
        get
        {
            var channel = Volatile.Read(ref _channel);
            return Interlocked.Read(ref _retiredBytesWritten) + (channel?.BytesWritten ?? 0);
        }
    }
    public FileLinkBudget LinkBudget => Volatile.Read(ref _channel).Budget;
    public long MeasuredAckSamples => Volatile.Read(ref _channel).MeasuredAckSamples;

    /// <summary>
    /// Fires when the TCP link drops, as distinct from a transfer failing. Lets the session layer update
    /// UI state without destroying the transfer session: the manager keeps in-memory state and the
    /// on-disk journal survives regardless, so a quick reconnect that changes nothing can be free.
    /// </summary>
    public event EventHandler<string>? LinkLost;

    public event EventHandler<FileTransferState>? TransferStarted
    {
        add => _manager.TransferStarted += value;
        remove => _manager.TransferStarted -= value;
    }

    public event EventHandler<FileTransferState>? TransferProgress
    {
        add => _manager.TransferProgress += value;
        remove => _manager.TransferProgress -= value;
    }

    public event EventHandler<FileTransferState>? TransferCompleted
    {
        add => _manager.TransferCompleted += value;
        remove => _manager.TransferCompleted -= value;
    }

    public event EventHandler<FileTransferState>? TransferFailed
    {
        add => _manager.TransferFailed += value;
        remove => _manager.TransferFailed -= value;
    }

    public event EventHandler<FileTransferState>? TransferSkipped
    {
        add => _manager.TransferSkipped += value;
        remove => _manager.TransferSkipped -= value;
    }

    public event EventHandler<FileTransferState>? IncomingTransferRequest
    {
        add => _manager.IncomingTransferRequest += value;
        remove => _manager.IncomingTransferRequest -= value;
    }

    /// <summary>
    /// How long <see cref="DisposeAsync"/> waits for the manager to quiesce before tearing the pipe down,
    /// so an in-flight chunk can land. Zero skips the drain.
    /// </summary>
    public TimeSpan DrainOnDispose { get; set; } = TimeSpan.FromSeconds(5);

    public TcpFileTransferSession(ILoggerFactory loggerFactory, Guid sessionId,
        int maxActiveTransfers = FileTransferManager.DefaultMaxActiveTransfers)
    {
        _logger = loggerFactory.CreateLogger<TcpFileTransferSession>();
        _sessionId = sessionId;
        _channel = new TcpFileChannel(_logger, sessionId);
        // The delegates read _channel on each call, so budget, busy checks and sends follow every
        // channel swap.
        _manager = new FileTransferManager(
            loggerFactory.CreateLogger<FileTransferManager>(),
            (json, token) => SendAsync(json, control: false, token),
            () => Volatile.Read(ref _channel).Budget,
            new CurrentChannelObserver(() => Volatile.Read(ref _channel)),
            maxActiveTransfers,
            maxQueuedOffers: FileTransferManager.DefaultMaxQueuedOffers,
            maxInFlightBytes: FileTransferManager.DefaultMaxInFlightBytes,
            // Control traffic (heartbeats, acks, the resume handshake) bypasses the chunk queue.
            sendDataPriorityAsync: SendAsync,
            true,
            // The link counts as busy while it is not connected, its heartbeat has expired, or the peer
            // has gone quiet for longer than the deferral threshold.
            linkUnresponsive: () =>
            {
                var channel = Volatile.Read(ref _channel);
                if (channel is null) return true;
                if (channel.State != TcpFileLinkState.Connected) return true;
                // Example: peer heard from, last inbound at tick 10_000, now 10_300; 300 ms
                // exceeds 250, so the link counts as busy. Silence never counts before the peer
                // has been heard at all.
                var now = Environment.TickCount64;
                if (channel.Heartbeat.IsExpired(now)) return true;
                return channel.Heartbeat.HasHeardFromPeer
                       && now - channel.Heartbeat.LastInboundTick > PeerSilenceBeforeDeferringRepairsMs;
            });
        Wire(_channel);
        _manager.TransferFailed += (_, state) => RememberFinished(state);
        // The manager drops a completed transfer too; the user still sees it until dismissed.
        _manager.TransferCompleted += (_, state) => RememberFinished(state);
    }

    private void Wire(TcpFileChannel channel)
    {
        channel.OnPayload += OnPayloadAsync;
        // The closure captures this channel, so its events can be told apart from those of the
        // live one.
        channel.OnStateChanged += state => OnChannelStateChanged(channel, state);
    }

    /// <summary>
    /// Adopt a new channel as this session's link. Unless told otherwise, the previous channel is retired
    /// and its written bytes are carried over into <see cref="BytesWritten"/>.
    /// </summary>
    private TcpFileChannel AttachChannel(TcpFileChannel next, bool retirePrevious = true)
    {
        // The swap happens before wiring and before the previous channel is disposed, so that
        // channel's closing events already fail the ReferenceEquals check in
        // OnChannelStateChanged.
        var previous = Interlocked.Exchange(ref _channel, next);
        Wire(next);
        if (previous is not null && !ReferenceEquals(previous, next) && retirePrevious)
        {
            // Counted before disposal so BytesWritten never goes backwards across a handoff; e.g.
            // 1_000 bytes retired plus 200 on the live channel reports 1_200.
            Interlocked.Add(ref _retiredBytesWritten, previous.BytesWritten);
            _ = previous.DisposeAsync().AsTask().ContinueWith(t =>
                _logger.LogDebug("TCP file: retired channel for {SessionId}: {Error}", _sessionId, t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        // A channel that connected before it was wired raises no Connected event here, so the link
        // is marked up directly.
        if (next.State == TcpFileLinkState.Connected) MarkLinkUp();
        return previous;
    }

    internal void AttachReplacementChannel(TcpFileChannel channel) => AttachChannel(channel);

    /// <summary>
    /// Dial a direct (LAN) file channel at <paramref name="endpoint"/> and return it WITHOUT
    /// installing it. The caller — the upgrade racer — holds several of these and installs a winner
    /// through <see cref="TryAttachUpgradedChannel"/>. Returns <c>null</c> when the dial fails.
    /// </summary>
    internal async Task<TcpFileChannel?> DialDirectChannelAsync(IPEndPoint endpoint, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _disposing) != 0) return null;
        var candidate = new TcpFileChannel(_logger, _sessionId);
        try
        {
            await candidate.ConnectAsync(endpoint, passwordHashHex, connectionNonce, ct).ConfigureAwait(false);
            return candidate;
        }
        catch
        {
            await candidate.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Install a raced direct channel as the live file link and retire the relay one. ONE attempt:
    /// when the link has moved on since the race started, the candidate is left for the caller to
    /// dispose, and the live link stands.
    /// </summary>
    internal bool TryAttachUpgradedChannel(TcpFileChannel channel, IPEndPoint peer)
    {
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _disposing) != 0) return false;
        var live = Volatile.Read(ref _channel);
        // Only a connected link is upgraded; while reconnecting, the restart path owns installing
        // the replacement.
        if (live.State != TcpFileLinkState.Connected)
        {
            _logger.LogInformation("TCP_FILE_UPGRADE_ABANDONED session={SessionId} — the link moved on ({State}) while the race ran",
                _sessionId, live.State);
            return false;
        }

        AttachChannel(channel);
        _logger.LogInformation("TCP_FILE_DIRECT_UPGRADED session={SessionId} peer={Peer} — the raced channel is the live link",
            _sessionId, peer);
        return true;
    }

    public Task RestartHostAsync(int port, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        var channel = new TcpFileChannel(_logger, _sessionId);
        // The new channel is installed before it starts, retiring the old one, so its state events
        // are observed from the start.
        AttachChannel(channel);
        return StartChannelAsync(channel, () => channel.StartHostAsync(port, passwordHashHex, connectionNonce, ct));
    }

    public Task RestartConnectAsync(IPEndPoint endpoint, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        var channel = new TcpFileChannel(_logger, _sessionId);
        AttachChannel(channel);
        return StartChannelAsync(channel, () => channel.ConnectAsync(endpoint, passwordHashHex, connectionNonce, ct));
    }

    public async Task<TcpFileChannel> StartHostRelayKeepingListenerAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        var channel = new TcpFileChannel(_logger, _sessionId);
        try
        {
            await channel.StartHostRelayAsync(relayUri, passwordHashHex, connectionNonce, ct).ConfigureAwait(false);
        }
        catch
        {
            await channel.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // Nothing is retired: the previous listener is handed back to the caller.
        var previousListener = AttachChannel(channel, retirePrevious: false);
        MarkLinkUp();
        return previousListener;
    }

    public Task RestartHostRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        var channel = new TcpFileChannel(_logger, _sessionId);
        AttachChannel(channel);
        return StartChannelAsync(channel, () => channel.StartHostRelayAsync(relayUri, passwordHashHex, connectionNonce, ct));
    }

    public Task RestartConnectRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
    {
        var channel = new TcpFileChannel(_logger, _sessionId);
        AttachChannel(channel);
        return StartChannelAsync(channel, () => channel.ConnectRelayAsync(relayUri, passwordHashHex, connectionNonce, ct));
    }

    private async Task StartChannelAsync(TcpFileChannel channel, Func<Task> start)
    {
        try
        {
            await start().ConfigureAwait(false);
            MarkLinkUp();
        }
        catch
        {
            // A channel that failed to start is disposed here; the exception still reaches the
            // caller.
            await channel.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task SendAsync(byte[] json, bool control, CancellationToken token)
    {
        // Only _disposed is checked, not _disposing, so sends keep working during the
        // DrainOnDispose window of DisposeAsync.
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(TcpFileTransferSession));
        await WaitForLinkedAsync(token).ConfigureAwait(false);
        var channel = Volatile.Read(ref _channel);
        try
        {
            await channel.SendAsync(json, TcpMessageType.FileMessage, Guid.Empty, token, control).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !token.IsCancellationRequested && Volatile.Read(ref _disposed) == 0)
        {
            // The channel died mid-send. Declare the link down now (idempotent: only the first caller
            // fires LinkLost) and wait for a replacement.
            _logger.LogDebug("TCP file: send failed on the current channel ({Error}); waiting for a reconnect", ex.Message);
            MarkLinkDown($"send failed: {ex.Message}");
            await WaitForLinkedAsync(token).ConfigureAwait(false);
            channel = Volatile.Read(ref _channel);
            // One retry on the replacement.
            await channel.SendAsync(json, TcpMessageType.FileMessage, Guid.Empty, token, control).ConfigureAwait(false);
        }
    }

    private async Task WaitForLinkedAsync(CancellationToken ct)
    {
        Task wait;
        // The task is snapshotted under the lock; a null _linkUp means the link is up.
        lock (_linkGate) wait = _linkUp?.Task ?? Task.CompletedTask;
        if (!wait.IsCompleted) await wait.WaitAsync(ct).ConfigureAwait(false);
        // Throws on cancellation even when the link was already up.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Declare the link dead. Idempotent: only the first caller pauses the jobs, fires
    /// <see cref="LinkLost"/> and wakes those waiting in <see cref="WaitForLinkLostAsync"/>.
    /// </summary>
    private void MarkLinkDown(string reason)
    {
        // Refuse once the session is on its way down, on EITHER latch.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _disposing) != 0) return;
        TaskCompletionSource<string> lost;
        lock (_linkGate)
        {
            if (_linkLost is not null) return; // already down: no duplicate event storm
            // RunContinuationsAsynchronously matters because these sources are completed under
            // _linkGate; awaiters must not resume inline while the lock is held.
            lost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lost.TrySetResult(reason);
            _linkLost = lost;
            _linkUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Waiters that armed _nextLoss while the link was up are released with the reason; the
            // next waiter gets the completed _linkLost instead.
            _nextLoss?.TrySetResult(reason);
            _nextLoss = null;
        }
        _logger.LogWarning("TCP_FILE_LINK_LOST session={SessionId} reason={Reason} — jobs pause, journal kept",
            _sessionId, reason);
        // Runs outside the lock, and the manager is suspended before LinkLost subscribers see the
        // loss.
        _manager.SuspendForReconnect(reason);
        LinkLost?.Invoke(this, reason);
    }

    private void MarkLinkUp()
    {
        TaskCompletionSource<bool>? waiters;
        bool wasDown;
        lock (_linkGate)
        {
            // If the link was never marked down (first start, or a second Connected event),
            // nothing is woken or resumed, so ResumeAfterReconnect runs once per loss.
            wasDown = _linkLost is not null;
            _linkLost = null;
            waiters = _linkUp;
            _linkUp = null;
        }
        if (!wasDown) return;
        waiters?.TrySetResult(true);
        _manager.ResumeAfterReconnect();
        _logger.LogInformation("TCP_FILE_LINK_RESUMED session={SessionId} — resuming from the acknowledged offset", _sessionId);
        // A replacement that has already closed or faulted would leave senders waiting on a channel
        // that is not there; declare the link down again instead.
        var current = Volatile.Read(ref _channel);
        // Checked after resuming: a replacement that is already Closed or Faulted starts a fresh
        // loss cycle at once, unless the session has given up reconnecting.
        if (!_cts.IsCancellationRequested && current.State is TcpFileLinkState.Closed or TcpFileLinkState.Faulted)
            MarkLinkDown("replacement channel faulted immediately");
    }

    /// <summary>
    /// Completes at the next link loss. Re-armed on each resume, so a session can survive any number
    /// of drops; callers loop on it.
    /// </summary>
    public async Task<string> WaitForLinkLostAsync(CancellationToken ct)
    {
        Task<string> wait;
        lock (_linkGate)
        {
            // When the link is already down this completes at once with the loss reason; otherwise
            // all callers share one armed source.
            wait = _linkLost?.Task
                   ?? (_nextLoss ??= new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        return await wait.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Terminal teardown of the file channel: the reconnect budget is spent or the partner is gone.
    /// Fails what is still active, cancels the session's work and wakes anything waiting for the link.
    /// </summary>
    public void GiveUpReconnect(string reason)
    {
        // Transfers are failed before MarkLinkUp, so its ResumeAfterReconnect runs after they are
        // failed; MarkLinkUp also releases senders blocked in WaitForLinkedAsync.
        _manager.FailActiveTransfers(reason, true);
        // Guards a call made after DisposeAsync has disposed _cts.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        MarkLinkUp();
    }

    /// <summary>For tests: simulate the link dropping, the way a peer process death surfaces.</summary>
    internal void SimulateLinkLossForTest(string reason)
    {
        var channel = Volatile.Read(ref _channel);
        MarkLinkDown(reason);
        // Disposed after MarkLinkDown; the resulting close event is absorbed because MarkLinkDown
        // runs only once per loss.
        _ = channel.DisposeAsync();
    }

    /// <summary>Session supervisor records, e.g. <c>signaling-reconnected</c>.</summary>
    public void RecordTimeline(string kind, string detail) => _manager.Timeline.Record(kind, detail);

    public FileTransferTimeline Timeline => _manager.Timeline;

    private readonly object _recentGate = new();
    private readonly List<FileTransferState> _recentFinished = [];
    private const int MaxRecentFinished = 8;

    private void RememberFinished(FileTransferState state)
    {
        lock (_recentGate)
        {
            // One entry per transfer; a repeat failure replaces the older entry and moves it to
            // the end.
            _recentFinished.RemoveAll(f => f.TransferId == state.TransferId);
            _recentFinished.Add(state);
            while (_recentFinished.Count > MaxRecentFinished) _recentFinished.RemoveAt(0);
        }
    }

    /// <summary>Live transfers plus recently failed or completed ones, the set a user should see.</summary>
    public IReadOnlyList<FileTransferState> GetTransfersForDisplay()
    {
        // The manager snapshot is taken outside _recentGate.
        var live = _manager.GetTransfers().ToList();
        var liveIds = live.Select(l => l.TransferId).ToHashSet();

        lock (_recentGate)
        {
            // A live entry supersedes a remembered failure of the same transfer.
            _recentFinished.RemoveAll(f => liveIds.Contains(f.TransferId));
            return live.Concat(_recentFinished).ToList();
        }
    }

    public bool DismissTransfer(Guid transferId)
    {
        // Called unconditionally, so a transfer is dismissed in both places even if the manager
        // already knew it.
        var inManager = _manager.Dismiss(transferId);
        lock (_recentGate)
        {
            var inRecent = _recentFinished.RemoveAll(f => f.TransferId == transferId) > 0;
            return inManager || inRecent;
        }
    }

    private void OnChannelStateChanged(TcpFileChannel channel, TcpFileLinkState state)
    {
        // Retired channels stay wired, since AttachChannel never unhooks them; their late Closed
        // or Faulted events are ignored here so they cannot mark the new link down.
        if (!ReferenceEquals(channel, Volatile.Read(ref _channel))) return;
        // During teardown, closing the channel must not fire LinkLost or suspend jobs.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _disposing) != 0) return;

        if (state == TcpFileLinkState.Connected)
        {
            MarkLinkUp();
            return;
        }

        // Both "the socket dropped" and "it could not be established" mean the same thing here: no
        // live link.
        if (state is TcpFileLinkState.Closed or TcpFileLinkState.Faulted)
        {
            MarkLinkDown($"TCP file link {state.ToString().ToLowerInvariant()}");
        }
    }

    public Task StartHostAsync(int port, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
        => StartChannelAsync(_channel, () => _channel.StartHostAsync(port, passwordHashHex, connectionNonce, ct));

    public Task ConnectAsync(IPEndPoint endpoint, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
        => StartChannelAsync(_channel, () => _channel.ConnectAsync(endpoint, passwordHashHex, connectionNonce, ct));

    public Task StartHostRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
        => StartChannelAsync(_channel, () => _channel.StartHostRelayAsync(relayUri, passwordHashHex, connectionNonce, ct));

    public Task ConnectRelayAsync(Uri relayUri, string passwordHashHex, byte[] connectionNonce, CancellationToken ct = default)
        => StartChannelAsync(_channel, () => _channel.ConnectRelayAsync(relayUri, passwordHashHex, connectionNonce, ct));

    public Func<int, Exception?>? WriteFaultInjector
    {
        get => _manager.WriteFaultInjector;
        set => _manager.WriteFaultInjector = value;
    }

    public int MaxActiveTransfers => _manager.MaxActiveTransfers;
    public int ActiveJobCount => _manager.ActiveJobCount;
    public int PeakActiveJobCount => _manager.PeakActiveJobCount;
    public long RejectedJobCount => _manager.RejectedJobCount;
    public long CompletedJobCount => _manager.CompletedJobCount;
    public long FailedJobCount => _manager.FailedJobCount;
    public long CancelledJobCount => _manager.CancelledJobCount;
    public long SkippedJobCount => _manager.SkippedJobCount;
    public static int GlobalActiveJobCount => FileTransferManager.GlobalActiveJobCount;
    public static int GlobalPeakActiveJobCount => FileTransferManager.GlobalPeakActiveJobCount;
    public static long GlobalRejectedJobCount => FileTransferManager.GlobalRejectedJobCount;
    public string JobTelemetryLine => _manager.JobTelemetryLine;
    public int PendingOfferCount => _manager.PendingOfferCount;
    public int QueuedSendCount => _manager.QueuedSendCount;
    public long InFlightBytes => _manager.AggregateInFlightBytes;
    public int PendingControlFrames => Volatile.Read(ref _channel).PendingControlFrames;
    public int PendingDataFrames => Volatile.Read(ref _channel).PendingDataFrames;

    /// <summary>
    /// React to an OS network change. The budget is always rebuilt (a burst measured on the OLD path
    /// is wrong on the new one); the channel is dropped only when the path is actually gone.
    /// </summary>
    public void NotifyNetworkChanged(string reason, bool pathLost = false)
    {
        // Snapshot so the channel whose path was lost is the one disposed, even if a swap happens
        // meanwhile.
        var channel = Volatile.Read(ref _channel);
        // Reset on every change, whether or not the path was lost.
        channel.ResetBudget(reason);
        if (!pathLost) return;
        // Publish the loss explicitly rather than waiting for the socket teardown to surface it.
        MarkLinkDown($"NetworkChanged: {reason}");
        _ = channel.DisposeAsync();
    }

    /// <summary>
    /// Stop admitting work and wait for the jobs already running to land, so a normal teardown does
    /// not cut mid-chunk.
    /// </summary>
    public Task<FileTransferDrainResult> DrainAsync(TimeSpan timeout, CancellationToken ct = default)
        => _manager.DrainAsync(timeout, ct);

    public IEnumerable<FileTransferState> GetTransfers() => _manager.GetTransfers();
    internal FileTransferManager TransferManager => _manager;
    public IEnumerable<FileBatchDescriptor> GetBatches() => _manager.GetBatches();

    public IReadOnlyList<ResumableTransferInfo> GetResumableTransfers() => _manager.GetResumableTransfers();
    public Task ResumeSendAsync(Guid fileId, CancellationToken ct = default) => _manager.ResumeSendAsync(fileId, ct);
    public Task ResumeTransferAsync(Guid transferId, string destinationDirectory, CancellationToken ct = default)
        => _manager.ResumeTransferAsync(transferId, destinationDirectory, ct);

    public Task SendFileAsync(string filePath, CancellationToken ct = default) => _manager.SendFileAsync(filePath, ct);

    public Task SendFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
        => _manager.SendFilesAsync(filePaths, ct);

    public Task SendDirectoryAsync(string rootDirectory, CancellationToken ct = default)
        => _manager.SendDirectoryAsync(rootDirectory, ct);

    public IEnumerable<FileTreeDescriptor> GetTrees() => _manager.GetTrees();

    public Task AcceptBatchAsync(Guid batchId, string destinationDirectory, CancellationToken ct = default)
        => _manager.AcceptBatchAsync(batchId, destinationDirectory, ct);

    public Task AcceptTreeAsync(Guid treeId, string destinationDirectory, CancellationToken ct = default)
        => _manager.AcceptTreeAsync(treeId, destinationDirectory,
            (relative, isDirectory) => TcpFileDestination.ResolveRelative(destinationDirectory, relative, isDirectory), ct);

    public Task AcceptTransferAsync(Guid transferId, string destinationDirectory, CancellationToken ct = default,
        DuplicatePolicy policy = DuplicatePolicy.Rename)
    {
        // The dialog accepts every offer here: a folder or a batch lands under the chosen folder whole.
        if (GetTrees().Any(t => t.TreeId == transferId)) return AcceptTreeAsync(transferId, destinationDirectory, ct);
        if (GetBatches().Any(b => b.BatchId == transferId)) return AcceptBatchAsync(transferId, destinationDirectory, ct);
        // The lookup supplies the filename for resolving the destination; an unknown id throws
        // InvalidOperationException.
        var state = _manager.GetTransfers().FirstOrDefault(t => t.TransferId == transferId)
                    ?? throw new InvalidOperationException($"Transfer {transferId} not found");

        var destinationPath = TcpFileDestination.Resolve(destinationDirectory, state.Filename, policy);

        return _manager.AcceptTransferAsync(transferId, destinationPath, ct, policy);
    }

    public Task RejectTransferAsync(Guid transferId, string reason = "Rejected by user", CancellationToken ct = default)
        => _manager.RejectTransferAsync(transferId, reason, ct);

    public Task CancelTransferAsync(Guid transferId, CancellationToken ct = default)
        => _manager.CancelTransferAsync(transferId, ct);

    private async Task OnPayloadAsync(byte[] json)
    {
        FileTransferMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<FileTransferMessage>(json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "TCP file: malformed FileTransferMessage dropped {SessionId}", _sessionId);
            return;
        }

        // A JSON null payload deserializes to null and is ignored.
        if (message is not null)
            await _manager.HandleMessageAsync(message, _cts.Token).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller disposes; later calls return immediately, even while the first is
        // still draining.
        if (Interlocked.Exchange(ref _disposing, 1) != 0) return;
        // A zero or negative DrainOnDispose skips the drain.
        if (DrainOnDispose > TimeSpan.Zero)
        {
            try { await _manager.DrainAsync(DrainOnDispose).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug("TCP file drain for {SessionId} ended early: {Error}", _sessionId, ex.Message); }
        }

        // _disposed is raised only after the drain, because SendAsync checks just this latch;
        // chunks still in flight during the drain can reach the wire, while the _disposing latch
        // already stops link-down handling.
        Volatile.Write(ref _disposed, 1);
        _cts.Cancel();
        await _manager.DisposeAsync().ConfigureAwait(false);
        // The channel is disposed after the manager, so manager teardown still has a channel to
        // reach.
        await Volatile.Read(ref _channel).DisposeAsync().ConfigureAwait(false);
        _cts.Dispose();
    }

    /// <summary>
    /// Resolves the live channel on each call, so acks and losses land on whichever channel is
    /// current after a handoff.
    /// </summary>
    private sealed class CurrentChannelObserver : IFileLinkObserver
    {
        private readonly Func<TcpFileChannel> _current;
        public CurrentChannelObserver(Func<TcpFileChannel> current) => _current = current;
        public void ObserveAck(long ackedBytes, double minAckDelayMs) => _current().ObserveAck(ackedBytes, minAckDelayMs);
        public void ObserveLoss(int newlyAckedChunks, long retransmitsTotal) => _current().ObserveLoss(newlyAckedChunks, retransmitsTotal);
    }
}
