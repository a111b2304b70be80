using System.Linq;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Pulls a file that the peer's clipboard offers over the file channel into a local partial
/// file, then moves it to its destination directory.
/// A bounded window of chunk requests stays in flight. The window, the per-chunk ack timeout
/// and the request slice follow the measured lane (clamped 2–8 chunks), and the window is also
/// resized from the download's own delivered rate.
/// Each request is tried up to 4 times. After a slow or missing reply the timeout widens and
/// the slice halves. Progress is journalled atomically beside the partial file, so an app
/// restart continues the same file. When the peer announces a SHA-256, the assembled file is
/// checked against it at completion.
/// A download paused by a lost link resumes when the peer announces the file again; a user
/// pause waits for the user's Resume.
/// </summary>
public sealed class ClipboardFileDownloader : IDisposable
{
    /// <summary>Size of one chunk: the unit of the window, of the partial file's blocks and of the largest request.</summary>
    private const int ChunkBytes = 128 * 1024;
    /// <summary>The fallback in-flight window (chunks) while the path is unmeasured.</summary>
    private const int DefaultWindowChunks = 4;
    /// <summary>Upper clamp on the measured-path window.</summary>
    private const int MaxWindowChunks = 8;
    /// <summary>
    /// This is the lower clamp for windows from a measured path; an explicit override may go down
    /// to 1.
    /// </summary>
    private const int MinMeasuredWindowChunks = 2;
    /// <summary>The fallback ack timeout (ms) while the path is unmeasured — the no-probe behaviour.</summary>
    private const int DefaultChunkTimeoutMs = 3000;
    /// <summary>
    /// Attempts per request before the connection itself is declared dead. The retries widen the
    /// per-request timeout as they go and ask for smaller slices after a slow or missing reply.
    /// </summary>
    private const int ChunkAttempts = 4;
    /// <summary>The smallest request slice the retries shrink towards.</summary>
    private const int MinRequestBytes = 8 * 1024;
    /// <summary>
    /// Bytes per fragment in the arrival model used by RequestBytesFor.
    /// </summary>
    private const int FragmentPayloadBytes = 1300;
    /// <summary>
    /// The per-slice arrival odds RequestBytesFor aims for; also the upper clamp on the measured
    /// loss ratio.
    /// </summary>
    private const double TargetArrivalProbability = 0.90;
    /// <summary>Persist the progress journal at most this often (a final checkpoint is always written).</summary>
    private const int CheckpointIntervalMs = 1000;
    /// <summary>The UI refresh cadence for progress (state changes always refresh).</summary>
    private const int ProgressIntervalMs = 250;

    /// <summary>
    /// Reply flags from the second header word. Any other value rejects the download.
    /// </summary>
    private const int FlagSuccess = 0;
    private const int FlagError = 1;
    private const int FlagEof = 2;

    /// <summary>
    /// Stream ids at or above this belong to chunk requests. TryHandleBinaryResponse leaves lower
    /// ids to other handlers.
    /// </summary>
    private const int StreamIdBase = 0x4D520000;

    private readonly ILogger _logger;
    private readonly Func<int, int, long, int, Task> _sendRequest;
    private readonly string _root;
    private readonly Func<(long RateBps, double RttMs)>? _linkProbe;
    /// <summary>The file-lane probe; when present it is preferred over the link probe.</summary>
    private readonly Func<(long RateBps, double RttMs)>? _laneProbe;
    private readonly Func<double>? _lossProbe;
    private readonly int? _windowOverride;
    private long _lastProgressTick;

    /// <summary>Headroom applied to the delivered rate when the window is resized from it.</summary>
    public const double ObservedRateHeadroom = 1.5;

    /// <summary>
    /// Below this delivered rate (bytes per second) the window is not resized from observation —
    /// a cold or stalled sample must not collapse the in-flight window.
    /// </summary>
    public const long MinObservedBytesPerSecond = 8_000;

    /// <summary>Minimum spacing between observed-rate window recomputations.</summary>
    private const int ObservedWindowRecheckMs = 1000;

    /// <summary>
    /// Keyed by stream id. Request attempts add entries, the receive path completes them, and each
    /// attempt's finally removes its own.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<ChunkReply>> _pending = new();
    /// <summary>
    /// Guarded by _gate.
    /// </summary>
    private readonly Dictionary<Guid, DownloadItem> _items = new();
    private readonly object _gate = new();
    private readonly object _journalGate = new();
    private int _nextStreamId = StreamIdBase;

    public ClipboardFileDownloader(ILogger logger,
        Func<int, int, long, int, Task> sendRequest, string? rootDirectory = null,
        Func<(long RateBps, double RttMs)>? linkProbe = null, int? windowChunks = null,
        Func<double>? lossProbe = null, Func<(long RateBps, double RttMs)>? laneProbe = null)
    {
        _logger = logger;
        _sendRequest = sendRequest;
        _linkProbe = linkProbe;
        _laneProbe = laneProbe;
        _windowOverride = windowChunks;
        _lossProbe = lossProbe;
        // Partials and journals live under LocalApplicationData unless a root directory is given.
        _root = rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priretec.RD", "downloads");
    }

    /// <summary>
    /// Falls back from the user's Downloads folder to the desktop, then to the app directory.
    /// </summary>
    public static string DefaultDirectory()
    {
        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) return downloads;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        return string.IsNullOrEmpty(desktop) ? AppContext.BaseDirectory : desktop;
    }

    /// <summary>Raised (possibly from a background thread) when the download list or a download changes.</summary>
    public event Action? Changed;

    public IReadOnlyList<ClipboardDownloadInfo> Snapshot()
    {
        lock (_gate)
        {
            // ToInfo samples the speed of downloading items, which also moves the baseline that
            // ResizeWindowFromObservedRate reads.
            return _items.Values.OrderBy(i => i.FileName, StringComparer.CurrentCultureIgnoreCase)
                         .Select(i => i.ToInfo()).ToList();
        }
    }

    /// <summary>Start (or return the already-tracked) download for <paramref name="file"/>.</summary>
    public ClipboardDownloadInfo Start(ClipboardFileInfo file, int fileIndex, string destinationDirectory)
    {
        DownloadItem item;
        lock (_gate)
        {
            // Identity ignores list position, so a re-announce at a new index finds the same item.
            var existing = _items.Values.FirstOrDefault(i => i.SameFile(file));
            if (existing is not null)
            {
                item = existing;
                // A failed or cancelled download starts over as a new item; any other tracked
                // one is kept and adopts the index the caller carries.
                bool restart = item.State is ClipboardDownloadState.Failed or ClipboardDownloadState.Cancelled;
                if (!restart)
                {
                    item.FileIndex = fileIndex;
                    return item.ToInfo();
                }

                // The old entry is dropped and its token cancelled, so only the new item owns the partial.
                _items.Remove(existing.DownloadId);
                existing.Cancel();
            }
        }

        EnsureRoot();
        var key = JournalKey(file);
        item = new DownloadItem(file, fileIndex, destinationDirectory,
            Path.Combine(_root, key + ".part"), Path.Combine(_root, key + ".json"));
        // ReadResumeOffset trims or deletes the partial first. AdoptPrefix then puts the request
        // cursor on the block that holds the prefix.
        item.BytesWritten = ReadResumeOffset(item);
        item.AdoptPrefix(item.BytesWritten);
        // Size the window from the path as measured when the transfer starts.
        var window = WindowChunksForPath();
        item.WindowChunks = window.Chunks;
        item.ChunkTimeoutMs = window.TimeoutMs;
        item.RequestBytes = window.RequestBytes;
        if (item.BytesWritten > 0)
        {
            item.ResumedFromDisk = true;
            _logger.LogInformation("Clipboard download of {FileName} continues from {Bytes} bytes already on disk",
                item.FileName, item.BytesWritten);
        }

        lock (_gate) _items[item.DownloadId] = item;

        // A zero-byte file never starts the loop; Finish writes it here and now.
        if (item.TotalBytes <= 0)
        {
            // Empty file: write it directly.
            Finish(item);
            return item.ToInfo();
        }

        _logger.LogInformation(
            "Clipboard download started: {FileName} ({Bytes} bytes, from offset {Offset}, window {Window}, to {Directory})",
            item.FileName, item.TotalBytes, item.BytesWritten, window.Describe(), destinationDirectory);
        // The item reports Waiting until RunAsync marks it Downloading. The loop counts as running
        // from here, so a resume before it starts wakes it instead of starting a second one.
        item.LoopRunning = true;
        _ = Task.Run(() => RunAsync(item));
        return item.ToInfo();
    }

    /// <summary>Stop a download keeping the partial file so a later Resume continues it.</summary>
    public void Pause(Guid downloadId)
    {
        DownloadItem? item;
        lock (_gate) _items.TryGetValue(downloadId, out item);
        // Only waiting or downloading items pause. The loop notices at its next finished block.
        if (item is null || !item.CanPause) return;

        item.PauseByUser();
        // The save is forced so the journal holds the prefix as of the pause.
        SaveState(item, force: true);
        _logger.LogInformation("Clipboard download of {FileName} paused at {Bytes} bytes", item.FileName, item.BytesWritten);
        Raise();
    }

    /// <summary>Resume a user-paused download from whatever is already on disk. When the peer has
    /// re-announced the file at a different list position, the fresh position is adopted before
    /// requesting more bytes.</summary>
    public void Resume(Guid downloadId, int? fileIndex = null)
    {
        DownloadItem? item;
        lock (_gate) _items.TryGetValue(downloadId, out item);
        // Only paused items resume; failed and cancelled ones restart through Start.
        if (item is null || !item.CanResume) return;
        if (fileIndex is { } fresh && fresh != item.FileIndex)
        {
            item.FileIndex = fresh;
            // The bump makes replies still addressed to the old index stale.
            item.BumpGeneration();
        }

        ResumeItem(item, userInitiated: true);
    }

    /// <summary>Stop a download and delete its partial file and journal.</summary>
    public void Cancel(Guid downloadId)
    {
        DownloadItem? item;
        lock (_gate) _items.TryGetValue(downloadId, out item);
        if (item is null) return;

        item.Cancel();
        TryDelete(item.PartialPath);
        DeleteJournal(item);
        _logger.LogInformation("Clipboard download of {FileName} cancelled", item.FileName);
        Raise();
    }

    /// <summary>
    /// The peer announced its file list. Running downloads adopt the file's current position, or
    /// fail when the file is gone. Downloads paused by a lost link adopt the position and resume
    /// from their partial file; user-paused downloads wait for the user's Resume.
    /// </summary>
    public void OnPeerFileList(IReadOnlyList<ClipboardFileInfo> files)
    {
        List<DownloadItem> affected;
        lock (_gate)
        {
            // Only live downloads adopt positions here. Paused ones are handled below, and
            // finished or failed ones never.
            affected = _items.Values.Where(i => i.State is ClipboardDownloadState.Waiting or ClipboardDownloadState.Downloading).ToList();
        }

        foreach (var item in affected)
        {
            int position = IndexOf(files, item);
            if (position < 0)
            {
                // The item fails but keeps its partial and journal.
                item.Fail("این فایل دیگر روی کلیپ‌بورد میزبان نیست");
                _logger.LogWarning("Clipboard download of {FileName} stopped: the peer's clipboard no longer offers it", item.FileName);
                continue;
            }

            if (position != item.FileIndex)
            {
                // The peer reordered its list: the in-flight loop notices the bump at its next
                // reply and rewinds to the committed prefix before asking at the new position.
                item.FileIndex = position;
                item.BumpGeneration();
                _logger.LogInformation("Clipboard download of {FileName}: the file now sits at index {Index}; in-flight chunks are discarded", item.FileName, position);
            }
        }
        if (affected.Count > 0) Raise();

        // Downloads paused by a lost link continue once the peer offers the file again.
        List<DownloadItem> stored;
        lock (_gate) stored = _items.Values.Where(i => i.State == ClipboardDownloadState.Paused && !i.PausedByUser).ToList();
        foreach (var item in stored)
        {
            int position = IndexOf(files, item);
            if (position < 0)
            {
                // The item stays paused with this message. A later announce that lists the file
                // again resumes it.
                item.Message = "این فایل دیگر روی کلیپ‌بورد میزبان نیست";
                _logger.LogInformation("Clipboard download of {FileName} cannot continue: the peer no longer offers it", item.FileName);
                continue;
            }

            item.FileIndex = position;
            item.Message = null;
            ResumeItem(item, userInitiated: false);
        }
        if (stored.Count > 0) Raise();
    }

    /// <summary>
    /// Offer a raw datagram delivered on the file channel to a waiting download. Returns false
    /// when it is not a chunk reply (too short, or outside the stream id band); a reply that no
    /// request waits for any more is consumed and ignored.
    /// </summary>
    public bool TryHandleBinaryResponse(byte[] raw)
    {
        if (raw.Length < 8)
        {
            return false;
        }

        // Header layout: bytes 0–3 hold the stream id and bytes 4–7 the flags, both big-endian.
        // Everything after is payload, which is empty for an 8-byte datagram.
        var streamId = BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(0, 4));
        if (streamId < StreamIdBase)
        {
            return false;
        }

        // In-band ids are claimed even with no waiter. A late reply to an attempt whose entry the
        // finally in RequestChunkAsync already removed is therefore swallowed here and never
        // reaches other handlers.
        if (!_pending.TryGetValue(streamId, out var waiter))
        {
            // A stray or late reply: nobody waits for it any more.
            return true; // consumed; nothing to wait for
        }

        var flags = BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(4, 4));
        var payload = raw.Length > 8 ? raw[8..] : [];
        // Text is decoded only for an error flag with a non-empty payload; otherwise the rejection
        // uses the generic message.
        var message = flags == FlagError && payload.Length > 0 ? System.Text.Encoding.UTF8.GetString(payload) : null;
        // The first reply for an id wins; a duplicate finds the source already set and is dropped.
        waiter.TrySetResult(new ChunkReply(flags, payload, message));
        return true;
    }

    /// <summary>Flush the journals of live downloads so they survive an app restart, then stop every download.</summary>
    public void Dispose()
    {
        List<DownloadItem> items;
        lock (_gate) items = _items.Values.ToList();
        foreach (var item in items)
        {
            // Completed, failed and cancelled items need no journal.
            if (item.State is ClipboardDownloadState.Waiting or ClipboardDownloadState.Downloading or ClipboardDownloadState.Paused)
            {
                SaveState(item, force: true);
            }

            // This stops the loop only. Unlike the public Cancel, it keeps the partial and
            // journal.
            item.Cancel();
        }
    }

    // --------------------------------------------------------------------------------------------

    private async Task RunAsync(DownloadItem item)
    {
        // LoopRunning tells ResumeItem whether to wake this loop or start a new one.
        item.LoopRunning = true;
        // A pause that came before the loop started stands; the loop parks until the resume.
        if (!item.IsPaused) item.State = ClipboardDownloadState.Downloading;
        item.StartedTick = Environment.TickCount64;
        item.ResetSpeedSample(); // timing starts with the loop, not at pause/queue time
        try
        {
            // Random access lets several chunk writes be in flight without a shared append position.
            using var writeHandle = File.OpenHandle(item.PartialPath, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.Asynchronous);
            // One in-flight entry per chunk: the chunk's whole request→write cycle, including
            // the bounded retries inside RequestChunkAsync.
            var inFlight = new Dictionary<long, Task>();

            while (!item.IsCancelled && item.State != ClipboardDownloadState.Failed
                   && item.BytesWritten < item.TotalBytes)
            {
                if (item.IsPaused)
                {
                    // Drain the window before parking: chunks already requested may still land.
                    foreach (var straggler in inFlight.Values)
                    {
                        try
                        {
                            await straggler;
                        }
                        catch {}
                    }
                    inFlight.Clear();
                    // Re-anchor the request cursor to the committed prefix.
                    item.RestartWindow();
                    SaveState(item, force: true);
                    // The signal is captured before IsPaused is read again. ResetPause clears the
                    // flag and then completes the old signal, so a resume arriving between these
                    // lines either skips the wait or finds the captured signal already completed.
                    var resumeSignal = item.ResumeSignal;
                    if (item.IsPaused)
                    {
                        await resumeSignal.Task;
                    }
                    // The paused interval was not observed protocol time — speed restarts clean.
                    item.ResetSpeedSample();
                    continue;
                }

                // A window shrunk by ResizeWindowFromObservedRate takes effect simply by adding
                // nothing until enough blocks finish.
                while (inFlight.Count < item.WindowChunks)
                {
                    long chunk = item.NextRequestChunk;
                    if (chunk * ChunkBytes >= item.TotalBytes) break;
                    item.NextRequestChunk = chunk + 1;
                    inFlight[chunk] = FetchChunkAsync(item, chunk, writeHandle);
                }
                // Reached when every block has been requested and none is left in flight.
                if (inFlight.Count == 0) break;

                // Several blocks may finish together. One is taken per turn, and later WhenAny
                // calls pick up the rest.
                var finished = await Task.WhenAny(inFlight.Values);
                long finishedChunk = -1;
                foreach (var (index, task) in inFlight)
                {
                    if (ReferenceEquals(task, finished))
                    {
                        finishedChunk = index;
                        break;
                    }
                }
                if (finishedChunk >= 0) inFlight.Remove(finishedChunk);

                try
                {
                    // Awaiting the finished task rethrows that block's failure, if any.
                    await finished;
                }
                catch (OperationCanceledException)
                {
                    // Reached on user cancel and when RequestChunkAsync returns null.
                    break;
                }
                catch (StaleChunkException)
                {
                    // The peer's list changed while the chunk was in flight. Wait the straggler
                    // replies out, trim what was written beyond the committed prefix and continue
                    // at the new position with the request cursor rewound to that prefix.
                    foreach (var straggler in inFlight.Values)
                    {
                        try
                        {
                            await straggler;
                        }
                        catch {}
                    }
                    inFlight.Clear();
                    long prefix = item.RewindToPrefix();
                    _logger.LogInformation("Clipboard download of {FileName}: window rewound to {Bytes} bytes after the file moved", item.FileName, prefix);
                    continue;
                }
                catch (ChunkRejectedException ex)
                {
                    item.Fail(ex.Message);
                    _logger.LogError("Clipboard download of {FileName} stopped: {Reason}", item.FileName, ex.Message);
                    break;
                }
                catch (ChunkTimeoutException ex)
                {
                    // The whole retry ladder failed: the connection itself is presumably down.
                    // Pause with the committed prefix on disk and the journal flushed; the peer's
                    // next announce of the file resumes it.
                    item.PauseByLink(ex.Message);
                    SaveState(item, force: true);
                    _logger.LogWarning(
                        "Clipboard download of {FileName} paused at {Bytes} bytes: {Reason} ({Attempts} attempts per chunk, {Timeout} ms each)",
                        item.FileName, item.BytesWritten, ex.Message, ChunkAttempts, item.ChunkTimeoutMs);
                    break;
                }

                ResizeWindowFromObservedRate(item);
                SaveState(item);
                RaiseProgress();
            }

            // A failed item never reaches Finish.
            if (!item.IsCancelled && item.BytesWritten >= item.TotalBytes)
            {
                Finish(item);
            }
        }
        catch (Exception ex)
        {
            item.Fail(ex.Message);
            _logger.LogError(ex, "Clipboard download of {FileName} failed", item.FileName);
        }
        finally
        {
            item.LoopRunning = false;
            Raise();
        }
    }

    /// <summary>
    /// Fetch one chunk (a 128 KiB block) in slices of the item's current request size and write
    /// each slice at its offset. A reply that arrives after the peer's list changed is never
    /// written: it may belong to a different file.
    /// </summary>
    private async Task FetchChunkAsync(DownloadItem item, long chunkIndex, SafeFileHandle writeHandle)
    {
        long blockOffset = chunkIndex * ChunkBytes;
        // The last block may be short. A 300,000-byte file has blocks of 131,072, 131,072 and
        // 37,856; with a 32,768-byte slice the last one is fetched as 32,768 then 5,088.
        int blockBytes = (int)Math.Min(ChunkBytes, item.TotalBytes - blockOffset);
        // The generation is captured once, so a bump at any point after the block started makes
        // each later reply of this block stale.
        long generation = item.Generation;
        int done = 0;
        while (done < blockBytes)
        {
            // The slice size is re-read for every request, so halving from AdoptSlowReply already
            // applies within the same block.
            int slice = Math.Clamp(item.RequestBytes, MinRequestBytes, ChunkBytes);
            long offset = blockOffset + done;
            int want = Math.Min(slice, blockBytes - done);
            done += want;
            var data = await RequestChunkAsync(item, offset, want);
            if (data is null) throw new OperationCanceledException();
            if (generation != item.Generation)
            {
                // The peer's list changed beneath this response: the offset we asked for may now
                // be a DIFFERENT file, and writing its bytes at this position would corrupt the
                // partial.
                throw new StaleChunkException();
            }
            // Blocks never overlap, so concurrent writes by offset need no lock.
            await RandomAccess.WriteAsync(writeHandle, data, offset, item.Token);
        }

        // Only this chunk's own block is recorded; the committed prefix advances over
        // contiguous blocks.
        item.MarkChunkWritten(chunkIndex);
    }

    /// <summary>
    /// One request with its bounded retry ladder of ChunkAttempts attempts. A slow or missing
    /// reply widens the timeout and halves the slice for later requests; a short reply is asked
    /// for again at the same offset. An explicit rejection ends the download at once; when every
    /// attempt fails the ladder throws ChunkTimeoutException.
    /// </summary>
    private async Task<byte[]?> RequestChunkAsync(DownloadItem item, long offset, int want)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= ChunkAttempts; attempt++)
        {
            if (item.IsCancelled) return null;
            int timeoutMs = item.ChunkTimeoutMs;
            int streamId = NextStreamId();
            var waiter = new TaskCompletionSource<ChunkReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[streamId] = waiter;
            try
            {
                await _sendRequest(streamId, item.FileIndex, offset, want);
                // When item.Token is cancelled, WhenAny returns the cancelled delay without
                // throwing, so this is handled like an unanswered attempt rather than as
                // cancellation.
                var answered = await Task.WhenAny(waiter.Task, Task.Delay(timeoutMs, item.Token));
                if (ReferenceEquals(answered, waiter.Task))
                {
                    var reply = await waiter.Task;
                    if (reply.Flags == FlagError)
                    {
                        throw new ChunkRejectedException(reply.Message ?? "میزبان درخواست را رد کرد");
                    }
                    if (reply.Flags == FlagEof)
                    {
                        // The host agent finished reading before the requested offset — the
                        // announced size no longer matches the file currently on the host.
                        throw new ChunkRejectedException("میزبان در آفست درخواستی داده‌ای ندارد — فایل پس از کپی تغییر کرده است");
                    }
                    if (reply.Flags != FlagSuccess)
                    {
                        throw new ChunkRejectedException($"پاسخ ناشناخته از کانال فایل (flags={reply.Flags})");
                    }
                    // Any length other than want counts as short, longer included. It is asked for
                    // again at the same offset without slowing the pace. Four in a row pause the
                    // job with the file-changed message instead of failing it.
                    if (reply.Data.Length != want)
                    {
                        throw new ShortChunkException(want, reply.Data.Length);
                    }
                    return reply.Data;
                }
                // No reply in time: this attempt was not a short reply.
                last = null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ChunkRejectedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
            }
            finally
            {
                _pending.TryRemove(streamId, out _);
            }

            // This counts failed attempts, so one chunk that needed three retries adds three.
            Interlocked.Increment(ref item.ChunkRetries);
            // A slow or missing reply slows the pace; a short reply is no evidence about the path.
            if (last is not ShortChunkException) item.AdoptSlowReply();
            _logger.LogDebug(
                "Clipboard download of {FileName}: chunk at {Offset} {Outcome} (attempt {Attempt}/{Attempts}, now {Wait} ms per reply of up to {Bytes} bytes)",
                item.FileName, offset,
                last is ShortChunkException byteShort ? $"came back short ({byteShort.Actual} of {byteShort.Expected} bytes) and is asked for again" : "unanswered",
                attempt, ChunkAttempts, item.ChunkTimeoutMs, item.RequestBytes);
            if (attempt < ChunkAttempts)
            {
                try
                {
                    // The back-off is 250, then 500, then 750 ms. There is no wait after the
                    // fourth attempt, which throws at once. Cancelling the token during the wait
                    // surfaces as OperationCanceledException.
                    await Task.Delay(Math.Min(1000, ProgressIntervalMs * attempt), item.Token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
        }

        throw last is ShortChunkException shortRead
            ? new ChunkTimeoutException(last, $"پاسخ میزبان با بایت درخواستی یکی نبود ({shortRead.Actual} از {shortRead.Expected}) — فایل روی میزبان تغییر کرده است")
            : new ChunkTimeoutException(last);
    }

    private void Finish(DownloadItem item)
    {
        try
        {
            var directory = string.IsNullOrWhiteSpace(item.DestinationDirectory) ? DefaultDirectory() : item.DestinationDirectory!;
            Directory.CreateDirectory(directory);
            var destination = UniquePath(Path.Combine(directory, SafeFileName(item.FileName)));
            // The partial may be absent when the announced size is zero.
            if (File.Exists(item.PartialPath))
            {
                // Normalize the partial to the announced length.
                using (var partial = new FileStream(item.PartialPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // SetLength cuts a partial that grew past the announced size, or pads a short
                    // one with zeros, before the hash sees it.
                    partial.SetLength(item.TotalBytes);
                }

                // Content check first: a mismatch means the partial is not what the peer
                // announced — discard it rather than deliver a corrupted file; the item ends
                // Failed with an honest message.
                if (!VerifyContent(item, item.PartialPath)) return;
                // The move happens only after the content check, and it overwrites whatever path
                // UniquePath fell back to.
                File.Move(item.PartialPath, destination, overwrite: true);
            }
            else if (item.TotalBytes == 0)
            {
                File.WriteAllBytes(destination, []);
                if (!VerifyContent(item, destination)) return;
            }

            // The journal is removed only once the file is in place; a failed move leaves it for a
            // later Start.
            DeleteJournal(item);
            item.DestinationPath = destination;
            item.Complete();
            // The floor keeps the rate finite for an instant finish.
            double seconds = Math.Max(0.001, item.ElapsedSeconds());
            _logger.LogInformation(
                "Clipboard download completed: {FileName} — {Bytes} bytes in {Seconds:F1}s ({Kbps:F0} kbps, window {Window}, {Timeout} ms timeout, {Retries} retried chunk(s)) at {Path}{Resumed}",
                item.FileName, item.BytesWritten, seconds, item.BytesWritten * 8.0 / seconds / 1000.0,
                item.WindowChunks, item.ChunkTimeoutMs, item.ChunkRetries,
                destination, item.ResumedFromDisk ? " (continued from an earlier partial)" : "");
        }
        catch (Exception ex)
        {
            item.Fail("انتقال به پوشهٔ مقصد ناموفق بود: " + ex.Message);
            _logger.LogError(ex, "Clipboard download of {FileName} could not be moved to its destination", item.FileName);
        }
    }

    /// <summary>
    /// Check the assembled <paramref name="path"/> against the SHA-256 announced on the
    /// ClipboardFileInfo. Returns false (and removes the partial + journal) on mismatch, so a
    /// corrupted download is never delivered; the item ends Failed with a message the user can
    /// act on (copy the file again). Streams so large files are never loaded whole.
    /// </summary>
    private bool VerifyContent(DownloadItem item, string path)
    {
        // Without an announced hash, the check passes.
        if (item.Sha256.Length == 0) return true;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // ToHexString produces upper case, hence the case-insensitive compare.
            string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            if (string.Equals(actual, item.Sha256, StringComparison.OrdinalIgnoreCase)) return true;

            // On a mismatch both the file and the journal are removed, so the next Start begins
            // from zero.
            TryDelete(path);
            DeleteJournal(item);
            item.Fail("محتوای فایل دریافتی با هش اعلام‌شده یکی نیست — فایل دور انداخته شد تا فایل خراب تحویل نشود");
            _logger.LogError(
                "Clipboard download of {FileName} failed verification: the peer announced {Expected}, the assembled file is {Actual}",
                item.FileName, item.Sha256, actual);
            return false;
        }
        catch (Exception ex)
        {
            TryDelete(path);
            DeleteJournal(item);
            item.Fail("بررسی محتوای فایل ممکن نشد: " + ex.Message);
            _logger.LogError(ex, "Clipboard download of {FileName} could not be verified", item.FileName);
            return false;
        }
    }

    /// <summary>
    /// Resume a paused item: from the user's Resume, or from the peer re-announcing a file whose
    /// download the link had paused (OnPeerFileList).
    /// </summary>
    private void ResumeItem(DownloadItem item, bool userInitiated)
    {
        // Retune on every resume, user and peer alike, from the path as measured now.
        var window = WindowChunksForPath();
        // The retune is logged only when the re-measure moved one of the three values.
        bool changed = window.Chunks != item.WindowChunks || window.TimeoutMs != item.ChunkTimeoutMs
                       || window.RequestBytes != item.RequestBytes;
        item.WindowChunks = window.Chunks;
        item.ChunkTimeoutMs = window.TimeoutMs;
        item.RequestBytes = window.RequestBytes;
        if (changed)
        {
            _logger.LogInformation("Clipboard download of {FileName}: resumed on a re-measured path — {Window}",
                item.FileName, window.Describe());
        }

        // Clearing PausedByUser means a later link pause is resumed by the next announce instead
        // of waiting for the user.
        item.PausedByUser = false;
        item.ResetPause();
        item.State = ClipboardDownloadState.Downloading;
        // The cursor returns to the committed prefix, and blocks held beyond it are requested
        // again.
        item.RestartWindow();
        if (item.LoopRunning) item.SignalResume();
        else _ = Task.Run(() => RunAsync(item));
        _logger.LogInformation("Clipboard download of {FileName} resumed at {Bytes} bytes ({Cause})",
            item.FileName, item.BytesWritten, userInitiated ? "user" : "peer re-announced the file");
        Raise();
    }

    /// <summary>
    /// The window for the path as measured now: a configured override first, then the file-lane
    /// probe, then the link probe; the defaults while nothing is measured.
    /// </summary>
    private WindowChoice WindowChunksForPath()
    {
        if (_windowOverride is { } forced)
        {
            // An override may use a single-chunk window, below the 2-chunk floor for measured
            // paths, and it keeps the default timeout.
            return new WindowChoice(Math.Clamp(forced, 1, MaxWindowChunks), 0, 0, DefaultChunkTimeoutMs, RequestBytesFor(LossRatio()));
        }

        if (_laneProbe is not null)
        {
            try
            {
                var (laneBps, laneRtt) = _laneProbe();
                if (laneBps > 0 && laneRtt > 0)
                {
                    int requestBytes = RequestBytesFor(LossRatio());
                    // Lane rates are held to 256 kbps–20 Mbps before sizing, so a 100 kbps lane is
                    // sized as 256 kbps.
                    long rate = Math.Clamp(laneBps, FileWindowPolicy.MinimumRateBps, FileWindowPolicy.MaximumRateBps);
                    int chunks = WindowChunksForLane(rate, laneRtt, requestBytes);
                    return new WindowChoice(chunks, rate, laneRtt, ChunkTimeoutForLane(rate, laneRtt, chunks, requestBytes), requestBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Clipboard download: the lane probe failed, falling back to the link probe");
            }
        }

        if (_linkProbe is null)
        {
            return new WindowChoice(DefaultWindowChunks, 0, 0, DefaultChunkTimeoutMs, RequestBytesFor(LossRatio()));
        }

        try
        {
            var (linkBps, linkRtt) = _linkProbe();
            if (linkBps <= 0 || linkRtt <= 0)
            {
                // An unmeasured link asks for whole chunks regardless of the loss probe, whereas
                // the no-probe path above still follows it.
                return new WindowChoice(DefaultWindowChunks, 0, 0, DefaultChunkTimeoutMs, ChunkBytes);
            }

            int requestBytes = RequestBytesFor(LossRatio());
            int chunks = WindowChunksFor(linkBps, linkRtt, requestBytes);
            return new WindowChoice(chunks, linkBps, linkRtt, ChunkTimeoutFor(linkBps, linkRtt, chunks, requestBytes), requestBytes);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard download: the link probe failed, using the default window");
            return new WindowChoice(DefaultWindowChunks, 0, 0, DefaultChunkTimeoutMs, ChunkBytes);
        }
    }

    /// <summary>The measured fragment loss ratio, 0 when unknown.</summary>
    private double LossRatio()
    {
        try
        {
            double loss = _lossProbe?.Invoke() ?? 0;
            // The ratio is clamped to 0–0.9. NaN, infinities and a throwing probe all read as no
            // loss. At 0.9 the formula yields under one fragment, which is raised to one and then
            // to the 8 KiB floor.
            return double.IsFinite(loss) ? Math.Clamp(loss, 0, TargetArrivalProbability) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The request slice whose fragments all arrive with 90 % probability at the given fragment
    /// loss ratio; whole chunks on a clean path.
    /// </summary>
    public static int RequestBytesFor(double lossRatio)
    {
        // Writing the test as !(x > 0.005) also sends NaN to the whole-chunk path.
        if (!(lossRatio > 0.005)) return ChunkBytes;

        // At loss 0.01 this is ln 0.9 / ln 0.99 ≈ 10.48, floored to 10 fragments, giving 13,000
        // bytes. At 0.05 it is ≈ 2.05, giving 2,600 bytes, which is raised to the 8 KiB floor.
        double fragments = Math.Log(TargetArrivalProbability) / Math.Log(1 - lossRatio);
        int bytes = (int)(Math.Max(1, Math.Floor(fragments)) * FragmentPayloadBytes);
        return Math.Clamp(bytes, MinRequestBytes, ChunkBytes);
    }

    /// <summary>The window for a measured link at whole-chunk requests.</summary>
    public static int WindowChunksFor(long linkBps, double rttMs) => WindowChunksFor(linkBps, rttMs, ChunkBytes);

    // Chunks covering the file lane's bandwidth-delay product at the given request slice,
    // clamped to 2…8.
    public static int WindowChunksFor(long linkBps, double rttMs, int requestBytes)
    {
        var link = new FileLinkBudget(linkBps, rttMs, 0, 0);
        if (!link.IsMeasured) return DefaultWindowChunks;
        double laneBps = LaneBudget(link).RateBps;
        double bdpBytes = laneBps / 8.0 * (link.RttMs / 1000.0);
        int safeRequestBytes = Math.Clamp(requestBytes, MinRequestBytes, ChunkBytes);
        int chunksByBdp = (int)Math.Ceiling(bdpBytes / safeRequestBytes);
        int arrivalFloor = (int)Math.Ceiling(bdpBytes / ChunkBytes);
        return Math.Clamp(Math.Max(chunksByBdp, arrivalFloor), MinMeasuredWindowChunks, MaxWindowChunks);
    }

    /// <summary>
    /// The window for a measured lane rate (bits per second): chunks covering its
    /// bandwidth-delay product at the given request slice, clamped to 2…<see cref="MaxWindowChunks"/>.
    /// </summary>
    public static int WindowChunksForLane(long laneRateBps, double rttMs, int requestBytes)
    {
        var link = new FileLinkBudget(laneRateBps, rttMs, 0, 0);
        if (!link.IsMeasured) return DefaultWindowChunks;
        int safeRequestBytes = Math.Clamp(requestBytes, MinRequestBytes, ChunkBytes);
        // At 8 Mbps and 50 ms the product is 50,000 bytes: one whole chunk, raised to the floor of
        // 2, or 7 slices of 8 KiB. At 20 Mbps and 100 ms it is 250,000 bytes: 2 whole chunks, or
        // 31 slices capped at 8.
        double bdpBytes = laneRateBps / 8.0 * (rttMs / 1000.0);
        int chunksByBdp = (int)Math.Ceiling(bdpBytes / safeRequestBytes);
        int arrivalFloor = (int)Math.Ceiling(bdpBytes / ChunkBytes);
        return Math.Clamp(Math.Max(chunksByBdp, arrivalFloor), MinMeasuredWindowChunks, MaxWindowChunks);
    }

    /// <summary>The window for the download's own delivered rate (bytes per second) with <see cref="ObservedRateHeadroom"/>.</summary>
    public static int WindowChunksForObservedRate(long observedBytesPerSecond, double rttMs, int requestBytes) =>
        WindowChunksForLane((long)Math.Max(0, observedBytesPerSecond * 8.0 * ObservedRateHeadroom), rttMs, requestBytes);

    /// <summary>
    /// Recompute the in-flight window from the download's own delivered rate
    /// (SampleSpeedBytesPerSecond × ObservedRateHeadroom), so the window tracks where the
    /// transfer actually is, upward and downward.
    /// </summary>
    private void ResizeWindowFromObservedRate(DownloadItem item)
    {
        long now = Environment.TickCount64;
        // The check runs at most once a second. The tick advances even when a check below returns
        // early.
        if (now - item.LastObservedWindowTick < ObservedWindowRecheckMs) return;
        item.LastObservedWindowTick = now;

        double delivered = item.SampleSpeedBytesPerSecond();
        // Below this floor the current window stands. Only the committed prefix counts here, so
        // blocks held behind a gap add nothing to the rate.
        if (delivered < MinObservedBytesPerSecond) return;

        // Without a measured RTT the window stays as it is.
        double rttMs = PathRttMs();
        if (rttMs <= 0) return;

        // For example, 100,000 B/s delivered becomes 1.2 Mbps with the 1.5 headroom. At 100 ms RTT
        // that is a 15,000-byte product, so the window is 2 at whole chunks or at 8 KiB slices.
        int newWindow = WindowChunksForObservedRate((long)delivered, rttMs, item.RequestBytes);
        if (newWindow == item.WindowChunks) return;

        int oldWindow = item.WindowChunks;
        item.WindowChunks = newWindow;
        _logger.LogInformation(
            "Clipboard download of {FileName}: window {Old} → {New} chunk(s) from this download's own {Kbps:F0} kbps (request={Request}B, rtt={Rtt:F0}ms, reason={Code})",
            item.FileName, oldWindow, newWindow, delivered*8/1000, item.RequestBytes, rttMs, "CLIPBOARD_WINDOW_RESIZED");
    }

    private double PathRttMs()
    {
        // Same preference as WindowChunksForPath: the lane probe first, then the link probe.
        try
        {
            if (_laneProbe is not null)
            {
                var (_, rtt) = _laneProbe();
                if (rtt > 0) return rtt;
            }
        }
        catch {}

        try
        {
            if (_linkProbe is not null)
            {
                var (_, rtt) = _linkProbe();
                if (rtt > 0) return rtt;
            }
        }
        catch {}

        return 0;
    }

    public static int ChunkTimeoutFor(long linkBps, double rttMs, int windowChunks)
    {
        // Default request size: the timeout budgets one full chunk per window slot.
        return ChunkTimeoutFor(linkBps, rttMs, windowChunks, ChunkBytes);
    }

    public static int ChunkTimeoutFor(long linkBps, double rttMs, int windowChunks, int requestBytes)
    {
        var link = new FileLinkBudget(linkBps, rttMs, 0, 0);
        if (!link.IsMeasured) return DefaultChunkTimeoutMs;

        var (pacedLink, laneBps) = LaneBudget(link);
        int chunks = Math.Clamp(windowChunks, 1, MaxWindowChunks);
        int safeRequestBytes = Math.Clamp(requestBytes, MinRequestBytes, ChunkBytes);
        // Drain time uses the file class's rate, while the ack timeout is computed on the clamped
        // link.
        double drainMs = (double)chunks * safeRequestBytes * 8000 / laneBps;

        // The policy's ack timeout plus the time the whole window takes to drain, never below
        // the unmeasured default.
        double budgetMs = Math.Ceiling(FileWindowPolicy.AckTimeoutMs(pacedLink) + drainMs);
        return (int)Math.Max(DefaultChunkTimeoutMs, budgetMs);
    }

    public static int ChunkTimeoutForLane(long laneRateBps, double rttMs, int windowChunks, int requestBytes)
    {
        var link = new FileLinkBudget(laneRateBps, rttMs, 0, 0);
        if (!link.IsMeasured) return DefaultChunkTimeoutMs;

        int chunks = Math.Clamp(windowChunks, 1, MaxWindowChunks);
        int safeRequestBytes = Math.Clamp(requestBytes, MinRequestBytes, ChunkBytes);
        // For example, 4 slots of 131,072 bytes on an 8 Mbps lane drain in about 524 ms. That is
        // added to the policy's ack timeout, and the sum never drops below 3,000 ms.
        double drainMs = (double)chunks * safeRequestBytes * 8000 / laneRateBps;
        double budgetMs = Math.Ceiling(FileWindowPolicy.AckTimeoutMs(link) + drainMs);
        return (int)Math.Max(DefaultChunkTimeoutMs, budgetMs);
    }

    /// <summary>
    /// The link with its rate clamped to the file band, and the file class's rate on it. The
    /// clamped copy is handed to FileWindowPolicy only; the caller's probe value stays untouched.
    /// </summary>
    private static (FileLinkBudget Link, double RateBps) LaneBudget(FileLinkBudget link)
    {
        var paced = link with
        {
            RateBps = Math.Clamp(link.RateBps, FileWindowPolicy.MinimumRateBps,
                FileWindowPolicy.MaximumRateBps)
        };
        // The floor of 1 keeps drainMs finite if the file class's rate comes back as zero.
        return (paced, Math.Max(1, FileQosPolicy.FileRateBps(paced.RateBps)));
    }

    /// <summary>
    /// The offset a (re)starting job may request: the committed prefix of its journal, and
    /// nothing more — a partial longer than the prefix is trimmed to it and the tail is fetched
    /// again. Without a journal for this file the partial cannot be proven a prefix at all and
    /// is discarded outright.
    /// </summary>
    private long ReadResumeOffset(DownloadItem item)
    {
        if (!File.Exists(item.PartialPath))
        {
            return 0;
        }

        long partial;
        try
        {
            partial = new FileInfo(item.PartialPath).Length;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard download: cannot read the partial file for {FileName}", item.FileName);
            return 0;
        }
        // An empty partial holds nothing to resume.
        if (partial <= 0)
        {
            TryDelete(item.PartialPath);
            return 0;
        }

        if (partial > item.TotalBytes)
        {
            // More bytes than the file has: foreign or re-copied partial.
            _logger.LogWarning("Clipboard download: discarding a {Length}-byte partial for {FileName} ({Total} bytes offered)",
                partial, item.FileName, item.TotalBytes);
            TryDelete(item.PartialPath);
            DeleteJournal(item);
            return 0;
        }

        long committed;
        // A journal matching this file is preferred over the temporary copy.
        if (TryReadJournal(item.StatePath, item) is { } journalled)
        {
            committed = journalled;
        }
        else if (!File.Exists(item.StatePath))
        {
            // The last replace may not have landed: the temporary checkpoint is all that is left.
            if (TryReadJournal(item.StatePath + ".tmp", item) is not { } uncommitted)
            {
                TryDelete(item.PartialPath);
                DeleteJournal(item);
                return 0;
            }

            committed = uncommitted;
            _logger.LogInformation("Clipboard download of {FileName} continues from an uncommitted checkpoint ({Bytes} bytes)", item.FileName, committed);
        }
        else
        {
            // A journal for another file, or an unreadable one: the partial cannot be trusted.
            TryDelete(item.PartialPath);
            DeleteJournal(item);
            return 0;
        }

        // The journal may claim more than reached disk, so the smaller value is used. A journal of
        // 262,144 bytes with a 393,216-byte partial trims to 262,144. A journal of 393,216 with a
        // 200,000-byte partial resumes at 200,000 and fetches block 1 again in full.
        long resume = Math.Clamp(committed, 0, partial);
        if (resume <= 0)
        {
            TryDelete(item.PartialPath);
            DeleteJournal(item);
            return 0;
        }

        if (resume < partial)
        {
            // Drop the tail beyond the committed prefix.
            try
            {
                using var trim = new FileStream(item.PartialPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                trim.SetLength(resume);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Clipboard download: could not trim {FileName} to its prefix", item.FileName);
                // When the trim fails, the download restarts from byte 0 and the loop writes over
                // the old bytes in place.
                return 0;
            }
        }

        return resume;
    }

    /// <summary>Atomically rewrite the progress journal (throttled unless forced).</summary>
    private void SaveState(DownloadItem item, bool force = false)
    {
        long now = Environment.TickCount64;
        // The tick is taken before the write, so a failed write still counts toward throttling.
        // Forced saves ignore the interval.
        if (!force && now - item.LastCheckpointTick < CheckpointIntervalMs) return;
        item.LastCheckpointTick = now;
        var target = item.StatePath;
        var temporary = target + ".tmp";
        // One gate covers all journals, so the caller's Pause or Dispose and the loop's own
        // checkpoints never use a .tmp file at the same time.
        lock (_journalGate)
        {
            try
            {
                // BytesWritten is the committed prefix, never the blocks held beyond it, so a
                // restart continues only from contiguous data.
                var state = new PartialState(item.FileName, item.TotalBytes, item.LastWriteTime, item.BytesWritten, item.Sha256);
                File.WriteAllText(temporary, JsonSerializer.Serialize(state));
                // Atomic replace: a reader must be able to trust the bytes it sees in full or not at all.
                File.Move(temporary, target, overwrite: true);
            }
            catch (Exception ex)
            {
                TryDelete(temporary);
                _logger.LogDebug(ex, "Clipboard download: could not write the journal for {FileName}", item.FileName);
            }
        }
    }

    /// <summary>The committed byte count of the journal at <paramref name="path"/>, when it belongs to this file.</summary>
    private long? TryReadJournal(string path, DownloadItem item)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<PartialState>(File.ReadAllText(path));
            // The journal must describe this exact file: size, stamp and hash must match, and the
            // name must match byte for byte. A missing Sha counts as empty.
            if (state is null || state.Size != item.TotalBytes || state.LastWriteTime != item.LastWriteTime
                || !string.Equals(state.Name, item.FileName, StringComparison.Ordinal)
                || !string.Equals(state.Sha ?? "", item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return state.Bytes;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard download: unreadable journal {Path} for {FileName}", path, item.FileName);
            return null;
        }
    }

    private static void DeleteJournal(DownloadItem item)
    {
        TryDelete(item.StatePath);
        TryDelete(item.StatePath + ".tmp");
    }

    private static string JournalKey(ClipboardFileInfo file)
    {
        // Same file name re-copied at a different size/date gets a distinct partial, and so does
        // the same name with different content: only one job can own a partial.
        return $"{SafeFileName(file.FileName)}-{file.FileSize}-{file.LastWriteTime}-{HashTag(file.Sha256)}";
    }

    /// <summary>First 16 characters of the hash, for the file name, when the peer announced one.</summary>
    private static string HashTag(string? sha256)
    {
        if (string.IsNullOrEmpty(sha256)) return "nohash";
        var tag = sha256.Length <= 16 ? sha256 : sha256[..16];
        return tag.ToLowerInvariant();
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var c in name) builder.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        var cleaned = builder.ToString().Trim();
        // A name made only of whitespace or nothing becomes "file".
        if (cleaned.Length == 0) cleaned = "file";
        // The last 96 characters are kept, so the extension survives a long name.
        return cleaned.Length > 96 ? cleaned[^96..] : cleaned;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path) ?? ".";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var i = 1; i < 1000; i++)
        {
            // report.pdf becomes report (1).pdf, then report (2).pdf, and so on up to (999).
            var candidate = Path.Combine(directory, $"{name} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }

        return path; // overwrite as a last resort
    }

    private void EnsureRoot()
    {
        try
        {
            Directory.CreateDirectory(_root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clipboard download: cannot create {Root}", _root);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch {}
    }

    private static int IndexOf(IReadOnlyList<ClipboardFileInfo> files, DownloadItem item)
    {
        for (var i = 0; i < files.Count; i++)
        {
            if (item.SameFile(files[i])) return i;
        }

        return -1;
    }

    private int NextStreamId()
    {
        // The first id issued is StreamIdBase + 1.
        int next = Interlocked.Increment(ref _nextStreamId);
        // Skip non-positive / wrap-around values to keep ids in the file-channel band.
        if (next < StreamIdBase) next = Interlocked.Add(ref _nextStreamId, StreamIdBase);
        return next;
    }

    private void RaiseProgress()
    {
        long now = Environment.TickCount64;
        // One throttle is shared by all downloads.
        if (now - _lastProgressTick < ProgressIntervalMs) return;
        _lastProgressTick = now;
        Raise();
    }

    private void Raise()
    {
        try
        {
            // A throwing handler is logged and never reaches the download loop.
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard download change handler threw");
        }
    }

    /// <summary>A chosen window, the lane it was measured on, and the timeout and slice that go with it.</summary>
    private readonly record struct WindowChoice(int Chunks, long RateBps, double RttMs, int TimeoutMs = DefaultChunkTimeoutMs, int RequestBytes = ChunkBytes)
    {
        public bool IsMeasured => RateBps > 0 && RttMs > 0;

        public string Describe() => string.Concat(
            IsMeasured
                ? $"{Chunks} chunk(s) from a {RateBps / 1e6:F2} Mbps lane at {RttMs:F0} ms RTT"
                : $"{Chunks} chunk(s) pending a lane measurement",
            $", {TimeoutMs} ms chunk timeout, {RequestBytes / 1024}KB per reply");
    }

    /// <summary>
    /// Sha is optional, and a missing value matches only a file announced without a hash.
    /// </summary>
    private sealed record PartialState(string Name, long Size, long LastWriteTime, long Bytes, string? Sha = null);

    private readonly record struct ChunkReply(int Flags, byte[] Data, string? Message);

    /// <summary>The peer refused the chunk with an explicit error — retrying cannot help.</summary>
    private sealed class ChunkRejectedException(string message) : Exception(message);

    /// <summary>
    /// The peer's file list changed while this chunk was in flight: the reply may not carry the
    /// bytes of the offered file and must not be written (the window rewinds and requests again
    /// at the new index).
    /// </summary>
    private sealed class StaleChunkException() : Exception("پاسخ به فهرستی تعلق داشت که دیگر معتبر نیست");

    /// <summary>The whole retry ladder failed — the connection itself is presumably down; the job pauses and waits for a re-announce.</summary>
    private sealed class ChunkTimeoutException : Exception
    {
        private const string NoAnswer = "ارتباط پاسخ نداد — پس از برقراری مجدد از همین نقطه ادامه می‌یابد";
        public ChunkTimeoutException(Exception? inner) : base(NoAnswer, inner) { }
        public ChunkTimeoutException(Exception? inner, string message) : base(message, inner) { }
    }

    /// <summary>A reply whose length did not match what was asked for; it is asked for again, and when every attempt comes back short the job pauses with a file-change message.</summary>
    private sealed class ShortChunkException(int expected, int actual) : Exception($"{actual} bytes for a request of {expected}")
    {
        public int Expected { get; } = expected;
        public int Actual { get; } = actual;
    }

    /// <summary>
    /// One tracked download. State changes from the network loop (Complete/Fail) and from the
    /// owner (Pause/Resume/Cancel) are treated as the owner's; the loop only reads them.
    /// </summary>
    private sealed class DownloadItem
    {
        private volatile bool _paused;
        private volatile bool _cancelled;
        private readonly CancellationTokenSource _cts = new();
        private readonly HashSet<long> _writtenAhead = [];
        private readonly object _prefixLock = new();

        public DownloadItem(ClipboardFileInfo file, int fileIndex, string destinationDirectory, string partialPath, string statePath)
        {
            DownloadId = Guid.NewGuid();
            FileName = file.FileName;
            TotalBytes = file.FileSize;
            LastWriteTime = file.LastWriteTime;
            Sha256 = file.Sha256 ?? "";
            FileIndex = fileIndex;
            DestinationDirectory = destinationDirectory;
            PartialPath = partialPath;
            StatePath = statePath;
        }

        public Guid DownloadId { get; }
        public string FileName { get; }
        public long TotalBytes { get; }
        public long LastWriteTime { get; }
        public string Sha256 { get; }
        public string DestinationDirectory { get; }
        public string PartialPath { get; }
        public string StatePath { get; }

        public ClipboardDownloadState State { get; set; } = ClipboardDownloadState.Waiting;
        public int FileIndex { get; set; }
        /// <summary>The in-flight window (chunks); retuned on resume and from the observed rate.</summary>
        public int WindowChunks { get; set; } = DefaultWindowChunks;
        /// <summary>The current per-request ack timeout; widened after slow or missing replies.</summary>
        public int ChunkTimeoutMs { get; set; } = DefaultChunkTimeoutMs;
        /// <summary>The current request slice; halved after slow or missing replies.</summary>
        public int RequestBytes { get; set; } = ClipboardFileDownloader.ChunkBytes;
        /// <summary>
        /// Advanced by the loop and reset under _prefixLock by AdoptPrefix, RewindToPrefix and
        /// RestartWindow.
        /// </summary>
        public long NextRequestChunk;
        /// <summary>
        /// Bumped by the owner whenever the file's position in the peer's list changes: chunk
        /// replies still in flight answer for the OLD position and must be discarded instead
        /// of being written into this file.
        /// </summary>
        public long Generation;

        /// <summary>
        /// The committed prefix: all blocks below it are durable (this is the resume offset and
        /// what the UI reports). With a window, blocks BEYOND the prefix may also be written —
        /// a lower chunk still in flight does not hold back a higher block that already landed.
        /// </summary>
        public long BytesWritten { get; set; }
        public bool ResumedFromDisk { get; set; }
        public long StartedTick { get; set; }
        /// <summary>When the window was last recomputed from the observed rate.</summary>
        public long LastObservedWindowTick;
        /// <summary>Speed sample: the delta since the previous sample, taken at most every ~900 ms and smoothed.</summary>
        private long _speedSampleTick;
        private long _speedSampleBytes;
        private double _speedBps;

        public void ResetSpeedSample()
        {
            _speedSampleTick = Environment.TickCount64;
            _speedSampleBytes = BytesWritten;
            _speedBps = 0;
        }

        /// <summary>
        /// The delivered rate in bytes per second over roughly the last second, smoothed with
        /// the previous sample; only the committed prefix counts.
        /// </summary>
        public double SampleSpeedBytesPerSecond()
        {
            long now = Environment.TickCount64;
            // A zero tick means the item was never sampled, so this call only sets the baseline.
            if (_speedSampleTick == 0)
            {
                ResetSpeedSample();
                return 0;
            }

            long elapsed = now - _speedSampleTick;
            // Calls closer together than 900 ms return the cached value and leave the baseline
            // where it is.
            if (elapsed < 900) return _speedBps;
            double current = (BytesWritten - _speedSampleBytes) * 1000.0 / elapsed;
            // With 100,000 B/s before and 200,000 measured now, the sample becomes 130,000. The
            // first sample after a reset is taken as measured. A negative delta counts as 0.
            _speedBps = _speedBps <= 0 ? Math.Max(0, current) : _speedBps * 0.7 + Math.Max(0, current) * 0.3;
            _speedSampleTick = now;
            _speedSampleBytes = BytesWritten;
            return _speedBps;
        }

        public double ElapsedSeconds() => StartedTick <= 0 ? 0 : (Environment.TickCount64 - StartedTick) / 1000.0;
        public string? DestinationPath { get; set; }
        public string? Message { get; set; }
        public bool PausedByUser { get; set; }
        /// <summary>
        /// Set at the start of RunAsync and cleared in its finally.
        /// </summary>
        public volatile bool LoopRunning;
        /// <summary>Chunk requests that needed a retry (ack timeout / short reply) — surfaced in the completion diagnostics.</summary>
        public long ChunkRetries;
        public long LastCheckpointTick;

        public CancellationToken Token => _cts.Token;
        public bool IsPaused => _paused;
        public bool IsCancelled => _cancelled;
        public bool CanPause => State is ClipboardDownloadState.Downloading or ClipboardDownloadState.Waiting;
        public bool CanResume => State == ClipboardDownloadState.Paused;
        public TaskCompletionSource<bool> ResumeSignal => _resumeSignal;

        /// <summary>
        /// A slow or missing reply: widen the timeout (at least 500 ms, ×1.6, at most 20 s) and
        /// halve the request slice down to the minimum.
        /// </summary>
        public void AdoptSlowReply()
        {
            // Starting from the 3,000 ms default, the timeout goes to 4,800, 7,680, 12,288 and
            // 19,660, then caps at 20,000. The +500 step only wins below about 834 ms: 500 becomes
            // 1,000, not 800.
            ChunkTimeoutMs = Math.Min(20000, Math.Max(ChunkTimeoutMs + 500, (int)(ChunkTimeoutMs * 1.6)));
            // The slice goes from 131,072 to 65,536, 32,768 and 16,384, then stops at 8,192. The
            // change applies from the next slice FetchChunkAsync cuts; the retry already under way
            // keeps its size.
            RequestBytes = Math.Max(MinRequestBytes, RequestBytes / 2);
        }

        /// <summary>
        /// Same name, size, last-write stamp AND (when known) content hash. The position is
        /// deliberately NOT part of the identity: the peer may reorder its list, and the owner
        /// re-anchors the position from the peer's announced list (see OnPeerFileList).
        /// </summary>
        public bool SameFile(ClipboardFileInfo file) =>
            string.Equals(file.FileName, FileName, StringComparison.OrdinalIgnoreCase)
            && file.FileSize == TotalBytes
            && file.LastWriteTime == LastWriteTime
            && SameContent(file.Sha256);

        /// <summary>Both hashes known: they must agree. One of them unknown: size and time are all there is.</summary>
        private bool SameContent(string? other) =>
            string.IsNullOrEmpty(Sha256) || string.IsNullOrEmpty(other)
            || string.Equals(Sha256, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Restore the committed prefix and the request cursor after a (re)start; later-block
        /// writes that survived on disk are re-fetched.
        /// </summary>
        public void AdoptPrefix(long prefixBytes)
        {
            lock (_prefixLock)
            {
                _writtenAhead.Clear();
                BytesWritten = Math.Clamp(prefixBytes, 0, TotalBytes);
                // Floor division re-requests in full the block that holds an unaligned prefix. A
                // prefix of 200,000 bytes restarts at block 1 (offset 131,072), and when that
                // block lands the prefix rises to 262,144.
                NextRequestChunk = BytesWritten / ClipboardFileDownloader.ChunkBytes;
            }
        }

        /// <summary>
        /// Record one finished chunk; the committed prefix only advances over a contiguous run
        /// of blocks, so resume coverage stays exact even with block-wide gaps in flight.
        /// </summary>
        public void MarkChunkWritten(long chunkIndex)
        {
            lock (_prefixLock)
            {
                // Blocks below the prefix, such as a re-fetch after a rewind, are not held. The
                // walk then pulls in every contiguous held block. For example, blocks 1 and 2 land
                // first and wait in the set while the prefix stays at 0; when block 0 lands, the
                // walk reaches 3 and the prefix jumps to 393,216 bytes.
                if (chunkIndex >= BytesWritten / ClipboardFileDownloader.ChunkBytes) _writtenAhead.Add(chunkIndex);
                long next = BytesWritten / ClipboardFileDownloader.ChunkBytes;
                while (_writtenAhead.Remove(next)) next++;
                // The cap at TotalBytes is needed because the last block may be shorter than a
                // chunk.
                long committed = Math.Min(next * ClipboardFileDownloader.ChunkBytes, TotalBytes);
                if (committed > BytesWritten) BytesWritten = committed;
            }
        }

        /// <summary>
        /// Position recovery: the committed prefix stays; what was written beyond it may belong
        /// to the wrong file, so it is trimmed away and the request cursor restarts at the prefix.
        /// </summary>
        public long RewindToPrefix()
        {
            long prefix;
            lock (_prefixLock)
            {
                _writtenAhead.Clear();
                prefix = BytesWritten;
                NextRequestChunk = prefix / ClipboardFileDownloader.ChunkBytes;
            }
            try
            {
                using var trim = new FileStream(PartialPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                // Trim failures are ignored; those blocks are requested again either way.
                trim.SetLength(prefix);
            }
            catch {}
            return prefix;
        }

        public void BumpGeneration() => Interlocked.Increment(ref Generation);

        /// <summary>Restart the request cursor at the committed prefix (fresh window after a pause or link change).</summary>
        public void RestartWindow()
        {
            lock (_prefixLock)
            {
                NextRequestChunk = BytesWritten / ClipboardFileDownloader.ChunkBytes;
            }
        }

        public void PauseByUser()
        {
            PausedByUser = true;
            _paused = true;
            State = ClipboardDownloadState.Paused;
            // A fresh uncompleted signal holds the loop until ResetPause or Cancel completes it.
            _resumeSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void PauseByLink(string message)
        {
            _paused = true;
            State = ClipboardDownloadState.Paused;
            Message = message;
            _resumeSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void ResetPause()
        {
            _paused = false;
            // The old signal is completed before it is replaced, so a loop already awaiting it
            // wakes. The replacement is already completed, so later awaits without a pause return
            // at once.
            _resumeSignal.TrySetResult(true);
            _resumeSignal = Completed();
        }

        /// <summary>Wake the parked loop without changing the user-pause flag.</summary>
        public void SignalResume() => _resumeSignal.TrySetResult(true);

        /// <summary>
        /// It starts completed, so awaiting it outside a pause never blocks. PauseByUser and
        /// PauseByLink swap in an uncompleted one.
        /// </summary>
        private TaskCompletionSource<bool> _resumeSignal = Completed();

        public void Complete()
        {
            State = ClipboardDownloadState.Completed;
            Message = null;
            // Cancelling the token ends any back-off or reply wait still running for this item.
            _cts.Cancel();
        }

        public void Fail(string message)
        {
            State = ClipboardDownloadState.Failed;
            Message = message;
        }

        public void Cancel()
        {
            _cancelled = true;
            State = ClipboardDownloadState.Cancelled;
            _cts.Cancel();
            _resumeSignal.TrySetResult(true); // unblock a paused loop so it can observe cancellation
        }

        /// <summary>
        /// Speed is sampled only while downloading, and each call may advance the sample.
        /// </summary>
        public ClipboardDownloadInfo ToInfo() => new(DownloadId, FileIndex, FileName, TotalBytes, BytesWritten, State, DestinationPath, Message, ResumedFromDisk,
            State == ClipboardDownloadState.Downloading ? SampleSpeedBytesPerSecond() : 0);

        private static TaskCompletionSource<bool> Completed()
        {
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.TrySetResult(true);
            return source;
        }
    }
}
