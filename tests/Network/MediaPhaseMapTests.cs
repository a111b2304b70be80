using Priretec.RD.Client.Core.Network;
using Xunit;

namespace Priretec.RD.Tests.Network;

public class MediaPhaseMapTests
{
    [Fact]
    public void OnlyAConfirmedFrameShowsAsActive()
    {
        // The status bar turns green on Active alone, so a path that is chosen but has no
        // acknowledged frame must stay in FirstFrameWait, whichever layer carries it.
        Assert.Equal(MediaDisplayPhase.FirstFrameWait, MediaPhaseMap.From(MediaSessionState.WebSocketRelayPendingAck));
        Assert.Equal(MediaDisplayPhase.FirstFrameWait, MediaPhaseMap.From(MediaSessionState.TurnCandidate));
        Assert.Equal(MediaDisplayPhase.Active, MediaPhaseMap.From(MediaSessionState.ServerConfirmed));
        Assert.Equal(MediaDisplayPhase.Negotiating, MediaPhaseMap.From(MediaSessionState.Turn));
        Assert.Equal(MediaDisplayPhase.Unconfirmed, MediaPhaseMap.From(MediaSessionState.SignalingConnected));
        Assert.Equal(MediaDisplayPhase.Unavailable, MediaPhaseMap.From(MediaSessionState.MediaUnavailable));
        Assert.Equal(MediaDisplayPhase.Disconnected, MediaPhaseMap.From(MediaSessionState.SessionDisconnected));
    }
}
