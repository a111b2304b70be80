using System;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The reassembly deadline is derived from what the session measured - the
/// same feedback <see cref="NetworkModel.ClassifyLink"/> consumes - instead
/// of a constant tuned for a machine on a desk.
/// </summary>
public static class ReassemblyWindow
{
    /// <summary>Baseline propagation allowance of <see cref="DeadlineMs"/>: the
    /// lower edge of its jitter-weighted bound.</summary>
    public const int RttBoundFloorMs = 4000;

    /// <summary>Upper edge of <see cref="DeadlineMs"/>'s jitter-weighted
    /// bound.</summary>
    public const int RttBoundCeilingMs = 12000;

    /// <summary>Tail headroom applied to the measured round trip.</summary>
    public const double RttWeight = 4.0;

    /// <summary>
    /// Weight of the measured jitter - a lower factor than the RTT tail
    /// headroom above.
    /// </summary>
    public const double JitterWeight = 2.0;

    /// <summary>Earliest instant a partial frame may be declared lost:
    /// missing bytes still on the wire on an already-measured path are not
    /// evidence of loss, so the window covers the measured time to deliver
    /// them plus the measured latency and its variability.</summary>
    public static long DeadlineMs(
        int fragmentsExpected, int fragmentsReceived, int fragmentBytes,
        double ingressBitsPerSecond, double rttMs, double jitterMs,
        int minMs, int maxMs)
    {
        // The floor is at least 1 ms, and the ceiling never drops below it, even when maxMs is
        // smaller than minMs.
        var floor = Math.Max(1, minMs);
        var ceiling = Math.Max(floor, maxMs);
        var missing = Math.Max(0, fragmentsExpected - Math.Max(0, fragmentsReceived));
        var rtt = Measured(rttMs);
        var jitter = Measured(jitterMs);
        var bandwidth = Measured(ingressBitsPerSecond);
        // Time in ms to receive the missing bytes at the measured rate. For example, 4 missing
        // fragments of 1,200 bytes is 38,400 bits, which takes 38.4 ms at 1,000,000 bps. A
        // bandwidth of 1 or less counts as unmeasured and adds nothing.
        var transfer = missing <= 0 || fragmentBytes <= 0 || bandwidth <= 1
            ? 0
            : missing * (double)fragmentBytes * 8 * 1000 / bandwidth;
        // With an RTT of 100 ms and jitter of 20 ms, 4×100 + 2×20 = 440 is raised to the 4,000 ms
        // edge.
        var measured = Math.Clamp(RttWeight * rtt + JitterWeight * jitter,
            RttBoundFloorMs, RttBoundCeilingMs);
        var deadline = Math.Max(measured, transfer + rtt + jitter);
        // Rounded up and then held to the caller's bounds, so a maxMs below 4,000 still caps the
        // result.
        return Math.Clamp((long)Math.Ceiling(deadline), floor, ceiling);
    }

    /// <summary>A deadline granted once is never shrunk: a partial frame
    /// already given that long cannot have it taken away by a later,
    /// shorter estimate.</summary>
    public static long NeverShorten(long measuredMs, long previouslyGrantedMs)
        => Math.Max(Math.Max(1, measuredMs), Math.Max(0, previouslyGrantedMs));

    /// <summary>
    /// NaN, infinities and negative readings all count as zero.
    /// </summary>
    private static double Measured(double value)
        => double.IsFinite(value) ? Math.Max(0, value) : 0;
}
