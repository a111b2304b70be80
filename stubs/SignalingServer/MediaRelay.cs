// Stand-in for the signalling server's media relay (the server-relay path, TransportLayer.WebSocketRelay):
// binary RelayFrames passed from one peer to the one they name, with the sender's ID in its place,
// each sender paced to its fair share by RelayFairnessPolicy.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Stubs.SignalingServer;

public sealed partial class SignalingHub
{
    /// <summary>A sender's token bucket.</summary>
    private sealed class RelayPace
    {
        public double Tokens;
        public long Tick;
    }

    private readonly ConcurrentDictionary<string, RelayPace> _relayPace = new();

    private async Task RelayAsync(Peer sender, byte[] frame)
    {
        if (sender.Id is null || !RelayFrame.TryParse(frame, out var target, out var payload)
            || !_registered.TryGetValue(target, out var peer)) return;

        var rate = RelayFairnessPolicy.EffectiveRate(RelayFairnessPolicy.DefaultPerSessionBytesPerSecond,
            RelayFairnessPolicy.DefaultAggregateBytesPerSecond, Math.Max(1, _relayPace.Count));
        var pace = _relayPace.GetOrAdd(sender.Id, _ => new RelayPace
        {
            Tokens = RelayFairnessPolicy.BurstBytes(rate),
            Tick = Environment.TickCount64
        });
        int waitMs;
        lock (pace)
        {
            var now = Environment.TickCount64;
            pace.Tokens = Math.Min(RelayFairnessPolicy.BurstBytes(rate), pace.Tokens + (now - pace.Tick) * rate / 1000.0);
            pace.Tick = now;
            waitMs = RelayFairnessPolicy.WaitMs(pace.Tokens, payload.Length, rate);
            pace.Tokens -= payload.Length;
        }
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
