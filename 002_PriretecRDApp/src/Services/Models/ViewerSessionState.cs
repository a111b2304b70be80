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
    Error
}
