using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Stubs.SignalingServer;
using Xunit;

namespace Priretec.RD.Tests.Signaling;

/// <summary>The stand-in signalling server, in-process on a free loopback port.</summary>
public sealed class SignalingServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string HttpOrigin { get; private set; } = "";

    public string WsUrl => "ws" + HttpOrigin["http".Length..] + "/ws";

    public int StunPort => _app!.Services.GetRequiredService<StunResponder>().Port;

    public async Task InitializeAsync()
    {
        // Sessions remember their direct routes: the tests keep theirs out of the user's folder, and a
        // settings file of this machine's profile must not override the test server's address.
        P2PRouteMemory.OverrideFilePath ??= Path.Combine(Path.GetTempPath(), $"p2p-routes-{Guid.NewGuid():N}.json");
        NetworkConfigService.OverrideFilePath ??= Path.Combine(Path.GetTempPath(), $"network-config-{Guid.NewGuid():N}.json");
        _app = SignalingServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        HttpOrigin = _app.Urls.First();
    }

    /// <summary>A signalling client on this server (or the one at wsUrl), registered under a fresh ID with the password.</summary>
    public async Task<(SignalingClient Client, string Id)> RegisteredAsync(NetworkConfigService config, string password, string? wsUrl = null)
    {
        var settings = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [SignalingEndpoint.ConfigurationKey] = wsUrl ?? WsUrl }).Build();
        var client = new SignalingClient(settings, config, NullLogger<SignalingClient>.Instance);
        await client.ConnectAsync();
        var id = ClientCredentials.GenerateClientId();
        Assert.True(await client.RegisterAsync(id, PasswordHash.Compute(id, password)));
        return (client, id);
    }

    /// <summary>A host as Home starts it: registered on this server, taking viewers who give the password.</summary>
    public async Task<(HostSessionManager Host, string Id, SignalingClient Link)> HostAsync(NetworkConfigService config, string password)
    {
        var (link, id) = await RegisteredAsync(config, password);
        var host = new HostSessionManager(link, config, NullLoggerFactory.Instance);
        host.Initialize(id, PasswordHash.Compute(id, password), new Page(), false, hasPeerPassword: true);
        return (host, id, link);
    }

    /// <summary>Two machines on this server as Home starts them: a host, and a viewer whose App is a host too.</summary>
    public async Task<(HostSessionManager Host, string HostId, ViewerSessionManager Viewer, string ViewerId, SignalingClient ViewerLink)> MachinesAsync(string password)
    {
        var config = new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
        var (host, hostId, _) = await HostAsync(config, password);
        var (viewerAsHost, viewerId, viewerLink) = await HostAsync(config, password);
        return (host, hostId, new ViewerSessionManager(viewerLink, config, viewerAsHost, NullLoggerFactory.Instance), viewerId, viewerLink);
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}
