namespace Priretec.RD.App.Services;

/// <summary>What Home shows of the host side; Disconnected is the value before anything started.</summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    SessionActive,
    Failed,
    ServerDown
}
