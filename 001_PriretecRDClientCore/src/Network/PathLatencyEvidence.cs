namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// A path's raw latency observation, kept separate from its score.
///
/// <para>These are <b>evidence, not ranking</b>: the last RTT, the jitter, the jitter
/// sample, and whether they came from a probe.</para>
/// </summary>
public readonly record struct PathLatencyEvidence(
    double? RttMs,
    double? JitterMs,
    double? JitterSampleMs,
    bool FromProbe)
{
    /// <summary>Evidence when nothing was measured — a path we never probed.</summary>
    public static readonly PathLatencyEvidence None = new(null, null, null, FromProbe: false);
}
