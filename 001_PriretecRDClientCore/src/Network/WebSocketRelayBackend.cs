using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The floor of every session: sealed frames ride the signalling WebSocket as relay_data
/// messages, and the server forwards them to the peer. It needs no negotiation, so it is live
/// whenever signalling is.
/// </summary>
public sealed class WebSocketRelayBackend : ITransportBackend, IAsyncDisposable
{
    private readonly string _peerId;
    private readonly Func<SignalingMessage, Task> _send;
    private readonly Func<bool> _signalingLive;
    private long _bytesSent;
    private long _bytesReceived;
    private volatile bool _disposed;

    public WebSocketRelayBackend(string peerId, Func<SignalingMessage, Task> send, Func<bool> signalingLive)
    {
        _peerId = peerId;
        _send = send;
        _signalingLive = signalingLive;
    }

    public event Action<byte[], int, ReassemblyEvidence?>? OnDataReceived;

    /// <summary>Never raised by this backend: the signalling client reports its own loss.</summary>
    public event Action? OnDisconnected { add { } remove { } }

    public bool IsActive => !_disposed && _signalingLive();
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public async Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default)
    {
        await _send(new SignalingMessage.RelayData(_peerId, Convert.ToBase64String(data, offset, length))).ConfigureAwait(false);
        Interlocked.Add(ref _bytesSent, length);
    }

    /// <summary>A relay_data message from the peer; malformed base64 is dropped.</summary>
    public void Deliver(SignalingMessage.RelayData message)
    {
        if (_disposed) return;
        byte[] data;
        try { data = Convert.FromBase64String(message.Data); }
        catch (FormatException) { return; }
        Interlocked.Add(ref _bytesReceived, data.Length);
        OnDataReceived?.Invoke(data, data.Length, null);
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;
        return ValueTask.CompletedTask;
    }
}
