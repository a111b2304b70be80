namespace Priretec.RD.Client.Core.Network;

public static class OneWayRepairEvidence
{
    /// <summary>
    /// True when keepalive misses fell across a strategy switch, or control or
    /// inbound media traffic grew after the request. Without a baseline nothing
    /// is answered. Pure for testing.
    /// </summary>
    public static bool Answered(
        int? missesBefore,
        int? missesAfter,
        long controlBefore,
        long controlAfter,
        long mediaBefore,
        long mediaAfter)
    {
        // With no before-count, even growing counters are not taken as an answer.
        if (missesBefore is null)
            return false;

        // Misses must strictly fall, and an unknown after-count can't answer by itself. Control or
        // media counters must strictly grow; equal counts are no answer.
        if ((missesAfter is int after && after < missesBefore)
            || controlAfter > controlBefore
            || mediaAfter > mediaBefore)
            return true;

        return false;
    }

    /// <summary>Short health-window phrase for the diagnostics status line.</summary>
    public static string Describe(
        int? missesBefore,
        int? missesAfter,
        long controlBefore,
        long controlAfter,
        long mediaBefore,
        long mediaAfter)
    {
        if (missesBefore is null)
            return "no health window has been weighed yet, so there is no baseline";

        var missPhrase = $"keepalive misses {missesBefore}"
            + $"{(missesAfter.HasValue ? $"→{missesAfter.Value}" : "→unknown")}";
        // Deltas are clamped at zero, so a counter that went 10→7 shows +0, not -3.
        var controlDelta = Math.Max(0, controlAfter - controlBefore);
        var mediaDelta = Math.Max(0, mediaAfter - mediaBefore);
        var counters = $"control +{controlDelta}, media +{mediaDelta}";
        return Answered(missesBefore, missesAfter, controlBefore, controlAfter, mediaBefore, mediaAfter)
            ? $"{missPhrase}, {counters}"
            : $"{missPhrase}, {counters} — nothing came back";
    }
}
