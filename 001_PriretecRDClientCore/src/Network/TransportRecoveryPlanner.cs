using System;
using System.Collections.Generic;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// How long to wait between recovery attempts, and when a recovery window is spent.
/// </summary>
public static class TransportRecoveryPlanner
{
    /// <summary>
    /// A NAT that cannot be traversed at all is not worth hammering: the same refusal comes back
    /// every time, and on a box behind a symmetric NAT or a CGNAT each attempt is a few hundred
    /// datagrams toward a host that cannot answer them. The mapping-independent case keeps
    /// its shorter delay: that one is a filter that lifts.
    /// </summary>
    public const int NonTraversableNatFactor = 4;

    /// <summary>
    /// The ladder itself is fixed, so that LadderExhausted is asked against the same list the
    /// standard policy steps through, not one derived from a clamped ceiling.
    /// </summary>
    public static readonly IReadOnlyList<int> BackoffLadderMs = new[] { 5_000, 30_000, 120_000 };

    /// <summary>
    /// The NAT's own word, not "is it CGNAT": a symmetric mapping is a symmetric mapping whatever
    /// wrote it, and a CGNAT with endpoint-independent mapping is not treated as non-traversable.
    /// </summary>
    public static int CauseFactor(NatType nat, bool endpointIndependentMapping) => nat switch
    {
        NatType.Symmetric => NonTraversableNatFactor,
        NatType.Cgnat when !endpointIndependentMapping => NonTraversableNatFactor,
        _ => 1,
    };

    /// <summary>
    /// Math.Clamp throws when BackoffMaxMs is under 1,000, so the ceiling must be at least a
    /// second. With the standard 5,000/120,000 settings, attempts 0, 1 and 2 or more give 5s, 30s
    /// and 120s. With a base of 2,000 and a ceiling of 60,000 the delays run 2s, 4s, 8s and so on,
    /// and attempt 5 (64s) is capped at 60s.
    /// </summary>
    public static int NextDelayMs(RecoverySettings recovery, int attempts, int flappingMultiplier,
        int causeFactor = 1)
    {
        var baseMs = Math.Clamp(recovery.BackoffBaseMs, 1_000, recovery.BackoffMaxMs);

        // Only a delay that IS the ladder unchanged earns the ladder's rungs.
        var standard = baseMs == BackoffLadderMs[0] && recovery.BackoffMaxMs == BackoffLadderMs[^1];

        // The first three attempts keep the sequence this policy always had, so that a deployment
        // which already chose its ceiling sees no change until it actually hits it.
        var raw = standard
            ? BackoffLadderMs[Math.Clamp(attempts, 0, BackoffLadderMs.Count - 1)]
            : (long)baseMs << Math.Min(attempts, 16);
        // The ceiling is applied before the multipliers, so the final wait can go past
        // BackoffMaxMs, e.g. 120,000 × 4 = 480,000 for a non-traversable NAT.
        raw = Math.Min(raw, recovery.BackoffMaxMs);

        // A symmetric-NAT peer is flapping by definition, and its grace window reopens the probe
        // budget on its own schedule — lengthening the wait whenever the window had room again,
        // which is exactly when it wants a rest.
        raw *= Math.Max(1, flappingMultiplier);

        // A cause no amount of retrying will ever answer: a non-traversable NAT sends the same
        // refusal every time, and each attempt is a few hundred probe datagrams toward a host that
        // cannot answer them.
        raw *= Math.Max(1, causeFactor);

        // Narrows back to int by saturating at int.MaxValue instead of wrapping.
        return (int)Math.Min(raw, int.MaxValue);
    }

    /// <summary>
    /// Counts against the fixed three rungs whatever the settings are, so it is true from the
    /// fourth attempt on.
    /// </summary>
    public static bool LadderExhausted(int attempts) => attempts >= BackoffLadderMs.Count;

    /// <summary>
    /// Whether another attempt is allowed, and whether that judgment is time or count.
    ///
    /// Time first: the window has a fixed length, and once it is over the budget belongs to the
    /// next one whether or not it ever ran out. Within the window, an attempt is allowed only while
    /// the attempts made stay under the window's limit.
    /// </summary>
    public static (bool Allowed, bool TimeBased) EvaluateWindow(
        RecoverySettings recovery, long windowAgeMs, int attemptsInWindow)
    {
        // Strictly greater, so a window aged exactly WindowMs still counts attempts. The window is
        // at least 60s, e.g. a 120,000ms ceiling gives 120,000ms, and a 30,000ms one gives
        // 60,000ms.
        if (windowAgeMs > WindowMs(recovery))
            return (true, true);

        // A limit of zero or less still allows one attempt. With a limit of 3, attempts 0–2 are
        // allowed and the fourth is refused.
        return (attemptsInWindow < Math.Max(1, recovery.MaxAttemptsPerWindow), false);
    }

    /// <summary>
    /// How long a recovery window may stay open: at least a minute, and never shorter than the
    /// longest backoff.
    /// </summary>
    public static int WindowMs(RecoverySettings recovery) =>
        Math.Max(60_000, recovery.BackoffMaxMs);
}
