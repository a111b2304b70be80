using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The punched TCP path as a transport backend: frames are length-prefixed on the
/// stream, so each frame is delivered whole and in order. TCP carries no per-message
/// reassembly evidence.
/// </summary>
public sealed class TcpPunchBackend : ITransportBackend, IAsyncDisposable
{
    readonly TcpPunchConnection _connection;
    readonly ILogger _logger;
    CancellationTokenSource? _receiveCts;
    Task? _receiveLoop;
    long _bytesSent, _bytesReceived;
    bool _active, _disposed;
    readonly SemaphoreSlim _writeGate = new(1, 1);

    public TcpPunchBackend(TcpPunchConnection connection, ILogger logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public event Action<byte[], int, ReassemblyEvidence>? OnDataReceived;
    public event Action? OnDisconnected;
    public bool IsActive => _active && !_disposed;
    public string PeerEndpoint => _connection.PeerEndpoint;
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>Starts the receive loop that feeds <c>OnDataReceived</c>. A second call is
    /// a no-op, and a disposed backend never starts.</summary>
    public void Start()
    {
        if (_disposed || _receiveLoop is not null) return;
        _active = true;
        _receiveCts = new CancellationTokenSource();
        // Runs on the thread pool so Start returns immediately.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
        _logger.LogInformation("[TCP-PUNCH] backend started peer={Peer}", _connection.PeerEndpoint);
    }

    async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                var payload = await _connection.ReadFrameAsync(ct).ConfigureAwait(false);
                // Null means the peer closed the stream between frames. The loop ends and
                // OnDisconnected fires from finally.
                if (payload is null) break;
                Interlocked.Add(ref _bytesReceived, payload.Length);
                try { OnDataReceived?.Invoke(payload, payload.Length, null!); }
                catch (Exception ex)
                {
                    // a subscriber fault must not end the path
                    _logger.LogWarning(ex, "[TCP-PUNCH] data handler threw — path kept alive");
                }
            }
        }
        catch (OperationCanceledException) { /* disposal */ }
        catch (Exception ex)
        {
            // Framing and socket errors end up here. The path ends, and OnDisconnected fires from
            // finally.
            _logger.LogInformation("[TCP-PUNCH] receive loop ended: {Reason}", ex.Message);
        }
        finally
        {
            _active = false;
            // Disposal suppresses OnDisconnected, so only a path that ends on its own reports it.
            if (!_disposed)
            {
                try { OnDisconnected?.Invoke(); }
                catch (Exception) { /* unsubscribing raced disposal */ }
            }
        }
    }

    public async Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default)
    {
        // While the path is inactive, data is dropped without an error.
        if (!IsActive) return;
        // One frame at a time: the gate keeps concurrent sends from interleaving their bytes.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _connection.WriteFrameAsync(data, offset, length, ct).ConfigureAwait(false);
            // Counts payload bytes only; the 4-byte header is not included, and the same holds for
            // received bytes.
            Interlocked.Add(ref _bytesSent, length);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _active = false;
        try { _receiveCts?.Cancel(); } catch (Exception) { }
        // The loop is awaited before the connection is disposed, so no read runs on a disposed
        // stream.
        try { if (_receiveLoop is not null) await _receiveLoop.ConfigureAwait(false); } catch (Exception) { }
        _receiveCts?.Dispose();
        await _connection.DisposeAsync().ConfigureAwait(false);
        // The gate is disposed only after the connection has been closed.
        _writeGate.Dispose();
        _logger.LogInformation("[TCP-PUNCH] backend disposed (sent={Sent}KB, received={Received}KB)",
            _bytesSent / 1024, _bytesReceived / 1024);
    }
}
