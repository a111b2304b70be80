namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Sender-side selective-repeat bookkeeping for one transfer: which chunks are fresh, in flight
/// or acknowledged, when each was sent, and when an unacknowledged one is due for repair.
/// </summary>
public sealed class ChunkSendLedger
{
    private const byte Fresh = 0, InFlight = 1, Acked = 2;

    private readonly object _gate = new();
    private readonly FileTransferDescriptor _descriptor;
    private readonly int _ackTimeoutMs;
    private readonly byte[] _state;
    private readonly int[] _sends;
    private readonly long[] _firstSendTick;
    private readonly long[] _lastSendTick;
    private int _nextFresh;
    private int _ackedChunks;
    private long _inFlightBytes;
    private long _ackedBytes;
    private long _holdUntilTick;
    private bool _exhausted;
    private double _minRttMs = double.NaN;
    private TaskCompletionSource _progress = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ChunkSendLedger(FileTransferDescriptor descriptor, int maxAttempts, int ackTimeoutMs)
    {
        _descriptor = descriptor;
        MaxAttempts = maxAttempts;
        _ackTimeoutMs = ackTimeoutMs;
        var total = descriptor.TotalChunks;
        _state = new byte[total];
        _sends = new int[total];
        _firstSendTick = new long[total];
        _lastSendTick = new long[total];
    }

    public int MaxAttempts { get; }
    public long InFlightBytes => Interlocked.Read(ref _inFlightBytes);
    public long AckedBytes => Interlocked.Read(ref _ackedBytes);
    public bool IsFullyAcked { get { lock (_gate) return _ackedChunks == _state.Length; } }
    public bool Exhausted { get { lock (_gate) return _exhausted; } }
    public int UnackedChunks { get { lock (_gate) return _state.Length - _ackedChunks; } }

    public int RetransmitCount { get; private set; }
    public int MaxAttemptsUsed { get; private set; }
    public int SendsTotal { get; private set; }
    public int FreshSends { get; private set; }
    public int RepairSends { get; private set; }
    public int MaxSendsPerChunk => MaxAttemptsUsed;
    public int RepairHolds { get; private set; }
    public int RepairsBlockedWhileHeld { get; private set; }
    public int RepairsDeferredWhileUnresponsive { get; private set; }
    public int WasteSends { get; private set; }
    public int FirstWasteChunk { get; private set; } = -1;
    public int AckRaceSends { get; private set; }

    /// <summary>How many chunks went out once, twice, or more often.</summary>
    public (int Once, int Twice, int More) SendSpread
    {
        get
        {
            lock (_gate)
            {
                int once = 0, twice = 0, more = 0;
                foreach (var sends in _sends)
                {
                    if (sends == 1) once++;
                    else if (sends == 2) twice++;
                    else if (sends > 2) more++;
                }
                return (once, twice, more);
            }
        }
    }

    public bool IsAcked(int chunkIndex) { lock (_gate) return _state[chunkIndex] == Acked; }

    /// <summary>The next never-sent chunk, marked in flight.</summary>
    public bool TryNextFresh(out int chunkIndex, out int attempt)
    {
        lock (_gate)
        {
            while (_nextFresh < _state.Length && _state[_nextFresh] != Fresh) _nextFresh++;
            if (_nextFresh >= _state.Length) { chunkIndex = -1; attempt = 0; return false; }
            chunkIndex = _nextFresh++;
            attempt = MarkSent(chunkIndex);
            FreshSends++;
            return true;
        }
    }

    /// <summary>An in-flight chunk whose ack is overdue, unless repairs are held.</summary>
    public bool TryNextRepair(out int chunkIndex, out int attempt)
    {
        chunkIndex = -1;
        attempt = 0;
        lock (_gate)
        {
            var now = Environment.TickCount64;
            for (var i = 0; i < _state.Length; i++)
            {
                if (_state[i] != InFlight || now - _lastSendTick[i] < _ackTimeoutMs) continue;
                if (now < _holdUntilTick) { RepairsBlockedWhileHeld++; return false; }
                if (_sends[i] >= MaxAttempts) { _exhausted = true; return false; }
                chunkIndex = i;
                attempt = MarkSent(i);
                RepairSends++;
                RetransmitCount++;
                return true;
            }
            return false;
        }
    }

    private int MarkSent(int chunkIndex)
    {
        var now = Environment.TickCount64;
        if (_state[chunkIndex] == Fresh)
        {
            _state[chunkIndex] = InFlight;
            _firstSendTick[chunkIndex] = now;
            Interlocked.Add(ref _inFlightBytes, _descriptor.LengthOf(chunkIndex));
        }
        _lastSendTick[chunkIndex] = now;
        var sends = ++_sends[chunkIndex];
        SendsTotal++;
        if (sends > MaxAttemptsUsed) MaxAttemptsUsed = sends;
        return sends;
    }

    /// <summary>A selected chunk turned out acknowledged before it was sent: the send is not counted.</summary>
    public void NoteStaleSelection(int chunkIndex)
    {
        lock (_gate)
        {
            AckRaceSends++;
            if (_sends[chunkIndex] > 0) { _sends[chunkIndex]--; SendsTotal--; }
        }
    }

    public void NoteDeferredRepairPass() { lock (_gate) RepairsDeferredWhileUnresponsive++; }

    /// <summary>While the link is down nothing is repaired; the resume replaces this hold.</summary>
    public void HoldRepairsUntilResume()
    {
        lock (_gate) { _holdUntilTick = long.MaxValue; RepairHolds++; }
    }

    /// <summary>After a reconnect, repairs wait for the receiver's first ack (at most <paramref name="max"/>).</summary>
    public void HoldRepairsUntilFirstAck(TimeSpan max)
    {
        lock (_gate) { _holdUntilTick = Environment.TickCount64 + (long)max.TotalMilliseconds; RepairHolds++; }
    }

    /// <summary>
    /// Applies a receiver bitmap: chunks below <paramref name="bitmapStartChunk"/> are held, bit i
    /// (LSB first) marks chunk start + i. The RTT sample, in milliseconds, comes from the newest
    /// first send among the chunks this ack newly covers (NaN when none was sent only once).
    /// </summary>
    public void OnAck(byte[] bitmap, int bitmapStartChunk, out int newlyAckedChunks, out double advancedRtt)
    {
        newlyAckedChunks = 0;
        advancedRtt = double.NaN;
        TaskCompletionSource wake;
        lock (_gate)
        {
            var now = Environment.TickCount64;
            long newestFirstSend = -1;
            var start = Math.Clamp(bitmapStartChunk, 0, _state.Length);
            for (var i = 0; i < start; i++) MarkAcked(i, now, ref newlyAckedChunks, ref newestFirstSend);
            for (var bit = 0; bit < bitmap.Length * 8; bit++)
            {
                var i = start + bit;
                if (i >= _state.Length) break;
                if ((bitmap[bit >> 3] & (1 << (bit & 7))) != 0) MarkAcked(i, now, ref newlyAckedChunks, ref newestFirstSend);
            }
            if (newestFirstSend >= 0)
            {
                advancedRtt = now - newestFirstSend;
                _minRttMs = double.IsNaN(_minRttMs) ? advancedRtt : Math.Min(_minRttMs, advancedRtt);
            }
            if (newlyAckedChunks > 0) _holdUntilTick = 0;
            wake = _progress;
            _progress = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        wake.TrySetResult();
    }

    private void MarkAcked(int i, long now, ref int newly, ref long newestFirstSend)
    {
        if (_state[i] == Acked) return;
        if (_state[i] == InFlight)
        {
            Interlocked.Add(ref _inFlightBytes, -_descriptor.LengthOf(i));
            if (_sends[i] == 1) newestFirstSend = Math.Max(newestFirstSend, _firstSendTick[i]);
            // A repair acked sooner than any round trip seen answers the earlier copy: the repair was waste.
            else if (_sends[i] > 1 && !double.IsNaN(_minRttMs) && now - _lastSendTick[i] < _minRttMs / 2)
            {
                WasteSends++;
                if (FirstWasteChunk < 0) FirstWasteChunk = i;
            }
        }
        _state[i] = Acked;
        _ackedChunks++;
        Interlocked.Add(ref _ackedBytes, _descriptor.LengthOf(i));
        newly++;
    }

    /// <summary>Returns on the next ack, the next repair deadline, or after <paramref name="maxMs"/>.</summary>
    public async Task WaitForProgressAsync(int maxMs, CancellationToken ct)
    {
        Task wake;
        int waitMs = maxMs;
        lock (_gate)
        {
            wake = _progress.Task;
            var now = Environment.TickCount64;
            // While repairs are held an overdue chunk is no deadline, so the pump does not spin.
            for (var i = 0; i < _state.Length && now >= _holdUntilTick; i++)
                if (_state[i] == InFlight)
                    waitMs = (int)Math.Min(waitMs, Math.Max(0, _lastSendTick[i] + _ackTimeoutMs - now));
        }
        if (waitMs <= 0) return;
        try { await wake.WaitAsync(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }
}
