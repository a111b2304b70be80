using System.Net.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Common.Protocol;
using Xunit;
using static Priretec.RD.Common.Protocol.SignalingMessage;

namespace Priretec.RD.Tests.Signaling;

public class SignalingTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    private async Task<(SignalingClient Client, string Id, string Hash)> RegisteredAsync(string password = "123456")
    {
        // A settings file of this machine's profile must not override the test server's address.
        NetworkConfigService.OverrideFilePath ??= Path.Combine(Path.GetTempPath(), $"network-config-{Guid.NewGuid():N}.json");
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [SignalingEndpoint.ConfigurationKey] = server.WsUrl })
            .Build();
        var client = new SignalingClient(config, new NetworkConfigService(NullLogger<NetworkConfigService>.Instance),
            NullLogger<SignalingClient>.Instance);
        await client.ConnectAsync();
        var id = ClientCredentials.GenerateClientId();
        var hash = PasswordHash.Compute(id, password);
        Assert.True(await client.RegisterAsync(id, hash));
        return (client, id, hash);
    }

    /// <summary>The next message of type T the client receives.</summary>
    private static Task<T> Next<T>(SignalingClient client) where T : SignalingMessage
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnMessage += m => { if (m is T t) next.TrySetResult(t); };
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ASecondRegistrationOfATakenIdIsRefusedWithTheMappedText()
    {
        var (_, id, hash) = await RegisteredAsync();
        var (other, _, _) = await RegisteredAsync();

        var (ok, failure) = await other.RegisterDetailedAsync(id, hash);

        Assert.False(ok);
        Assert.Equal("client id already registered", failure);
        Assert.NotEqual(failure, PersianText.T(failure));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndNoPasswordReachesTheHostForApproval()
    {
        var (host, hostId, _) = await RegisteredAsync("123456");
        var (viewer, viewerId, _) = await RegisteredAsync();
        var incoming = Next<IncomingConnection>(host);

        var refused = Next<ConnectResult>(viewer);
        await viewer.SendAsync(new ConnectRequest(hostId, "wrong", PasswordHash.Compute(hostId, "654321")));
        Assert.Equal((false, "invalid password"), ((await refused).Delivered, (await refused).Reason));

        var delivered = Next<ConnectResult>(viewer);
        await viewer.SendAsync(new ConnectRequest(hostId, "ask", null));
        Assert.True((await delivered).Delivered);
        // The refused request never reached the host: the first it hears of is the second.
        var request = await incoming;
        Assert.Equal(("ask", viewerId, false), (request.SessionId, request.FromId, request.PasswordVerified));
    }

    [Fact]
    public async Task ASessionMessageFromOnePeerArrivesAtTheOther()
    {
        var (host, hostId, _) = await RegisteredAsync();
        var (viewer, viewerId, _) = await RegisteredAsync();
        var arrived = Next<SessionData>(host);

        await viewer.SendAsync(new SessionData(hostId, "s1", "{\"hello\":1}"));

        var data = await arrived;
        Assert.Equal((viewerId, "s1", "{\"hello\":1}"), (data.FromId, data.SessionId, data.Data));
    }

    [Fact]
    public async Task PresenceProbeReportsARegisteredIdOnlineAndAnotherOffline()
    {
        var (client, id, _) = await RegisteredAsync();
        var offline = ClientCredentials.GenerateClientId();

        var presence = await new SignalingPresenceProbe(client).CheckAsync([id, offline]);

        Assert.Equal(true, presence[id]);
        Assert.Equal(false, presence[offline]);
    }

    [Fact]
    public async Task FileRelayAdmitsTheRegistrationProofAndRefusesAWrongOne()
    {
        var (_, id, hash) = await RegisteredAsync();
        var session = Guid.NewGuid();
        Uri Relay(string proof) => new($"{server.WsUrl}-file?session={session}&role=host&client={id}&proof={proof}");

        using var wrong = new ClientWebSocket();
        await Assert.ThrowsAsync<WebSocketException>(() => wrong.ConnectAsync(Relay(TcpFileRelayProof.Compute("other", session)), default));

        using var right = new ClientWebSocket();
        await right.ConnectAsync(Relay(TcpFileRelayProof.Compute(hash, session)), default);
        Assert.Equal(WebSocketState.Open, right.State);
    }
}
