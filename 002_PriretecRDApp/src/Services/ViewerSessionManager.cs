using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Common.Protocol;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.App.Services;

/// <summary>
/// The viewer role of this machine: asks hosts for sessions through the signalling server, or over
/// a direct link to a host's own address, and keeps the sessions it opened, one per host tab.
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
    /// <summary>An open session ended (session id); a lost link replaced by a reconnect is not an end.</summary>
    public event Action<string>? OnSessionEnded;

    public IReadOnlyCollection<ViewerSession> Sessions => _sessions.Values.ToArray();

    public ViewerSession? GetSession(string sessionId) => _sessions.GetValueOrDefault(sessionId);

    /// <summary>Without a server this machine goes by the ID it would register.</summary>
    private string OwnId => string.IsNullOrEmpty(_signaling.RegisteredId) ? HostIdentity.GetOrCreateId() : _signaling.RegisteredId;

    /// <summary>
    /// Sends the connect request and returns once the server, or the host at
    /// <paramref name="localEndpoint"/> ("address:port") when one is given, has answered it: null
    /// when it was refused (OnConnectionFailed says why), else the session, which opens when the
    /// host accepts (<paramref name="onSessionOpened"/>) or fails later through OnConnectionFailed.
    /// </summary>
    public async Task<ViewerSession?> CreateSessionAsync(string peerId, string password, IJSRuntime js,
        Action<ViewerSession> onSessionOpened, string? localEndpoint = null)
    {
        var hash = string.IsNullOrEmpty(password) ? null : PasswordHash.Compute(peerId, password);
        if (!string.IsNullOrEmpty(localEndpoint))
            return await DirectAsync(peerId, hash, localEndpoint, js, onSessionOpened);
        if (string.IsNullOrEmpty(_signaling.RegisteredId))
        {
            OnConnectionFailed?.Invoke(peerId, "not registered");
            return null;
        }

        return await RequestAsync(_signaling, peerId, hash, js, onSessionOpened);
    }

    /// <summary>Dials the host's direct listener and asks it over that link; the link closes with the session.</summary>
    private async Task<ViewerSession?> DirectAsync(string peerId, string? hash, string address, IJSRuntime js,
        Action<ViewerSession> onSessionOpened)
    {
        var link = _signaling.CreateDirectLink();
        try
        {
            if (!IPEndPoint.TryParse(address.Trim(), out var endpoint)) throw new FormatException("invalid address " + address);
            await link.ConnectDirectAsync(endpoint, peerId);
        }
        catch (Exception ex) when (ex is FormatException or SocketException or TimeoutException)
        {
            _log.LogInformation("Direct connect to {Peer} at {Address} failed: {Reason}", peerId, address, ex.Message);
            OnConnectionFailed?.Invoke(peerId, ex.Message);
            return null;
        }

        link.OnMessage += HandleSignal;
        link.OnDisconnected += reason => HandleSignal(new PeerLeft(reason) { FromId = peerId });
        var session = await RequestAsync(link, peerId, hash, js, onSessionOpened);
        if (session is null) await link.DisconnectAsync();
        else session.OnDisconnected += why => _ = link.DisconnectAsync();
        return session;
    }

    /// <summary>The request itself, with the password already hashed (a reconnect has only the hash).</summary>
    private async Task<ViewerSession?> RequestAsync(SignalingClient link, string peerId, string? hash, IJSRuntime js,
        Action<ViewerSession> onSessionOpened)
    {
        var sessionId = Guid.NewGuid().ToString();
        var myId = OwnId;
        var session = new ViewerSession(link, _config, _loggerFactory, js, myId,
            _host.RegistrationHash, peerId, sessionId, hash ?? "");
        var answer = new TaskCompletionSource<ConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _results[sessionId] = answer;
        _sessions[sessionId] = session;

        ConnectResult result;
        try
        {
            // A direct host learns who asks from this; the server writes its own.
            await link.SendAsync(new ConnectRequest(peerId, sessionId, hash) { FromId = myId });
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
        await using var discovery = new LanPeerDiscovery(OwnId, LanPeerDiscovery.DiscoveryPort,
            _loggerFactory.CreateLogger<LanPeerDiscovery>());
        return await discovery.DiscoverAsync(window);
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

        session.OnDisconnected += _ =>
        {
            _sessions.TryRemove(session.SessionId, out ViewerSession? _);
            OnSessionEnded?.Invoke(session.SessionId);
        };
        session.OnLinkLost += why => OnFullReconnectNeeded?.Invoke(session.SessionId, why);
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
