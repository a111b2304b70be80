namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>Inner frame type on the TCP file link (one byte on the wire).</summary>
public enum TcpMessageType : byte
{
    None = 0,
    AuthHello = 1,
    AuthProof = 2,
    AuthConfirm = 3,
    FileMessage = 4,
    Ping = 5,
    Pong = 6,
}

/// <summary>How the file link runs; the App's <c>DirectTcp</c> is the direct link.</summary>
public enum TcpFileLinkKind
{
    Direct,
    Relay,
    DirectTcp = Direct,
}

/// <summary>The file link's state; the App's other names are aliases of the core states.</summary>
public enum TcpFileLinkState
{
    Closed = 0,
    Connecting,
    Authenticating,
    Connected,
    Reconnecting,
    Faulted,
    Established = Connected,
    Ready = Connected,
    Failed = Faulted,
    Degraded = Faulted,
}

/// <summary>The frame surface the channel handshake runs over; the channel fills in the session id.</summary>
public interface ITcpFrameTransport
{
    Task SendFrameAsync(TcpMessageType type, Guid transferId, byte[] payload, CancellationToken ct);
    Task<TcpFrame?> ReadFrameAsync(CancellationToken ct);
}
