// Stand-in for the signalling server's /ws endpoint: IDs registered with their password hash,
// connect requests checked against it, and every message naming a target_id passed on to that peer
// with the sender as from_id.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Priretec.RD.Common.Protocol;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.Stubs.SignalingServer;

public sealed partial class SignalingHub(ILogger<SignalingHub> log, CollaborationRooms rooms)
{
    private sealed class Peer(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? Id;
        public string Hash = "";
        /// <summary>Peers it exchanged a connect request with; they hear when it leaves.</summary>
        public readonly HashSet<string> Partners = [];
    }

    private readonly ConcurrentDictionary<string, Peer> _registered = new();
    private readonly object _gate = new();

    public bool IsOnline(string id) => _registered.ContainsKey(id);

    public bool TryGetHash(string id, out string hash)
    {
        hash = _registered.TryGetValue(id, out var peer) ? peer.Hash : "";
        return hash.Length > 0;
    }

    public async Task AcceptAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var peer = new Peer(socket);
        try
        {
            while (await ReceiveAsync(socket, ctx.RequestAborted) is { } frame)
                if (frame.Text is { } text) await HandleAsync(peer, text);
                else await RelayAsync(peer, frame.Binary!);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            log.LogInformation("Socket of {Id} dropped: {Reason}", peer.Id ?? "(unregistered)", ex.Message);
        }
        finally
        {
            await LeaveAsync(peer);
        }
    }

    private async Task HandleAsync(Peer peer, string text)
    {
        JsonObject? node;
        try { node = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { return; }
        if (node is null) return;

        var type = node["type"]?.GetValue<string>();
        var target = node["target_id"]?.GetValue<string>();
        if (target is not null && type != "connect_request")
        {
            await ForwardAsync(peer, target, node);
            return;
        }

        var message = SignalingSerializer.Deserialize(text);
        switch (message)
        {
            case Register r:
                await RegisterAsync(peer, r);
                break;
            case Ping:
                await SendAsync(peer, new Pong());
                break;
            case ConnectRequest c:
                await ConnectAsync(peer, c);
                break;
            default:
                await rooms.HandleAsync(peer, message, m => SendAsync(peer, m));
                break;
        }
    }

    private async Task RegisterAsync(Peer peer, Register r)
    {
        if (string.IsNullOrWhiteSpace(r.ClientId) || string.IsNullOrWhiteSpace(r.PasswordHash))
        {
            await SendAsync(peer, new RegisterFailed("client id and password hash are required"));
            return;
        }

        bool taken;
        lock (_gate)
        {
            // A live socket keeps its ID; the same socket may register again (a new password).
            taken = _registered.TryGetValue(r.ClientId, out var holder) && holder != peer;
            if (!taken)
            {
                if (peer.Id is not null && peer.Id != r.ClientId)
                    _registered.TryRemove(peer.Id, out _);
                peer.Id = r.ClientId;
                peer.Hash = r.PasswordHash;
                _registered[r.ClientId] = peer;
            }
        }

        log.LogInformation("{Outcome} registration of {Id}", taken ? "Refused" : "Accepted", r.ClientId);
        await SendAsync(peer, taken
            ? new RegisterFailed("client id already registered")
            : new Registered(r.ClientId));
    }

    private async Task ConnectAsync(Peer viewer, ConnectRequest c)
    {
        if (viewer.Id is null)
        {
            await SendAsync(viewer, new ConnectResult(c.SessionId, false, "not registered") { FromId = c.TargetId });
            return;
        }

        if (!_registered.TryGetValue(c.TargetId, out var host))
        {
            await SendAsync(viewer, new ConnectResult(c.SessionId, false, "not online") { FromId = c.TargetId });
            return;
        }

        // With a hash the server decides; without one the host's user does.
        var verified = !string.IsNullOrEmpty(c.PasswordHash);
        if (verified && !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(c.PasswordHash!), Encoding.UTF8.GetBytes(host.Hash)))
        {
            log.LogInformation("Connect {Viewer} -> {Host}: invalid password", viewer.Id, c.TargetId);
            await SendAsync(viewer, new ConnectResult(c.SessionId, false, "invalid password") { FromId = c.TargetId });
            return;
        }

        lock (_gate)
        {
            viewer.Partners.Add(c.TargetId);
            host.Partners.Add(viewer.Id);
        }

        var delivered = await SendAsync(host, new IncomingConnection(c.SessionId, verified) { FromId = viewer.Id });
        await SendAsync(viewer, new ConnectResult(c.SessionId, delivered, delivered ? null : "failed to contact target")
        {
            FromId = c.TargetId
        });
    }

    private async Task ForwardAsync(Peer sender, string target, JsonObject node)
    {
        if (sender.Id is null)
        {
            await SendAsync(sender, new Error("not registered"));
            return;
        }

        node["from_id"] = sender.Id;
        if (!_registered.TryGetValue(target, out var peer) || !await SendTextAsync(peer, node.ToJsonString()))
            await SendAsync(sender, new Error("not online") { FromId = target });
    }

    private async Task LeaveAsync(Peer peer)
    {
        await rooms.LeaveAsync(peer);
        if (peer.Id is null) return;
        string[] partners;
        lock (_gate)
        {
            if (_registered.TryGetValue(peer.Id, out var current) && current == peer)
                _registered.TryRemove(peer.Id, out _);
            partners = [.. peer.Partners];
        }

        _relayPace.TryRemove(peer.Id, out _);
        log.LogInformation("{Id} left", peer.Id);
        foreach (var id in partners)
            if (_registered.TryGetValue(id, out var partner))
                await SendAsync(partner, new PeerLeft("peer disconnected") { FromId = peer.Id });
    }

    private static Task<bool> SendAsync(Peer peer, SignalingMessage message) =>
        SendTextAsync(peer, SignalingSerializer.Serialize(message));

    private static async Task<bool> SendTextAsync(Peer peer, string text)
    {
        await peer.SendLock.WaitAsync();
        try
        {
            await peer.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            peer.SendLock.Release();
        }
    }

    /// <summary>One whole message (text, or a binary relay frame), or null once the socket closes.</summary>
    private static async Task<(string? Text, byte[]? Binary)?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            return result.MessageType == WebSocketMessageType.Text
                ? (Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), null)
                : (null, message.ToArray());
        }
    }
}
