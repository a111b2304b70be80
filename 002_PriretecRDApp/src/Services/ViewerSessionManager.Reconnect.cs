using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.App.Services.Models;

namespace Priretec.RD.App.Services;

/// <summary>A session that lost its path to the host is replaced by a new one through the server.</summary>
public sealed partial class ViewerSessionManager
{
    /// <summary>(session id, reason): only a new handshake through the server can bring the session back.</summary>
    public event Action<string, string>? OnFullReconnectNeeded;

    /// <summary>
    /// Ends the session and asks its host again with the same password hash, waiting until the new
    /// session opens. Null when the server is not reachable now or the host does not take it; the
    /// viewer's countdown then tries again.
    /// </summary>
    public async Task<ViewerSession?> RestartSignalingWithFullHandshakeAsync(string sessionId, IJSRuntime js, string reason)
    {
        if (GetSession(sessionId) is not { } old || !_signaling.IsConnected) return null;
        _log.LogInformation("Session {Session} with {Peer} starts over ({Reason})", sessionId, old.PeerId, reason);
        await RemoveSessionAsync(sessionId);
        var opened = new TaskCompletionSource<ViewerSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        var session = await RequestAsync(_signaling, old.PeerId, old.PasswordHashHex, js, s => opened.TrySetResult(s));
        if (session is null) return null;
        // A session that fails to open ends the wait.
        session.OnDisconnected += why => opened.TrySetException(new InvalidOperationException(why));
        try
        {
            return await opened.Task;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
