using Priretec.RD.Client.Core.Network;
using Xunit;

namespace Priretec.RD.Tests.Network;

public class NetworkAdvisorTests
{
    [Fact]
    public void AWeakRelayedLinkGetsRecommendationsThatTheSuggestionApplies()
    {
        // A slow relay with late keep-alive answers: the bitrate cap is above what the link carries
        // and the reply window is shorter than four round trips.
        var weak = new NetworkObservation
        {
            HasSession = true, IsDirectUdp = false, Transport = "relay", ControlAlive = true, UdpValidated = true,
            RttMs = 1_000, ConsecutiveKeepaliveMisses = 2, KeepaliveTimeoutMs = 3_000,
            RelayThroughputBps = 1_000_000, LinkBitrateBps = 8_000_000,
        };

        var codes = NetworkAdvisor.Advise(weak).Select(r => r.Code).ToList();
        Assert.Contains("BITRATE_TOO_HIGH", codes);
        Assert.Contains("KEEPALIVE_TOO_AGGRESSIVE", codes);

        var suggested = NetworkAdvisor.SuggestConfiguration(weak, NetworkConfiguration.CreateDefault(), out var applied);
        Assert.Equal(2, applied.Count);
        Assert.Equal(800_000, suggested!.Video.MaxBitrateBps);
        Assert.Equal(6_000, suggested.KeepAlive.ResponseTimeoutMs);
    }
}
