/*
 * Holds the rules for picking repair requests in one sweep: how many entries a frame may request,
 * whether a repair can still arrive before its window closes, and the urgency order used to choose
 * among candidates. Every method is pure, apart from Admit sorting the caller's list in place.
 */
namespace Priretec.RD.Client.Core.Network;

public static class UdpRepairSchedule
{
    public readonly record struct Candidate(ushort MessageId, int AgeMs, long WindowMs, int Missing);
    public const int RequestsPerSweep = 8;
    public const int LargeFrameFragments = 128;
    public const int LargeFrameMaxEntries = 32;
    public const int LargeFrameHolePercent = 15;
    public static int MaxEntries(int totalFragments, int missing)
    {
        if (totalFragments < LargeFrameFragments) return RequestsPerSweep;
        if (missing <= 0) return 0;
        // For a 200-fragment frame, 20 missing (10%) gives max(8, min(20, 32)) = 20 entries, while
        // 40 missing (20%) falls back to 8.
        if (missing * 100 > totalFragments * LargeFrameHolePercent) return RequestsPerSweep;
        return Math.Max(RequestsPerSweep, Math.Min(missing, LargeFrameMaxEntries));
    }

    /// <summary>Whether a repair can still be answered before its window closes.
    /// A non-positive window is never answerable; when no timing is measured at all
    /// the repair is admitted.</summary>
    public static bool CanAnswerInTime(int ageMs, long windowMs, double rttMs, double jitterMs)
    {
        if (windowMs <= 0) return false;
        if (!double.IsFinite(rttMs) && !double.IsFinite(jitterMs)) return true; // transport supplies no timing
        // Non-finite or negative timings count as zero; age 50, rtt 80 and jitter 10 need 140 ms.
        var required = Math.Max(0, ageMs) + Measured(rttMs) + Measured(jitterMs);
        return required <= windowMs;
    }

    public static int CompareUrgency(Candidate a, Candidate b)
    {
        var aRemaining = a.WindowMs - a.AgeMs;
        var bRemaining = b.WindowMs - b.AgeMs;
        // Less remaining time sorts first; ties put fewer missing fragments first.
        var byRemaining = aRemaining.CompareTo(bRemaining);
        return byRemaining != 0 ? byRemaining : a.Missing.CompareTo(b.Missing);
    }

    public static int Admit(List<Candidate> candidates, int budget = RequestsPerSweep)
    {
        if (candidates == null || candidates.Count == 0) return 0;
        candidates.Sort(CompareUrgency);
        // The caller takes this many candidates from the front of the now-sorted list.
        return Math.Clamp(budget, 0, candidates.Count);
    }

    private static double Measured(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;
}
