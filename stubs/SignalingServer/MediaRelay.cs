// Stand-in for the signalling server's media relay (the server-relay path, TransportLayer.WebSocketRelay):
// binary RelayFrames passed from one peer to the one they name, with the sender's ID in its place,
// each sender paced to its fair share by RelayFairnessPolicy.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Stubs.SignalingServer;

/// <summary>A sender's token bucket, filled at the rate RelayFairnessPolicy gives it; it starts full.</summary>
internal sealed class RelayPace
{
    private double _tokens = double.PositiveInfinity;
    private long _tick = Environment.TickCount64;

    /// <summary>Takes the bytes from the bucket; how long to wait before passing them on.</summary>
    public int Take(int bytes, long rate)
    {
        lock (this)
        {
            var now = Environment.TickCount64;
            _tokens = Math.Min(RelayFairnessPolicy.BurstBytes(rate), _tokens + (now - _tick) * rate / 1000.0);
            _tick = now;
            var waitMs = RelayFairnessPolicy.WaitMs(_tokens, bytes, rate);
            _tokens -= bytes;
            return waitMs;
        }
    }
}

public sealed partial class SignalingHub
{
    private readonly ConcurrentDictionary<string, RelayPace> _relayPace = new();

    private async Task RelayAsync(Peer sender, byte[] frame)
    {
        if (sender.Id is null || !RelayFrame.TryParse(frame, out var target, out var payload)
            || !_registered.TryGetValue(target, out var peer)) return;

        var rate = RelayFairnessPolicy.EffectiveRate(RelayFairnessPolicy.DefaultPerSessionBytesPerSecond,
            RelayFairnessPolicy.DefaultAggregateBytesPerSecond, Math.Max(1, _relayPace.Count));
        var waitMs = _relayPace.GetOrAdd(sender.Id, _ => new RelayPace()).Take(payload.Length, rate);
        if (waitMs > 0) await Task.Delay(waitMs);

        var relayed = RelayFrame.Build(sender.Id, payload.Span);
        await peer.SendLock.WaitAsync();
        try
        {
            await peer.Socket.SendAsync(relayed, WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The target's socket is going; its own loop cleans up.
        }
        finally
        {
            peer.SendLock.Release();
        }
    }
}
