using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.App;

/// <summary>The new-tab dialog's LAN search (ViewerSessionManager.DiscoverLocalPeersAsync) on loopback.</summary>
public class LanDiscoveryTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task LanDiscoveryFindsAHostAnnouncingOnLoopback()
    {
        NetworkConfigService.OverrideFilePath ??= Path.Combine(Path.GetTempPath(), $"network-config-{Guid.NewGuid():N}.json");
        var config = new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
        var settings = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [SignalingEndpoint.ConfigurationKey] = server.WsUrl }).Build();
        var link = new SignalingClient(settings, config, NullLogger<SignalingClient>.Instance);
        await link.ConnectAsync();
        var id = ClientCredentials.GenerateClientId();
        Assert.True(await link.RegisterAsync(id, PasswordHash.Compute(id, "246810")));
        var port = FreeUdpPort();
        var viewer = new ViewerSessionManager(link, config, new HostSessionManager(link, config, NullLoggerFactory.Instance),
            NullLoggerFactory.Instance) { LanDiscoveryPort = port };
        await using var host = new LanPeerDiscovery("1234567890", FreeUdpPort())
        {
            AnnounceEndPoint = new IPEndPoint(IPAddress.Parse("192.168.7.20"), 5358),
        };
        using var stop = new CancellationTokenSource();
        var announcing = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                await host.AdvertiseOnceAsync(new IPEndPoint(IPAddress.Loopback, port));
                await Task.Delay(100);
            }
        });

        var peers = await viewer.DiscoverLocalPeersAsync(TimeSpan.FromSeconds(1));
        stop.Cancel();
        await announcing;

        var peer = Assert.Single(peers);
        Assert.Equal(("1234567890", "192.168.7.20:5358"), (peer.ClientId, peer.Endpoint.ToString()));
    }

    private static int FreeUdpPort()
    {
        using var socket = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }
}
