using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The floor of every session: sealed frames ride the signalling WebSocket as binary relay
/// frames (<see cref="RelayFrame"/>), and the server passes them to the peer. It needs no
/// negotiation, so it is live whenever signalling is.
/// </summary>
public sealed class WebSocketRelayBackend : ITransportBackend, IAsyncDisposable
{
    private readonly string _peerId;
    private readonly SignalingClient _signaling;
    private long _bytesSent;
    private long _bytesReceived;
    private volatile bool _disposed;

    public WebSocketRelayBackend(string peerId, SignalingClient signaling)
    {
        _peerId = peerId;
        _signaling = signaling;
        _signaling.OnBinary += OnBinary;
    }

    public event Action<byte[], int, ReassemblyEvidence?>? OnDataReceived;

    /// <summary>Never raised by this backend: the signalling client reports its own loss.</summary>
    public event Action? OnDisconnected { add { } remove { } }

    public bool IsActive => !_disposed && _signaling.IsConnected;
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public async Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default)
    {
        await _signaling.SendBinaryAsync(RelayFrame.Build(_peerId, data.AsSpan(offset, length)), ct).ConfigureAwait(false);
        Interlocked.Add(ref _bytesSent, length);
    }

    /// <summary>Frames from other peers (other sessions on this socket) are not ours.</summary>
    private void OnBinary(ReadOnlyMemory<byte> frame)
    {
        if (_disposed || !RelayFrame.TryParse(frame, out var from, out var payload) || from != _peerId) return;
        var data = payload.ToArray();
        Interlocked.Add(ref _bytesReceived, data.Length);
        OnDataReceived?.Invoke(data, data.Length, null);
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;
        _signaling.OnBinary -= OnBinary;
        return ValueTask.CompletedTask;
    }
}
