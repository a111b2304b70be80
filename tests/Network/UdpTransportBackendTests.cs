using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.Network;

/// <summary>
/// The direct UDP path as a session drives it: reflexive discovery against the stand-in server's STUN
/// responder on loopback, then two backends that probe and validate each other, connect and carry messages.
/// </summary>
public sealed class UdpTransportBackendTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task StunBindingYieldsThisSocketsAddressAndPort()
    {
        await using var udp = await StartAsync(server.StunPort);

        Assert.Equal(Loopback(udp), udp.ReflexiveEndPoint);
    }

    [Fact]
    public async Task TwoBackendsProbeConnectAndCarryAFragmentedMessageBothWays()
    {
        await using var a = await StartAsync(server.StunPort);
        await using var b = await StartAsync(server.StunPort);

        // Both sides probe at once, as host and viewer do.
        var accepted = await Task.WhenAll(
            a.ProbeAsync(Loopback(b), TimeSpan.FromSeconds(5)),
            b.ProbeAsync(Loopback(a), TimeSpan.FromSeconds(5)));
        Assert.Equal(Loopback(b), accepted[0]);
        Assert.Equal(Loopback(a), accepted[1]);
        a.ConnectToPeer(accepted[0]!);
        b.ConnectToPeer(accepted[1]!);

        var message = RandomNumberGenerator.GetBytes(5000);
        Assert.Equal(message, await CarryAsync(a, b, message));
        Assert.Equal(message, await CarryAsync(b, a, message));
        Assert.True(b.LastMessageFragmentCount > 1);
    }

    private static async Task<UdpTransportBackend> StartAsync(int stunPort)
    {
        var udp = new UdpTransportBackend(NullLogger.Instance);
        // No warm-start port: every socket in the tests is ephemeral.
        udp.ApplyNetworkConfig(EffectiveNetworkConfig.FromUser(
            new NetworkConfiguration { HolePunch = new HolePunchSettings { WarmStartEnabled = false } }));
        // A TURN URI without a user has discovery ask that server alone, never the built-in public list.
        await udp.InitializeAsync($"turn:127.0.0.1:{stunPort}");
        return udp;
    }

    private static IPEndPoint Loopback(UdpTransportBackend udp) => new(IPAddress.Loopback, udp.LocalEndPoint!.Port);

    private static async Task<byte[]> CarryAsync(UdpTransportBackend from, UdpTransportBackend to, byte[] message)
    {
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<byte[], int, ReassemblyEvidence?> take = (data, length, _) => received.TrySetResult(data[..length]);
        to.OnDataReceived += take;
        await from.SendAsync(message, 0, message.Length);
        var result = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        to.OnDataReceived -= take;
        return result;
    }
}
