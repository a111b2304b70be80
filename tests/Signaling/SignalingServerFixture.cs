using Microsoft.AspNetCore.Builder;
using Priretec.RD.Stubs.SignalingServer;
using Xunit;

namespace Priretec.RD.Tests.Signaling;

/// <summary>The stand-in signalling server, in-process on a free loopback port.</summary>
public sealed class SignalingServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string HttpOrigin { get; private set; } = "";

    public string WsUrl => "ws" + HttpOrigin["http".Length..] + "/ws";

    public async Task InitializeAsync()
    {
        _app = SignalingServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        HttpOrigin = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}
