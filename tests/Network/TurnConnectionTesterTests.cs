/*
 * Starts a real coturn process as an xUnit class fixture and runs the TURN connection tester
 * against it. The fixture picks a free loopback port and launches turnserver with one long-term
 * credential, keeping its database, pid and log files in a temporary directory. It waits until the
 * server answers a STUN Binding before any test runs. Disposing kills the process and deletes that
 * directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.Network;
using SIPSorcery.Net;
using Xunit;

namespace Priretec.RD.Tests.Network;

/// <summary>Debian's coturn on 127.0.0.1, on a free port, with the user u:p in realm "test".</summary>
public sealed class Coturn : IDisposable
{
    readonly Process _server;
    readonly string _dir = Directory.CreateTempSubdirectory("coturn").FullName;

    public Coturn() : this("127.0.0.1") { }

    /// <summary>A session refuses loopback relay candidates: its tests relay on this machine's own address.</summary>
    internal Coturn(string relayIp)
    {
        // Binding a UDP socket to port 0 lets the system choose a free port, and the socket is
        // closed before turnserver starts so that turnserver can bind the same port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            Port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        _server = Process.Start(new ProcessStartInfo("turnserver",
            $"-n --listening-ip=127.0.0.1 --relay-ip={relayIp} --listening-port={Port} --lt-cred-mech --user=u:p " +
            $"--realm=test --no-tls --no-dtls --allow-loopback-peers --cli-password=x --no-cli " +
            $"--db={_dir}/turndb --pidfile={_dir}/pid --log-file={_dir}/log --no-stdout-log"))!;

        // Ready once it answers a STUN Binding.
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var binding = new STUNMessage(STUNMessageTypesEnum.BindingRequest).ToByteBuffer(null, false);
        // One receive is started before the loop and polled each round, so a reply to any earlier
        // send also counts; the request is resent every 200 ms for up to ten seconds.
        var answer = client.ReceiveAsync();
        for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until;)
        {
            client.Send(binding, new IPEndPoint(IPAddress.Loopback, Port));
            if (answer.Wait(200)) return;
        }
        // The process and the directory are cleaned up here before throwing, because an object
        // whose constructor throws is never disposed.
        Dispose();
        throw new InvalidOperationException("coturn did not answer on port " + Port);
    }

    public int Port { get; }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

public class TurnConnectionTesterTests(Coturn coturn) : IClassFixture<Coturn>
{
    TurnServerSettings Server => new() { Id = "t", Name = "local", Uri = $"turn:127.0.0.1:{coturn.Port}", Username = "u" };

    [Fact]
    public async Task EveryStagePassesAgainstCoturn()
    {
        var report = await new TurnConnectionTester(NullLogger.Instance).TestAsync(Server, "p", CancellationToken.None);

        Assert.All(report.Steps, s => Assert.Equal(TurnTestOutcome.Success, s.Outcome));
        // The steps must cover every TurnTestStage, in the order of the enum's values.
        Assert.Equal(Enum.GetValues<TurnTestStage>(), report.Steps.Select(s => s.Stage));
        Assert.True(report.CarriesMedia);
        Assert.StartsWith("127.0.0.1:", report.RelayAddress);
    }

    [Fact]
    public async Task WrongPasswordFailsAtAllocation()
    {
        var report = await new TurnConnectionTester(NullLogger.Instance).TestAsync(Server, "wrong", CancellationToken.None);

        var failed = Assert.Single(report.Failures);
        Assert.Equal(TurnTestStage.Allocate, failed.Stage);
        Assert.Equal(NetworkEventCodes.TurnAuthFailed, failed.Code);
        Assert.False(report.CarriesMedia);
    }
}
