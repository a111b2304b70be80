// Stand-in for the signalling server's /ws-file endpoint: the TCP file link relayed between a
// session's host and viewer, each admitted by a proof keyed by its own registration hash.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Stubs.SignalingServer;

public sealed class FileRelay(SignalingHub hub, ILogger<FileRelay> log)
{
    /// <summary>The two ends of one session; each waits for the other's socket.</summary>
    private sealed class Pairing
    {
        public readonly TaskCompletionSource<WebSocket> Host = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<WebSocket> Viewer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static readonly TimeSpan PartnerWait = TimeSpan.FromSeconds(60);
    private readonly ConcurrentDictionary<Guid, Pairing> _sessions = new();

    public async Task AcceptAsync(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        string role = q["role"].ToString(), client = q["client"].ToString();
        if (!ctx.WebSockets.IsWebSocketRequest || !Guid.TryParse(q["session"], out var session)
            || role is not ("host" or "viewer") || !hub.TryGetHash(client, out var hash)
            || !TcpFileRelayProof.Verify(hash, session, q["proof"].ToString()))
        {
            log.LogInformation("Refused file relay for {Client} ({Role})", client, role);
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var pairing = _sessions.GetOrAdd(session, _ => new Pairing());
        var (mine, theirs) = role == "host" ? (pairing.Host, pairing.Viewer) : (pairing.Viewer, pairing.Host);
        if (!mine.TrySetResult(socket))
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "role already taken", CancellationToken.None);
            return;
        }

        try
        {
            var partner = await theirs.Task.WaitAsync(PartnerWait, ctx.RequestAborted);
            await PumpAsync(socket, partner, ctx.RequestAborted);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or WebSocketException)
        {
            log.LogInformation("File relay {Session} ({Role}) ended: {Reason}", session, role, ex.Message);
        }
        finally
        {
            _sessions.TryRemove(new KeyValuePair<Guid, Pairing>(session, pairing));
        }
    }

    /// <summary>
    /// Copies this end's binary messages to the partner, paced to the rate RelayFairnessPolicy
    /// allows while other sessions share the relay.
    /// </summary>
    private async Task PumpAsync(WebSocket from, WebSocket to, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var pace = new RelayPace();
        while (true)
        {
            var result = await from.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (to.State == WebSocketState.Open)
                    await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "peer closed", CancellationToken.None);
                return;
            }

            var rate = RelayFairnessPolicy.EffectiveRate(RelayFairnessPolicy.DefaultPerSessionBytesPerSecond,
                RelayFairnessPolicy.DefaultAggregateBytesPerSecond, Math.Max(1, _sessions.Count));
            var wait = pace.Take(result.Count, rate);
            if (wait > 0)
                await Task.Delay(wait, ct);
            await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, ct);
        }
    }
}
