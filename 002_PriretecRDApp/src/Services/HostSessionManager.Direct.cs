using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Common.Protocol;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.App.Services;

/// <summary>
/// Viewers that dial this machine's address (the new-tab dialog's direct host address) reach it
/// without the signalling server: each gets a direct link on which this host does the server's part
/// of the handshake, and the address is announced on the LAN for the dialog's search.
/// </summary>
public sealed partial class HostSessionManager
{
    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(1);
    private TcpListener? _directListener;

    /// <summary>The TCP port direct viewers dial.</summary>
    public int DirectPort { get; init; } = 5358;

    /// <summary>
    /// Called as soon as the credentials are known, before any server is asked, so a host with no
    /// server is still reachable; Initialize keeps the ID and hash current afterwards.
    /// </summary>
    public void ListenDirect(string clientId, string passwordHash, IJSRuntime js)
    {
        TcpListener listener;
        lock (_gate)
        {
            _clientId = clientId;
            _passwordHash = passwordHash;
            _js = js;
            if (_directListener is not null) return;
            listener = _directListener = new TcpListener(IPAddress.Any, DirectPort);
        }
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            _log.LogWarning("Direct viewers cannot reach this host: port {Port} ({Reason})", DirectPort, ex.Message);
            // Unset, so a later call tries the port again.
            lock (_gate) _directListener = null;
            return;
        }
        _log.LogInformation("Direct viewers are taken on {EndPoint}", listener.LocalEndpoint);
        _ = AcceptDirectAsync(listener);
        _ = AnnounceAsync(DirectPort);
    }

    private async Task AcceptDirectAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient viewer;
            try
            {
                viewer = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            var link = _signaling.CreateDirectLink();
            link.OnMessage += message => HandleDirectSignal(link, message);
            link.OnDisconnected += reason =>
            {
                if (CurrentSession?.Signaling == link || _pending?.Link == link)
                    HandleSignal(new PeerLeft(reason) { FromId = link.DirectPeerId });
            };
            link.Accept(viewer);
        }
    }

    /// <summary>A connect request gets the server's checks here; the rest belongs to the session on this link.</summary>
    private void HandleDirectSignal(SignalingClient link, SignalingMessage message)
    {
        if (message is not ConnectRequest request)
        {
            if (CurrentSession is { } session && session.Signaling == link) session.HandleSignal(message);
            // A withdrawal of the request the user is asked about.
            else if (message is ConnectReject && _pending?.Link == link) HandleSignal(message);
            return;
        }
        var verified = !string.IsNullOrEmpty(request.PasswordHash);
        var refusal = link.DirectPeerId is null ? "not registered"
            : verified && !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.PasswordHash!),
                Encoding.UTF8.GetBytes(_passwordHash)) ? "invalid password" : null;
        _log.LogInformation("Direct connect from {Peer}: {Result}", link.DirectPeerId, refusal ?? "delivered");
        _ = AnswerDirectAsync(link, request, verified, refusal);
    }

    private async Task AnswerDirectAsync(SignalingClient link, ConnectRequest request, bool verified, string? refusal)
    {
        await TrySendAsync(new ConnectResult(request.SessionId, refusal is null, refusal), link);
        if (refusal is null)
            await HandleIncomingAsync(link.DirectPeerId!, new IncomingConnection(request.SessionId, verified), link);
    }

    /// <summary>Tells the LAN every second where this host takes direct viewers, under its current ID.</summary>
    private async Task AnnounceAsync(int port)
    {
        var everyone = new IPEndPoint(IPAddress.Broadcast, LanPeerDiscovery.DiscoveryPort);
        try
        {
            while (true)
            {
                var id = _clientId;
                await using var lan = new LanPeerDiscovery(id, LanPeerDiscovery.DiscoveryPort,
                    _loggerFactory.CreateLogger<LanPeerDiscovery>());
                lan.AnnounceEndPoint = new IPEndPoint(lan.LocalAddress, port);
                while (id == _clientId)
                {
                    await lan.AdvertiseOnceAsync(everyone);
                    await Task.Delay(AnnounceInterval);
                }
            }
        }
        catch (SocketException ex)
        {
            _log.LogWarning("This host is not announced on the LAN: {Reason}", ex.Message);
        }
    }
}
