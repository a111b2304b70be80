/*
 * Exercises CollaborationSessionManager against the shared signalling-server fixture. Each test
 * connects managers over the fixture's WebSocket URL, lets one create a room and the others join
 * by its code, then checks each manager's State and the events it raises. Next turns a one-shot
 * event into a task with a ten-second limit, so a missing event fails the test by timeout instead
 * of hanging it. Every wait is subscribed before the action that triggers it, because an event
 * raised before subscription would be missed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Priretec.RD.App.Services;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Tests.Signaling;
using Xunit;

namespace Priretec.RD.Tests.App;

public class CollaborationTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    /// <summary>
    /// Connects the manager before returning it. A new Page is used as its JS runtime unless the
    /// caller passes one, which lets a test keep that Page and read its Frame afterwards.
    /// </summary>
    private async Task<CollaborationSessionManager> ConnectedAsync(IJSRuntime? js = null)
    {
        var manager = new CollaborationSessionManager(server.WsUrl, js ?? new Page(), NullLoggerFactory.Instance);
        await manager.ConnectAsync();
        return manager;
    }

    /// <summary>
    /// The handler completes the task with the first event argument, and TrySetResult ignores later
    /// ones. RunContinuationsAsynchronously keeps the awaiting test from running inline on the
    /// thread that raises the event.
    /// </summary>
    private static Task<T> Next<T>(Action<EventHandler<T>> subscribe)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) => next.TrySetResult(e));
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Ana opens a room, Bahram joins it with its code.</summary>
    private async Task<(CollaborationSessionManager Ana, CollaborationSessionManager Bahram)> RoomOfTwoAsync(IJSRuntime? bahramsPage = null)
    {
        var ana = await ConnectedAsync();
        await ana.CreateSessionAsync("Ana", "team");
        var bahram = await ConnectedAsync(bahramsPage);
        // The creator's ParticipantJoined is watched before the join is sent, so the pair is
        // returned only once the creator has seen the joiner.
        var seen = Next<ParticipantInfo>(h => ana.ParticipantJoined += h);
        await bahram.JoinSessionAsync(ana.State.SessionCode!, "Bahram");
        await seen;
        return (ana, bahram);
    }

    [Fact]
    public async Task TwoMembersOfOneRoomSeeEachOther()
    {
        var (ana, bahram) = await RoomOfTwoAsync();

        // Room codes are exactly six decimal digits, and the joiner learns the room name given at
        // creation.
        Assert.Matches("^[0-9]{6}$", ana.State.SessionCode);
        Assert.Equal("team", bahram.State.SessionName);
        foreach (var m in new[] { ana, bahram })
            Assert.Equal(new[] { "Ana", "Bahram" }, m.State.Participants.Select(p => p.DisplayName));
        // Participants are listed in joining order with the creator first, under the id the
        // creator's manager holds as its own.
        Assert.Equal(ana.State.MyClientId, bahram.State.Participants[0].Id);
    }

    [Fact]
    public async Task ASharersFrameReachesTheOtherAndIsDrawnOnItsCanvas()
    {
        var page = new Page();
        var (ana, bahram) = await RoomOfTwoAsync(page);
        // Her tile first, then her first frame.
        var events = 0;
        var framed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The count makes the task wait for the second event rather than the first, so an actual
        // frame must have arrived.
        bahram.PeerVideoReady += (_, id) => { if (++events == 2) framed.TrySetResult(id); };

        Assert.True(await ana.StartScreenShareAsync());

        Assert.Equal(ana.State.MyClientId, await framed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(ana.State.MyClientId, Assert.Single(bahram.State.SharingParticipants).Id);
        Assert.True(await bahram.RenderPeerToCanvasAsync(ana.State.MyClientId!, "grid-canvas-" + ana.State.MyClientId));
        // The captured frame must begin with the JPEG start-of-image marker FF D8.
        Assert.Equal([0xFF, 0xD8], (await page.Frame.Task.WaitAsync(TimeSpan.FromSeconds(10)))[..2]);

        // Stopping the share raises PeerVideoReady once more, which gives the test a point to wait
        // for before checking the sharer list.
        var stopped = Next<string>(h => bahram.PeerVideoReady += h);
        await ana.StopScreenShareAsync();
        await stopped;
        Assert.Empty(bahram.State.SharingParticipants);
        // Once nobody is sharing, rendering that peer to a canvas reports false instead of
        // drawing.
        Assert.False(await bahram.RenderPeerToCanvasAsync(ana.State.MyClientId!, "grid-canvas-" + ana.State.MyClientId));
    }

    [Fact]
    public async Task AnUnknownCodeIsRefusedWithTheServersReason()
    {
        var bahram = await ConnectedAsync();

        // A code the server does not hold makes JoinSessionAsync throw with the server's reason
        // text, and the manager keeps no session code.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => bahram.JoinSessionAsync("abcdef", "Bahram"));

        Assert.Equal("session code not found", refused.Message);
        Assert.Null(bahram.State.SessionCode);
    }

    [Fact]
    public async Task LeavingRemovesTheParticipantFromTheOthersList()
    {
        var (ana, bahram) = await RoomOfTwoAsync();
        var left = Next<ParticipantInfo>(h => ana.ParticipantLeft += h);

        // Leaving comes before disposing, so the server can announce the departure; the creator is
        // left with only itself in its list.
        await bahram.LeaveSessionAsync();
        await bahram.DisposeAsync();

        Assert.Equal("Bahram", (await left).DisplayName);
        Assert.Equal("Ana", Assert.Single(ana.State.Participants).DisplayName);
    }
}
