namespace Priretec.RD.App.Services.Models;

/// <summary>
/// Connecting is the zero value, so default reads as connecting.
/// </summary>
public enum ViewerSessionState
{
    Connecting,
    WaitingForOffer,
    Connected,
    Disconnected,
    Error,
    /// <summary>This side's own connection dropped; the host may still be there.</summary>
    ClientDisconnected
}
