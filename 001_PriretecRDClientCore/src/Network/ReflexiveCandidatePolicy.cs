using System.Collections.Generic;
using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Whether an observed public mapping may become a reflexive candidate.
/// </summary>
/// <remarks>
/// Agreeing readings keyed by transaction ID verify the mapping; agreeing
/// readings matched only by cookie make it provisional; anything else is
/// refused.
/// </remarks>
public static class ReflexiveCandidatePolicy
{
    public static ReflexiveEvidence Decide(
        IReadOnlyList<IPEndPoint> keyedByTransactionId,
        IReadOnlyList<IPEndPoint> cookieOnly)
    {
        // Transaction-keyed agreement is checked first, so it yields Verified even when the
        // cookie-only readings disagree.
        if (IsStable(keyedByTransactionId))
            return ReflexiveEvidence.Verified;
        if (IsStable(cookieOnly))
            return ReflexiveEvidence.Provisional;
        return ReflexiveEvidence.Refused;
    }

    /// <summary>
    /// Provisional evidence may be cached for reuse, but only Verified is advertisable.
    /// </summary>
    public static bool IsAdvertisable(ReflexiveEvidence evidence)
        => evidence == ReflexiveEvidence.Verified;

    public static bool IsStable(IReadOnlyList<IPEndPoint> readings)
    {
        // An empty list, a null first reading or any null reading is never stable. Readings must
        // match in both address and port.
        if (readings.Count == 0)
            return false;
        var first = readings[0];
        if (first == null)
            return false;
        foreach (var reading in readings)
            if (reading == null || !reading.Equals(first))
                return false;
        return true;
    }
}
