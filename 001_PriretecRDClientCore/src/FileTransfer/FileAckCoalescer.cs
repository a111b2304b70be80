using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>
/// Banks accepted chunks into one ack: after <c>maxPendingChunks</c> chunks or
/// <c>maxDelayMs</c>, whichever comes first. A duplicate or the last chunk is acked at once, so a
/// sender repeating itself hears back and the verdict is not held up.
/// </summary>
public sealed class FileAckCoalescer : IAsyncDisposable
{
    private readonly ChunkedFileAssembler _assembler;
    private readonly Guid _transferId;
    private readonly Func<Guid, long, byte[], int, CancellationToken, Task> _sendAck;
    private readonly int _maxPendingChunks;
    private readonly int _maxDelayMs;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private int _pending;
    private bool _timerArmed;

    public FileAckCoalescer(ChunkedFileAssembler assembler, Guid transferId,
        Func<Guid, long, byte[], int, CancellationToken, Task> sendAck, int maxPendingChunks, int maxDelayMs)
    {
        _assembler = assembler;
        _transferId = transferId;
        _sendAck = sendAck;
        _maxPendingChunks = maxPendingChunks;
        _maxDelayMs = maxDelayMs;
    }

    public async Task AcceptAsync(FileTransferMessage.Chunk chunk, ChunkAcceptResult result, CancellationToken ct)
    {
        // A rejected chunk was not written, so there is nothing new to acknowledge.
        if (result == ChunkAcceptResult.Rejected) return;
        bool now;
        lock (_gate)
        {
            if (result == ChunkAcceptResult.Accepted) _pending++;
            now = result == ChunkAcceptResult.Duplicate || _pending >= _maxPendingChunks || _assembler.HasEveryChunk;
            if (now) _pending = 0;
            else if (!_timerArmed)
            {
                _timerArmed = true;
                _ = FlushLaterAsync();
            }
        }
        if (now) await FlushAsync(ct).ConfigureAwait(false);
    }

    private async Task FlushLaterAsync()
    {
        try
        {
            await Task.Delay(_maxDelayMs, _stop.Token).ConfigureAwait(false);
            lock (_gate)
            {
                _timerArmed = false;
                if (_pending == 0) return;
                _pending = 0;
            }
            await FlushAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A lost ack is repaired by the sender's next repair pass or the next ack.
        }
    }

    private Task FlushAsync(CancellationToken ct)
    {
        var bitmap = _assembler.AckBitmapWindow(out var first);
        return _sendAck(_transferId, _assembler.AckedBytes, bitmap, first, ct);
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        return ValueTask.CompletedTask;
    }
}
