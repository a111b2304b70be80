/*
 * Checks NetworkDiagnosticService on a real session. The fixture joins a host and a viewer, and
 * the viewer opens a session with the shared password. Once the host's transport has a health
 * reading, the live stats and the saved report are compared with that transport's figures.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.App;

/// <summary>The network page's report of a live session, with host and viewer joined through the stand-in server.</summary>
public class NetworkDiagnosticsTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    private const string Password = "864213";

    [Fact]
    public async Task TheSavedReportHoldsTheLiveFiguresOfTheConnectedSession()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var config = new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
        var diagnostics = new NetworkDiagnosticService(config, host, viewer, NullLogger<NetworkDiagnosticService>.Instance);
        // With no session yet there is nothing to report, so SaveSessionReport returns null.
        Assert.Null(diagnostics.SaveSessionReport(out _));

        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await viewer.CreateSessionAsync(hostId, Password, new Page(), _ => opened.TrySetResult());
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var transport = host.CurrentSession!.CurrentTransport!;
        // Polls up to 100 times at 100 ms, about ten seconds, for the first health reading. The
        // report's health line is compared against it below.
        for (var i = 0; i < 100 && transport.LastHealth is null; i++) await Task.Delay(100);

        var live = diagnostics.CaptureLiveStats();
        Assert.True(live.HasSession);
        var path = diagnostics.SaveSessionReport(out var error);
        Assert.True(path is not null, error);
        var report = await File.ReadAllTextAsync(path);
        File.Delete(path);
        Assert.Contains("session=host-", report);
        Assert.Contains($"layer={transport.ActiveLayer}", report);
        Assert.Contains($"health={transport.LastHealth!.State} path={transport.LastHealth.Path}", report);
        await host.DisconnectAsync();
    }
}
