/*
 * Names the five states a host session can report, including disconnection and error.
 */
namespace Priretec.RD.App.Services.Models;

public enum HostSessionState
{
    Initializing,
    WaitingForViewer,
    Connected,
    Disconnected,
    Error
}
