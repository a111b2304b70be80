namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// What a session needs of each path backend (UDP, TURN over TCP/TLS, punched TCP). Messages are
/// opaque and already sealed end to end by the layer above.
/// </summary>
public interface ITransportBackend : IAsyncDisposable
{
    event Action<byte[], int, ReassemblyEvidence?>? OnDataReceived;
    event Action? OnDisconnected;
    bool IsActive { get; }
    long BytesSent { get; }
    long BytesReceived { get; }
    Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default);
}
