using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Priretec.RD.Client.Core.Network.Tcp;

// Bridges a WebSocket to the session layer's byte-stream abstraction. A binary WebSocket
// message carries one frame: every flushed write is sent as exactly one message, and reads
// drain the bytes of one received message, in bounded pieces, before the next one is received.
internal sealed class WebSocketStream : Stream
{
    private readonly ClientWebSocket _webSocket;
    private readonly MemoryStream _outgoing = new();
    private MemoryStream? _incoming;
    private bool _disposed;

    public WebSocketStream(ClientWebSocket webSocket)
    {
        _webSocket = webSocket;
    }

    public override bool CanRead  => !_disposed;   // CanXxx stay true after EOF (Stream contract) —
    public override bool CanWrite => !_disposed;   // a WebSocket close is not a stream-API event.
    public override bool CanSeek  => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        ValidateBuffer(buffer, offset, count);
        // A zero-length read returns before touching the socket, so it never waits for or consumes
        // a received piece.
        if (count == 0) return 0;
        // A new piece is received only once the current one is fully drained, so a short read
        // leaves the rest for the next calls.
        if (_incoming is null || _incoming.Position >= _incoming.Length)
        {
            var message = await ReceiveMessageAsync(ct).ConfigureAwait(false);
            if (message is null) return 0;         // peer closed → EOF
            _incoming = new MemoryStream(message, writable: false);
        }
        // This may return fewer bytes than requested; callers that need a whole frame must keep
        // reading.
        return _incoming.Read(buffer, offset, count);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        // Buffered until FlushAsync: write + flush = exactly one message.
        // Unflushed bytes left at close are dropped.
        ValidateBuffer(buffer, offset, count);
        ct.ThrowIfCancellationRequested();
        _outgoing.Write(buffer, offset, count);
        return Task.CompletedTask;
    }

    public override async Task FlushAsync(CancellationToken ct)
    {
        // An empty flush sends nothing, so no zero-length message is ever produced.
        if (_outgoing.Length == 0) return;
        var data = _outgoing.ToArray();
        // The buffer is cleared before the send, so bytes from a failed or cancelled send are not
        // resent by the next flush.
        _outgoing.SetLength(0);
        // endOfMessage is true, so each flush is exactly one complete binary message.
        await _webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
    }

    // Async close helper with a bounded timeout — not the Stream.Close()/Dispose() override.
    public async Task CloseOutputAsync(string reason, TimeSpan timeout)
    {
        if (_disposed) return;
        // Only this timeout bounds the close; no caller token is linked in.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Peer already gone / timed out — close stays best-effort.
        }
    }

    private async Task<byte[]?> ReceiveMessageAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];         // partial-read buffer — each received piece of the current message
        while (true)                              // is handed to the reader as it arrives; the returned array is sized exactly.
        {
            var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A Close frame becomes null, which ReadAsync reports as EOF (0).
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Non-close pieces with no bytes are skipped and receiving continues.
            if (result.Count > 0) return buffer.AsSpan(0, result.Count).ToArray();
        }
    }

    // Sync Stream surface — blocks on the async paths.
    public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private static void ValidateBuffer(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
    }

    protected override void Dispose(bool disposing)
    {
        // Dispose is idempotent; CanRead/CanWrite turn false and CloseOutputAsync becomes a no-op.
        if (_disposed) return;
        _disposed = true;
        if (disposing)
        {
            _outgoing.Dispose();
            _incoming?.Dispose();
            // The stream owns the socket it was given: disposing the stream disposes the
            // ClientWebSocket too.
            _webSocket.Dispose();
        }
        base.Dispose(disposing);
    }
}
