/*
 * Registers clients with the shared test signalling server under one fixed password and checks two
 * server answers. A second registration of an id that is already taken is refused with a text that
 * has a Persian translation. A presence probe reports a registered id online and a freshly
 * generated one offline.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Xunit;

namespace Priretec.RD.Tests.Signaling;

public class SignalingTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    private Task<(SignalingClient Client, string Id)> RegisteredAsync() =>
        server.RegisteredAsync(new NetworkConfigService(NullLogger<NetworkConfigService>.Instance), "123456");

    [Fact]
    public async Task ASecondRegistrationOfATakenIdIsRefusedWithTheMappedText()
    {
        var (_, id) = await RegisteredAsync();
        var (other, _) = await RegisteredAsync();

        var (ok, failure) = await other.RegisterDetailedAsync(id, PasswordHash.Compute(id, "123456"));

        Assert.False(ok);
        Assert.Equal("client id already registered", failure);
        // PersianText.T must map the failure to different text, which shows the English reason has
        // a translation.
        Assert.NotEqual(failure, PersianText.T(failure));
    }

    [Fact]
    public async Task PresenceProbeReportsARegisteredIdOnlineAndAnotherOffline()
    {
        var (client, id) = await RegisteredAsync();
        var offline = ClientCredentials.GenerateClientId();

        var presence = await new SignalingPresenceProbe(client).CheckAsync([id, offline]);

        Assert.Equal(true, presence[id]);
        Assert.Equal(false, presence[offline]);
    }
}
