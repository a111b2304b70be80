/*
 * End-to-end tests of StreamTransport, with two transports registered on the in-process signalling
 * server fixture and sharing one key. After connecting, each pair must settle on the expected
 * layer: direct UDP by default, the server's WebSocket relay when hole punching is off, and TURN
 * when a server offering coturn is used. Each pair must then carry one media frame and one
 * acknowledged control message that is handled once. The last test kills the viewer's UDP socket
 * mid-session and expects both sides to move to the WebSocket relay.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Stubs.SignalingServer;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.Network;

public class StreamTransportTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    /// <summary>No configured STUN, no warm-start port, a short health tick, no automatic recovery.</summary>
    private static NetworkConfiguration Settings()
    {
        var net = new NetworkConfiguration();
        // Clearing the list leaves discovery with no STUN servers from the defaults.
        net.Stun.Servers = [];
        // Each with expression copies one settings record and changes a single field, so the other
        // defaults stay.
        net.HolePunch = net.HolePunch with { WarmStartEnabled = false };
        // A 500 ms interval means missed keepalives are counted quickly enough for the failover
        // test to finish inside Poll.Until's 30 s limit.
        net.KeepAlive = net.KeepAlive with { IntervalMs = 500 };
        // With automatic recovery off, a session moved to a relay stays there, which the TURN and
        // failover assertions rely on.
        net.Recovery = net.Recovery with { AutomaticP2PRecovery = false };
        return net;
    }

    /// <summary>A host and a viewer transport sharing one session key, connected through the stand-in server.</summary>
    private async Task<(StreamTransport Host, StreamTransport Viewer)> ConnectAsync(NetworkConfiguration settings, string? wsUrl = null)
    {
        // Both clients register with the same password on the same server, or on wsUrl when given,
        // and each transport gets the other side's fresh ID as its peer.
        var (hostSignaling, hostId) = await server.RegisteredAsync(new NetworkConfigService(NullLogger<NetworkConfigService>.Instance), "123456", wsUrl);
        var (viewerSignaling, viewerId) = await server.RegisteredAsync(new NetworkConfigService(NullLogger<NetworkConfigService>.Instance), "123456", wsUrl);
        // Both transports get the same random secret, nonce and label and differ only in the role
        // flag, which is also passed to the StreamTransport constructor.
        var (secret, nonce) = (RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16));
        var config = EffectiveNetworkConfig.FromUser(settings);
        var host = new StreamTransport(hostSignaling, viewerId, true,
            TransportEncryption.FromEcdh(secret, nonce, true, "Priretec.RD-e2e-v2"), config, NullLogger.Instance);
        var viewer = new StreamTransport(viewerSignaling, hostId, false,
            TransportEncryption.FromEcdh(secret, nonce, false, "Priretec.RD-e2e-v2"), config, NullLogger.Instance);
        // Both connects run concurrently, as a real host and viewer would, and each must report
        // true.
        var connected = await Task.WhenAll(host.ConnectAsync(), viewer.ConnectAsync());
        Assert.Equal([true, true], connected);
        return (host, viewer);
    }

    /// <summary>One media frame and one acknowledged control message from host to viewer; the control message is handled once.</summary>
    private static async Task AssertCarriesAsync(StreamTransport host, StreamTransport viewer)
    {
        var controls = new ConcurrentQueue<string>();
        // Every control message is queued, so a second delivery can be counted at the end.
        viewer.OnControlMessage += controls.Enqueue;
        var media = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.OnMediaReceived += frame => media.TrySetResult(frame);

        // The clipboard text holds non-ASCII characters, so multi-byte UTF-8 has to survive the
        // trip.
        Assert.True(host.SubmitControl("{\"type\":\"clipboard_text\",\"text\":\"سلام\"}", ControlTier.Confirmed));
        Assert.True(await host.SendMediaAsync([1, 2, 3, 4]));

        // Waits at most 10 s for exactly these four bytes.
        Assert.Equal([1, 2, 3, 4], await media.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The viewer's first-frame acknowledgement confirms the host's media on this path.
        await Poll.Until(() => MediaPhaseMap.IsMediaConfirmed(host.MediaState));
        // The pause gives a resent copy of the confirmed control message time to arrive, so
        // Assert.Single can catch a duplicate.
        await Task.Delay(1000);
        Assert.Single(controls, c => c.Contains("clipboard_text"));
    }

    [Fact]
    public async Task TwoTransportsConnectDirectlyAndCarryControlAndMedia()
    {
        var (host, viewer) = await ConnectAsync(Settings());
        // await using disposes both transports when the test ends, even after a failed assertion.
        await using var _ = host;
        await using var __ = viewer;

        // Comparing a tuple lets one assertion report both layers at once.
        Assert.Equal((TransportLayer.DirectUdp, TransportLayer.DirectUdp), (host.ActiveLayer, viewer.ActiveLayer));
        // The host remembers the viewer's endpoint for the next session (and the warm-start keeper).
        Assert.Contains(P2PRouteMemory.KeepAliveTargets(), t => t.Port == ((UdpTransportBackend)viewer.ActiveBackend!).LocalEndPoint!.Port);
        // The checks run only after the direct UDP path has been asserted.
        await AssertCarriesAsync(host, viewer);
    }

    [Fact]
    public async Task WithTheDirectPathDisabledTheyConnectThroughTheServerRelay()
    {
        var settings = Settings();
        // With hole punching off, the server's WebSocket relay is the remaining path.
        settings.HolePunch = settings.HolePunch with { Enabled = false };
        var (host, viewer) = await ConnectAsync(settings);
        await using var _ = host;
        await using var __ = viewer;

        Assert.Equal((TransportLayer.WebSocketRelay, TransportLayer.WebSocketRelay), (host.ActiveLayer, viewer.ActiveLayer));
        await AssertCarriesAsync(host, viewer);
    }

    [Fact]
    public async Task WithTurnForcedTheyConnectThroughTheTurnRelay()
    {
        // coturn is bound to the first candidate address in the interface snapshot.
        using var turn = new Coturn(NetworkInterfaceCatalog.CandidateAddresses(NetworkInterfaceCatalog.Snapshot()).First());
        // A server of its own that offers the coturn relay (Automatic TURN mode takes the server's offer).
        var offering = SignalingServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            $"--Turn:Url=turn:127.0.0.1:{turn.Port}?transport=udp", "--Turn:Username=u", "--Turn:Credential=p"]);
        await offering.StartAsync();
        // Disposal runs in reverse order of declaration, so the transports go first, then this
        // server, then coturn last.
        await using var _s = offering;
        var settings = Settings();
        settings.HolePunch = settings.HolePunch with { Enabled = false };
        var (host, viewer) = await ConnectAsync(settings, "ws" + offering.Urls.First()["http".Length..] + "/ws");
        await using var _ = host;
        await using var __ = viewer;

        Assert.Equal((TransportLayer.TurnRelay, TransportLayer.TurnRelay), (host.ActiveLayer, viewer.ActiveLayer));
        await AssertCarriesAsync(host, viewer);

        // A retry of the direct path that fails leaves the session on TURN, not on the server relay.
        Assert.False(await host.RetryDirectAsync());
        // The pause gives any layer change that follows the failed retry time to happen before the
        // layers are checked again.
        await Task.Delay(500);
        Assert.Equal((TransportLayer.TurnRelay, TransportLayer.TurnRelay), (host.ActiveLayer, viewer.ActiveLayer));
    }

    [Fact]
    public async Task ADirectPathThatStopsAnsweringIsNoticedAndTheSessionGoesOnOverTheRelay()
    {
        var (host, viewer) = await ConnectAsync(Settings());
        await using var _ = host;
        await using var __ = viewer;
        // This precondition shows that the failover below starts from the direct path.
        Assert.Equal(TransportLayer.DirectUdp, host.ActiveLayer);

        // The viewer's socket goes away: the host's keepalives go unanswered.
        await ((UdpTransportBackend)viewer.ActiveBackend!).DisposeAsync();

        // Both sides must move, since each one notices the dead path on its own.
        await Poll.Until(() => host.ActiveLayer == TransportLayer.WebSocketRelay && viewer.ActiveLayer == TransportLayer.WebSocketRelay);
        // The failure may be counted on either side, so the test requires at least one in total.
        Assert.True(host.TransportFailures + viewer.TransportFailures >= 1);
        // The relay reached after failover must carry traffic just as a relay chosen at connect
        // time does.
        await AssertCarriesAsync(host, viewer);
    }
}
