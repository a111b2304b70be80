/*
 * Feeds one ConnectionQualityMonitor two windows in a row and checks that it keeps state between
 * them: a lossy window grades the path poor and degrading, and a later silent window fails it
 * while leaving the smoothed loss at its earlier value.
 */
using Priretec.RD.Client.Core.Network;
using Xunit;

namespace Priretec.RD.Tests.Network;

public class ConnectionQualityMonitorTests
{
    [Fact]
    public void LossOverTheUnstableLineIsPoorAndASilentWindowFailsWithoutCountingAsLoss()
    {
        var monitor = new ConnectionQualityMonitor(new FallbackSettings());

        // 0.3 loss over ten messages, with a 20 ms round trip and only 100 ms of silence, leaves
        // loss as the dominant signal.
        monitor.Observe(new QualityInput { LossRate = 0.3, MessageCount = 10, RttMs = 20, InboundSilenceMs = 100 });
        Assert.Equal((ConnectionQuality.Poor, PathHealth.Degrading, "loss"),
            (monitor.Snapshot!.Quality, monitor.Health, monitor.Snapshot.DominantSignal));

        // A silent window measures nothing: the path fails, and its loss reading stays what was measured.
        monitor.Observe(new QualityInput { LossRate = 1, MessageCount = 10, InboundSilenceMs = 60_000 });
        Assert.Equal((PathHealth.Failed, 0.3), (monitor.Health, monitor.Snapshot!.SmoothedLossRate));
    }
}
