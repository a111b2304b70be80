/*
 * Checks the direct path, where the viewer dials a host's address instead of going through
 * signalling. ServerlessMachines builds a host listening directly on a free TCP port and a viewer
 * whose signalling clients point at a port where nothing answers, so any connection has to come
 * from LAN discovery or the given address.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Xunit;

namespace Priretec.RD.Tests.Sessions;

/// <summary>The new-tab dialog's direct host address: neither machine has a signalling server.</summary>
public partial class SessionTests
{
    private static (HostSessionManager Host, string HostId, ViewerSessionManager Viewer, int Port) ServerlessMachines()
    {
        // Port 0 asks the system for a free TCP port, and the listener is stopped at once so the
        // host can bind that port as DirectPort.
        using var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var config = new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
        // A closed port on this machine: nothing answers there.
        var nowhere = new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { [SignalingEndpoint.ConfigurationKey] = "ws://127.0.0.1:9/ws" }).Build();
        // Each call builds a separate client aimed at the unreachable endpoint; the viewer's
        // manager and its inner host manager share one of them.
        SignalingClient Unconnected() => new(nowhere, config, NullLogger<SignalingClient>.Instance);
        var hostId = ClientCredentials.GenerateClientId();
        var host = new HostSessionManager(Unconnected(), config, NullLoggerFactory.Instance) { DirectPort = port };
        // The host listens with the hash of its id and Password, and the password a viewer sends
        // is checked against it.
        host.ListenDirect(hostId, PasswordHash.Compute(hostId, Password), new Page());
        var viewerLink = Unconnected();
        var viewer = new ViewerSessionManager(viewerLink, config,
            new HostSessionManager(viewerLink, config, NullLoggerFactory.Instance), NullLoggerFactory.Instance);
        return (host, hostId, viewer, port);
    }

    [Fact]
    public async Task AHostFoundOnTheLanIsConnectedAtItsAddressWithoutAServer()
    {
        var (host, hostId, viewer, _) = ServerlessMachines();

        // Discovery runs for two seconds and must find exactly one peer with the host's id, whose
        // endpoint then serves as the direct address.
        var found = (await viewer.DiscoverLocalPeersAsync(TimeSpan.FromSeconds(2))).Single(p => p.ClientId == hostId);
        var opened = new TaskCompletionSource<ViewerSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        Assert.NotNull(await viewer.CreateSessionAsync(hostId, Password, new Page(), s => opened.TrySetResult(s),
            found.Endpoint.ToString()));
        var session = await opened.Task.WaitAsync(Wait);

        // Both managers run in one process, so the peer the host sees has this machine's own
        // identity.
        Assert.Equal(HostIdentity.GetOrCreateId(), host.ConnectedPeerId);
        Assert.Equal(ViewerSessionState.Connected, session.State);
        await host.DisconnectAsync();
        // Polls up to 100 times at 100 ms, about ten seconds, for the viewer to drop the session
        // once the host has disconnected.
        for (var i = 0; i < 100 && viewer.Sessions.Count > 0; i++) await Task.Delay(100);
        Assert.Empty(viewer.Sessions);
    }

    [Fact]
    public async Task ADirectHostRefusesAWrongPasswordItselfAndAnUnparsableAddressFailsAtOnce()
    {
        var (host, hostId, viewer, port) = ServerlessMachines();
        var failed = new List<string>();
        viewer.OnConnectionFailed += (_, reason) => failed.Add(reason);
        var address = $"10.77.0.1:{port}";

        Assert.Null(await viewer.CreateSessionAsync(hostId, "135790", new Page(), _ => { }, address));
        // host-b:5358 is not a numeric IP address, so the attempt fails as an invalid address and
        // no dial is made.
        Assert.Null(await viewer.CreateSessionAsync(hostId, Password, new Page(), _ => { }, "host-b:5358"));

        Assert.Equal(["invalid password", "invalid address host-b:5358"], failed);
        Assert.Null(host.CurrentSession);
    }
}
