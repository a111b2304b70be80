using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Common.Protocol;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.App.Services;

/// <summary>
/// The viewer role of this machine: asks hosts for sessions through the signalling server and
/// keeps the sessions it opened, one per host tab.
/// </summary>
public sealed partial class ViewerSessionManager
{
    private static readonly TimeSpan ServerAnswerTimeout = TimeSpan.FromSeconds(10);

    private readonly SignalingClient _signaling;
    private readonly NetworkConfigService _config;
    private readonly HostSessionManager _host;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ViewerSessionManager> _log;
    private readonly ConcurrentDictionary<string, ViewerSession> _sessions = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ConnectResult>> _results = new();

    /// <summary>The host manager knows the hash this machine registered with, which the file relay checks.</summary>
    public ViewerSessionManager(SignalingClient signaling, NetworkConfigService config, HostSessionManager host,
        ILoggerFactory loggerFactory)
    {
        _signaling = signaling;
        _config = config;
        _host = host;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<ViewerSessionManager>();
        _signaling.OnMessage += HandleSignal;
    }

    /// <summary>(peer ID, reason); the reason goes through PersianText.</summary>
    public event Action<string, string>? OnConnectionFailed;
    /// <summary>The server handed the request to the host, which now decides.</summary>
    public event Action<string>? OnRequestDelivered;

    public IReadOnlyCollection<ViewerSession> Sessions => _sessions.Values.ToArray();

    public ViewerSession? GetSession(string sessionId) => _sessions.GetValueOrDefault(sessionId);

    /// <summary>
    /// Sends the connect request and returns once the server has answered it: null when it was
    /// refused (OnConnectionFailed says why), else the session, which opens when the host accepts
    /// (<paramref name="onSessionOpened"/>) or fails later through OnConnectionFailed.
    /// </summary>
    public async Task<ViewerSession?> CreateSessionAsync(string peerId, string password, IJSRuntime js,
        Action<ViewerSession> onSessionOpened, string? localEndpoint = null)
    {
        if (string.IsNullOrEmpty(_signaling.RegisteredId))
        {
            OnConnectionFailed?.Invoke(peerId, "not registered");
            return null;
        }
        if (!string.IsNullOrEmpty(localEndpoint))
            _log.LogInformation("Direct address {Endpoint} given for {Peer}; the request still goes through the server", localEndpoint, peerId);

        return await RequestAsync(peerId, string.IsNullOrEmpty(password) ? null : PasswordHash.Compute(peerId, password),
            js, onSessionOpened);
    }

    /// <summary>The request itself, with the password already hashed (a reconnect has only the hash).</summary>
    private async Task<ViewerSession?> RequestAsync(string peerId, string? hash, IJSRuntime js, Action<ViewerSession> onSessionOpened)
    {
        var sessionId = Guid.NewGuid().ToString();
        var session = new ViewerSession(_signaling, _config, _loggerFactory, js, _signaling.RegisteredId,
            _host.RegistrationHash, peerId, sessionId, hash ?? "");
        var answer = new TaskCompletionSource<ConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _results[sessionId] = answer;
        _sessions[sessionId] = session;

        ConnectResult result;
        try
        {
            await _signaling.SendAsync(new ConnectRequest(peerId, sessionId, hash));
            result = await answer.Task.WaitAsync(ServerAnswerTimeout);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            result = new ConnectResult(sessionId, false, ex is TimeoutException ? "no response from " + peerId : ex.Message);
        }
        finally
        {
            _results.TryRemove(sessionId, out _);
        }

        if (!result.Delivered)
        {
            _sessions.TryRemove(sessionId, out _);
            _log.LogInformation("Connect to {Peer} refused: {Reason}", peerId, result.Reason);
            OnConnectionFailed?.Invoke(peerId, result.Reason ?? "connection failed");
            return null;
        }

        OnRequestDelivered?.Invoke(peerId);
        _ = OpenAsync(session, onSessionOpened);
        return session;
    }

    public async Task RemoveSessionAsync(string sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var session))
            await session.CloseAsync("viewer_closed", tellPeer: true);
    }

    public async Task<IReadOnlyList<DiscoveredPeer>> DiscoverLocalPeersAsync(TimeSpan window)
    {
        await using var discovery = new LanPeerDiscovery(_signaling.RegisteredId, LanDiscoveryPort,
            _loggerFactory.CreateLogger<LanPeerDiscovery>());
        await discovery.StartAsync();
        await Task.Delay(window);
        return discovery.Peers;
    }

    /// <summary>Waits for the host's answer, then the key exchange and the transport.</summary>
    private async Task OpenAsync(ViewerSession session, Action<ViewerSession> onSessionOpened)
    {
        try
        {
            await session.OpenAsync();
        }
        catch (Exception ex)
        {
            _sessions.TryRemove(session.SessionId, out _);
            _log.LogInformation("Session with {Peer} did not open: {Reason}", session.PeerId, ex.Message);
            await session.CloseAsync(ex.Message, tellPeer: false);
            OnConnectionFailed?.Invoke(session.PeerId, ex.Message);
            return;
        }

        session.OnDisconnected += _ => _sessions.TryRemove(session.SessionId, out ViewerSession? _);
        onSessionOpened(session);
    }

    private void HandleSignal(SignalingMessage message)
    {
        switch (message)
        {
            case ConnectResult result when _results.TryGetValue(result.SessionId, out var answer):
                answer.TrySetResult(result);
                break;
            case ConnectAccept accept when _sessions.TryGetValue(accept.SessionId, out var s1):
                s1.HandleSignal(message);
                break;
            case ConnectReject reject when _sessions.TryGetValue(reject.SessionId, out var s2):
                s2.HandleSignal(message);
                break;
            default:
                // Everything else names no session: it belongs to the session with that host.
                foreach (var session in _sessions.Values)
                    if (session.PeerId == message.FromId) session.HandleSignal(message);
                break;
        }
    }
}
