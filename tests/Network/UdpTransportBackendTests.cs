using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Common.Net;
using Xunit;

namespace Priretec.RD.Tests.Network;

/// <summary>
/// The direct UDP path as a session drives it: reflexive discovery against a STUN responder on
/// loopback, then two backends that probe and validate each other, connect and carry messages.
/// </summary>
public sealed class UdpTransportBackendTests
{
    [Fact]
    public async Task StunBindingYieldsThisSocketsAddressAndPort()
    {
        using var responder = new LoopbackStunResponder();
        await using var udp = await StartAsync(responder);

        Assert.Equal(Loopback(udp), udp.ReflexiveEndPoint);
    }

    [Fact]
    public async Task TwoBackendsProbeConnectAndCarryAFragmentedMessageBothWays()
    {
        using var responder = new LoopbackStunResponder();
        await using var a = await StartAsync(responder);
        await using var b = await StartAsync(responder);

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

    private static async Task<UdpTransportBackend> StartAsync(LoopbackStunResponder responder)
    {
        var udp = new UdpTransportBackend(NullLogger.Instance);
        // No warm-start port: every socket in the tests is ephemeral.
        udp.ApplyNetworkConfig(EffectiveNetworkConfig.FromUser(
            new NetworkConfiguration { HolePunch = new HolePunchSettings { WarmStartEnabled = false } }));
        // A TURN URI without a user has discovery ask that server alone, never the built-in public list.
        await udp.InitializeAsync($"turn:127.0.0.1:{responder.Port}");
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

    /// <summary>Common's binding responder on a loopback socket, as the stand-in signalling server serves it.</summary>
    private sealed class LoopbackStunResponder : IDisposable
    {
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));

        public LoopbackStunResponder() => _ = ServeAsync();

        public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

        private async Task ServeAsync()
        {
            try
            {
                while (true)
                {
                    var request = await _socket.ReceiveAsync();
                    if (StunBindingResponder.TryRespond(request.Buffer, request.RemoteEndPoint) is { } response)
                        await _socket.SendAsync(response, request.RemoteEndPoint);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { }
        }

        public void Dispose() => _socket.Dispose();
    }
}
