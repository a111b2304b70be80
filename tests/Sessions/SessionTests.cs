/*
 * Drives host and viewer session managers, for two machines registered with the shared test
 * signalling server, through the main session flows. These are acceptance with the password, a
 * host that is asked and refuses when no password is given, a withdrawn request and a wrong
 * password. They also cover screen sharing, input injection, disconnect, and a full reconnect
 * after the viewer loses the server. Every wait is bounded by Wait, twenty seconds, so a broken
 * flow fails instead of hanging.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Capture;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.Sessions;

/// <summary>
/// Host and viewer managers of two machines joined through the stand-in signalling server; each
/// test starts behind the licence check, at ViewerSessionManager.CreateSessionAsync.
/// </summary>
public partial class SessionTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private const string Password = "246810";

    /// <summary>
    /// A non-null result from CreateSessionAsync only shows the attempt began; the session itself
    /// arrives through the callback, which completes the source.
    /// </summary>
    private static async Task<ViewerSession> OpenAsync(ViewerSessionManager viewer, string hostId, Page page)
    {
        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // the callback.
        var opened = new TaskCompletionSource<ViewerSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        Assert.NotNull(await viewer.CreateSessionAsync(hostId, Password, page, s => opened.TrySetResult(s)));
        return await opened.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task AViewerWithThePasswordIsAcceptedAndTheSessionOpensOnBothSides()
    {
        var (host, hostId, viewer, viewerId, _) = await server.MachinesAsync(Password);
        var active = new TaskCompletionSource<ConnectionState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before opening, so the change to SessionActive cannot be missed.
        host.OnStateChanged += s => { if (s == ConnectionState.SessionActive) active.TrySetResult(s); };

        var session = await OpenAsync(viewer, hostId, new Page());

        await active.Task.WaitAsync(Wait);
        Assert.Equal(viewerId, host.ConnectedPeerId);
        Assert.Equal(ViewerSessionState.Connected, session.State);
        // The TCP file link comes up after the session does, so it is polled for up to ten
        // seconds.
        for (var i = 0; i < 100 && host.TcpFileLink?.LinkState != TcpFileLinkState.Connected; i++) await Task.Delay(100);
        Assert.Equal(TcpFileLinkState.Connected, host.TcpFileLink?.LinkState);
        Assert.Equal(TcpFileLinkState.Connected, session.TcpFileLink?.LinkState);
    }

    [Fact]
    public async Task WithoutAPasswordTheHostIsAskedAndItsRejectionReachesTheViewer()
    {
        var (host, hostId, viewer, viewerId, _) = await server.MachinesAsync(Password);
        var asked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnIncomingConnection += peer => asked.TrySetResult(peer);
        var failed = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.OnConnectionFailed += (peer, reason) => failed.TrySetResult((peer, reason));

        // An empty password still returns an attempt; the host is then asked to decide instead of
        // checking a password.
        Assert.NotNull(await viewer.CreateSessionAsync(hostId, "", new Page(), _ => { }));
        Assert.Equal(viewerId, await asked.Task.WaitAsync(Wait));
        await host.RejectConnectionAsync();

        Assert.Equal((hostId, "host declined"), await failed.Task.WaitAsync(Wait));
        Assert.Empty(viewer.Sessions);
    }

    [Fact]
    public async Task ARequestTheViewerWithdrawsIsDroppedAndHomeStopsAsking()
    {
        var (host, hostId, _, _, _) = await server.MachinesAsync(Password);
        var (link, _) = await server.RegisteredAsync(new NetworkConfigService(NullLogger<NetworkConfigService>.Instance), Password);
        var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnIncomingConnection += _ => asked.TrySetResult();
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnStateChanged += s => { if (s == ConnectionState.Connected) settled.TrySetResult(); };
        var sessionId = Guid.NewGuid().ToString();

        // A bare registered signalling client plays the viewer, so the test decides exactly which
        // messages reach the host.
        await link.SendAsync(new SignalingMessage.ConnectRequest(hostId, sessionId, null));
        await asked.Task.WaitAsync(Wait);
        // What ViewerSession.OpenAsync sends when it gives up waiting for the answer.
        await link.SendAsync(new SignalingMessage.ConnectReject(hostId, sessionId, "no answer from the host"));

        // The host returning to Connected shows that it dropped the pending request.
        await settled.Task.WaitAsync(Wait);
        Assert.Null(host.IncomingPeerId);
    }

    [Fact]
    public async Task AWrongPasswordIsRefused()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.OnConnectionFailed += (_, reason) => failed.TrySetResult(reason);

        // With a wrong password the attempt returns null and the reason is raised through
        // OnConnectionFailed.
        Assert.Null(await viewer.CreateSessionAsync(hostId, "135790", new Page(), _ => { }));

        Assert.Equal("invalid password", await failed.Task.WaitAsync(Wait));
        Assert.Null(host.CurrentSession);
    }

    [Fact]
    public async Task AfterTheHostSharesTheViewerReceivesAFrame()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var page = new Page();
        await OpenAsync(viewer, hostId, page);

        Assert.True(await host.CurrentSession!.StartScreenShareAsync(null));

        var frame = await page.Frame.Task.WaitAsync(Wait);
        // FF D8 is the JPEG start-of-image marker, so the delivered frame must be a JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame[..2]);
    }

    [Fact]
    public async Task AViewerClickArrivesAtTheHostInjectorAtTheRightPosition()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var session = await OpenAsync(viewer, hostId, new Page());
        await host.CurrentSession!.StartScreenShareAsync(null);

        // A click at the middle of a half-size picture lands in the middle of the screen.
        await session.SendInputAsync(new InputEvent.MouseDown(MouseButton.Left, 320, 180,
            SyntheticScreen.Width / 2, SyntheticScreen.Height / 2));

        // The injector works in screen coordinates, so the picture point, scaled up by the factor
        // of two, must land on the screen's centre.
        var expected = (MouseButton.Left, SyntheticScreen.Width / 2, SyntheticScreen.Height / 2);
        for (var i = 0; i < 100 && SyntheticScreen.LastClick != expected; i++) await Task.Delay(100);
        Assert.Equal(expected, SyntheticScreen.LastClick);
    }

    [Fact]
    public async Task DisconnectEndsBothSides()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var session = await OpenAsync(viewer, hostId, new Page());
        var ended = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.OnDisconnected += reason => ended.TrySetResult(reason);

        await host.DisconnectAsync();

        // host_closed is the reason the viewer reports when the host ends the session.
        Assert.Equal("host_closed", await ended.Task.WaitAsync(Wait));
        Assert.Null(host.CurrentSession);
        Assert.Empty(viewer.Sessions);
    }

    [Fact]
    public async Task ASessionWhoseLinkIsCutAsksForAFullReconnectWhichReopensIt()
    {
        // The viewer's signalling client is kept so the test can cut the link and restore it.
        var (_, hostId, viewer, viewerId, viewerLink) = await server.MachinesAsync(Password);
        var page = new Page();
        var session = await OpenAsync(viewer, hostId, page);
        var needed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.OnFullReconnectNeeded += (id, _) => needed.TrySetResult(id);

        // The viewer loses the server: the host ends its side (the server tells it), so no path is left.
        await viewerLink.DisconnectAsync();

        Assert.Equal(session.SessionId, await needed.Task.WaitAsync(Wait));
        // Reconnecting is not enough alone: the client must register again with its id and
        // password hash before the full handshake.
        await viewerLink.ConnectAsync();
        Assert.True(await viewerLink.RegisterAsync(viewerId, PasswordHash.Compute(viewerId, Password)));
        // The restart reuses the old session id and page, with a reason text.
        var reopened = await viewer.RestartSignalingWithFullHandshakeAsync(session.SessionId, page, "link cut");
        Assert.Equal(ViewerSessionState.Connected, reopened?.State);
    }
}
