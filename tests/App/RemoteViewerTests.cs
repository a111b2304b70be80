/*
 * Renders the RemoteViewer page with bUnit over real host and viewer machines from the signalling
 * fixture, and checks how the window handles its sessions. OpenAsync opens a session, registers it
 * with a ViewerTabManager and starts the host's share. It then sets up the page's script calls and
 * services and renders the window; AddTabAsync puts a second host's session in the same window.
 * Script calls are recorded, and FramesFor reads the pushed frames back from that record. The
 * tests cover drawing, quality presets, closing tabs and the window, sessions ending in shown and
 * hidden tabs, reconnect offers and toasts.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Components.Pages;
using Priretec.RD.App.Components.Shared;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.Capture;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Platform.Windows.Input;
using Priretec.RD.Tests.Signaling;
using SkiaSharp;
using Xunit;

namespace Priretec.RD.Tests.App;

/// <summary>
/// The viewer window (RemoteViewer) on a session opened behind the licence check, between two
/// machines joined through the stand-in signalling server; the page's scripts are bUnit's.
/// </summary>
public class RemoteViewerTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>, IAsyncDisposable
{
    /// <summary>
    /// Twenty seconds per wait; tests use WaitForAssertion or bounded polling against it instead of
    /// fixed sleeps.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private const string Password = "246810";
    /// <summary>
    /// One bUnit context per test instance, disposed in DisposeAsync. It holds the page's services
    /// and the record of every script call.
    /// </summary>
    private readonly BunitContext _page = new();

    /// <summary>A host sharing its screen, a viewer session open to it, and the viewer window showing it.</summary>
    private async Task<(HostSessionManager Host, ViewerSessionManager Viewer, ViewerSession Session, IRenderedComponent<RemoteViewer> Window, SignalingClient ViewerLink)> OpenAsync()
    {
        var (host, hostId, viewer, _, viewerLink) = await server.MachinesAsync(Password);
        var tabs = new ViewerTabManager(viewer);

        var opened = new TaskCompletionSource<ViewerSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The tab is registered inside the open callback, before the session task completes, so
        // the window already finds the session in its tab list when it is rendered.
        Assert.NotNull(await viewer.CreateSessionAsync(hostId, Password, new Page(), s =>
        {
            tabs.OpenViewerForSession(s.SessionId, hostId);
            opened.TrySetResult(s);
        }));
        var session = await opened.Task.WaitAsync(Wait);
        // Sharing is started on the host's current session, which the viewer's open has just
        // created.
        Assert.True(await host.CurrentSession!.StartScreenShareAsync(null));

        // Loose mode lets script calls with no setup return defaults instead of failing, and every
        // call is still recorded for FramesFor and the initialize check.
        _page.JSInterop.Mode = JSRuntimeMode.Loose;
        // pushFrame is answered as accepted. The canvas reports 1280×720, which the quality test
        // halves to 640×360.
        _page.JSInterop.Setup<string>("Priretec.RDVideo.pushFrame", _ => true).SetResult("accepted");
        _page.JSInterop.Setup<JsonElement>("Priretec.RDVideo.getCanvasSize", _ => true)
            .SetResult(JsonDocument.Parse("""{"width":1280,"height":720}""").RootElement);
        // The connection dialog is replaced by a bUnit stub, so its own markup and logic never run
        // here.
        _page.ComponentFactories.AddStub<ConnectionDialog>();
        _page.Services.AddLogging();
        _page.Services.AddSingleton<ISystemKeyInterceptor, WindowsSystemKeyInterceptor>();
        _page.Services.AddSingleton<FileLoggerService>();
        _page.Services.AddScoped<CanvasRenderingService>();
        _page.Services.AddSingleton(tabs);
        _page.Services.AddSingleton(viewer);
        return (host, viewer, session, _page.Render<RemoteViewer>(), viewerLink);
    }

    /// <summary>A second host's session added to the window and shown, as the new-tab dialog adds it.</summary>
    private async Task<ViewerSession> AddTabAsync(ViewerSessionManager viewer, IRenderedComponent<RemoteViewer> window)
    {
        var (_, hostId, _) = await server.HostAsync(new NetworkConfigService(NullLogger<NetworkConfigService>.Instance), Password);
        var tabs = _page.Services.GetRequiredService<ViewerTabManager>();
        // The window id is read from the tab bar's data attribute, the same id the new-tab dialog
        // would pass to AddTab.
        var windowId = window.Find(".tab-bar").GetAttribute("data-window-id")!;
        var opened = new TaskCompletionSource<ViewerSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        Assert.NotNull(await viewer.CreateSessionAsync(hostId, Password, new Page(), s =>
        {
            tabs.AddTab(windowId, s.SessionId);
            opened.TrySetResult(s);
        }));
        var session = await opened.Task.WaitAsync(Wait);
        // The helper returns only once the second tab has been rendered.
        window.WaitForAssertion(() => Assert.Equal(2, window.FindAll(".tab").Count), Wait);
        return session;
    }

    /// <summary>The frames the window's canvas was handed for the session, as JPEG bytes.</summary>
    private List<byte[]> FramesFor(string sessionId) => _page.JSInterop.Invocations["Priretec.RDVideo.pushFrame"]
        .Where(i => (string?)i.Arguments[0] == sessionId).Select(i => (byte[])i.Arguments[1]!).ToList();

    [Fact]
    public async Task TheWindowBindsItsCanvasToTheSessionAndDrawsItsFrames()
    {
        var (_, _, session, window, _) = await OpenAsync();

        // Frames for this session reach pushFrame, the canvas was initialized with the
        // viewerCanvas id and the session id, and the waiting-for-picture placeholder text goes
        // away.
        window.WaitForAssertion(() => Assert.NotEmpty(FramesFor(session.SessionId)), Wait);
        Assert.Contains(_page.JSInterop.Invocations["Priretec.RDVideo.initialize"],
            i => i.Arguments.SequenceEqual(new object?[] { "viewerCanvas", session.SessionId }));
        window.WaitForAssertion(() => Assert.DoesNotContain("در انتظار تصویر", window.Markup), Wait);
    }

    [Fact]
    public async Task AQualityPresetReachesTheHostWhichSendsTheSmallerPicture()
    {
        var (_, _, session, window, _) = await OpenAsync();
        window.WaitForAssertion(() => Assert.NotEmpty(FramesFor(session.SessionId)), Wait);

        // Opens the toolbar menu and picks the preset whose label starts with the Persian word for
        // medium.
        await window.Find(".toolbar .menu button").ClickAsync(new());
        window.FindAll(".quality-menu button").First(b => b.TextContent.StartsWith("متوسط")).Click();

        // Half of the 1280×720 canvas.
        window.WaitForAssertion(() => Assert.Contains(FramesFor(session.SessionId), f =>
        {
            // SKCodec reads only the JPEG header, which is enough for the size; the assertion
            // passes once any frame is 640×360.
            using var codec = SKCodec.Create(new MemoryStream(f));
            return codec.Info.Width == 640 && codec.Info.Height == 360;
        }), Wait);
    }

    [Fact]
    public async Task ClosingTheTabEndsTheSession()
    {
        var (host, viewer, session, window, _) = await OpenAsync();
        window.WaitForAssertion(() => Assert.Single(window.FindAll(".tab")), Wait);

        await window.InvokeAsync(() => window.Find(".tab-close").Click());

        window.WaitForAssertion(() => Assert.Empty(window.FindAll(".tab")), Wait);
        Assert.Null(viewer.GetSession(session.SessionId));
        // The host ends its side asynchronously, so its current session is polled for up to about
        // ten seconds.
        for (var i = 0; i < 100 && host.CurrentSession is not null; i++) await Task.Delay(100);
        Assert.Null(host.CurrentSession);
    }

    [Fact]
    public async Task ASessionEndedInTheWindowAfterAnotherStillLeavesIt()
    {
        var (host, viewer, session, window, _) = await OpenAsync();
        window.WaitForAssertion(() => Assert.Single(window.FindAll(".tab")), Wait);
        // After the host disconnects the tab bar empties; the same window must then still take,
        // and lose again, a new session to the same peer.
        await host.DisconnectAsync();
        window.WaitForAssertion(() => Assert.Empty(window.FindAll(".tab")), Wait);

        // The same window opens a new session to the host, as its new-tab dialog does.
        var tabs = _page.Services.GetRequiredService<ViewerTabManager>();
        var windowId = window.Find(".tab-bar").GetAttribute("data-window-id")!;
        // The host's old session is waited out first, up to about ten seconds, so the new session
        // is opened to a host with no current session.
        for (var i = 0; i < 100 && host.CurrentSession is not null; i++) await Task.Delay(100);
        Assert.NotNull(await viewer.CreateSessionAsync(session.PeerId, Password, new Page(), s => tabs.AddTab(windowId, s.SessionId)));
        window.WaitForAssertion(() => Assert.Single(window.FindAll(".tab")), Wait);
        await host.DisconnectAsync();
        window.WaitForAssertion(() => Assert.Empty(window.FindAll(".tab")), Wait);
    }

    [Fact]
    public async Task ASessionEndingInATabNotShownTakesItsTab()
    {
        var (hostA, viewer, _, window, _) = await OpenAsync();
        var sessionB = await AddTabAsync(viewer, window);

        // The first host drops while the second host's tab, added last, is the one in front.
        await hostA.DisconnectAsync();

        // Only the second session's tab may remain, and it must carry the active class.
        window.WaitForAssertion(() => Assert.Equal(sessionB.SessionId, Assert.Single(window.FindAll(".tab")).GetAttribute("data-session-id")), Wait);
        Assert.Contains("active", window.Find(".tab").ClassName);
    }

    [Fact]
    public async Task ATabWhoseLinkWasLostWhileNotShownOffersTheReconnectOnceShown()
    {
        var (_, viewer, sessionA, window, viewerLink) = await OpenAsync();
        await AddTabAsync(viewer, window);
        var lostA = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first session's full-reconnect signal completes the task; the added session's
        // signal is ignored.
        viewer.OnFullReconnectNeeded += (id, _) => { if (id == sessionA.SessionId) lostA.TrySetResult(); };

        // Without the server the hosts end their sides, so neither session has a path left; judging
        // a direct path dead took past Wait once in a loaded run.
        await viewerLink.DisconnectAsync();
        await lostA.Task.WaitAsync(Wait * 3);
        // Bringing the first tab to the front after its link was lost must show the retry text.
        await window.Find($".tab[data-session-id='{sessionA.SessionId}']").ClickAsync(new());

        window.WaitForAssertion(() => Assert.Contains("تلاش دوباره تا", window.Markup), Wait);
    }

    [Fact]
    public async Task ClosingTheWindowEndsItsSessionAndLeavesForHome()
    {
        var (_, viewer, session, window, _) = await OpenAsync();
        var navigation = _page.Services.GetRequiredService<NavigationManager>();
        // Moving away from the base URI first means a return home shows up as Uri equal to
        // BaseUri.
        navigation.NavigateTo("viewer");

        // The last toolbar menu holds the close-window item, which is picked by its Persian label.
        await window.FindAll(".toolbar > .menu").Last().QuerySelector("button")!.ClickAsync(new());
        await window.FindAll(".dropdown button").First(b => b.TextContent.Contains("بستن پنجره")).ClickAsync(new());

        Assert.Equal(navigation.BaseUri, navigation.Uri);
        // The viewer ends the session asynchronously, so GetSession is polled for up to about ten
        // seconds.
        for (var i = 0; i < 100 && viewer.GetSession(session.SessionId) is not null; i++) await Task.Delay(100);
        Assert.Null(viewer.GetSession(session.SessionId));
    }

    [Fact]
    public async Task AToastIsNotClearedByTheTimerOfTheOneBeforeIt()
    {
        var (_, _, session, window, _) = await OpenAsync();
        window.WaitForAssertion(() => Assert.NotEmpty(FramesFor(session.SessionId)), Wait);
        async Task Pick(string preset)
        {
            await window.Find(".toolbar .menu button").ClickAsync(new());
            await window.FindAll(".quality-menu button").First(b => b.TextContent.StartsWith(preset)).ClickAsync(new());
        }

        await Pick("متوسط");
        // The second pick comes about 3 s after the first, so the first toast's 4 s timer fires
        // while the second toast is showing.
        await Task.Delay(3000);
        await Pick("بالا");
        window.WaitForAssertion(() => Assert.StartsWith("کیفیت: بالا", window.Find(".toast").TextContent), Wait);
        // Past the first toast's 4 s: the second one still shows.
        await Task.Delay(1500);
        Assert.StartsWith("کیفیت: بالا", window.Find(".toast").TextContent);
    }

    /// <summary>
    /// Disposing the bUnit context also disposes the rendered window and the services it
    /// registered.
    /// </summary>
    public async ValueTask DisposeAsync() => await _page.DisposeAsync();
}
