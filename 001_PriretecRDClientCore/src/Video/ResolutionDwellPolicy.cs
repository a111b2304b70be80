using System;

namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Pure, side-effect-free rules for accepting a <c>setResolution</c> request.
/// This class owns only the yes/no/when decision, so it can be unit-tested without
/// an FFmpeg encoder.
/// </summary>
public static class ResolutionDwellPolicy
{
    /// <summary>Fixed dwell window in milliseconds.</summary>
    public const int DwellMs = 3000;

    /// <summary>Hysteresis fraction: |W·H change| / current W·H must reach this.</summary>
    public const double Hysteresis = 0.2;

    /// <summary>
    /// Decide what to do with a <c>setResolution</c> request.
    /// </summary>
    /// <param name="appliedW">Currently applied width.</param>
    /// <param name="appliedH">Currently applied height.</param>
    /// <param name="lastAppliedTick">Millisecond tick of the last apply, or 0 when there has
    /// been none.</param>
    /// <param name="nowTick">Current millisecond tick.</param>
    /// <param name="requestedW">Requested width; 0 for "not specified".</param>
    /// <param name="requestedH">Requested height; 0 for "not specified".</param>
    /// <returns>
    /// <see cref="ResolutionRequestDecision.Ignore"/> when the request is degenerate or
    /// below the hysteresis floor; <see cref="ResolutionRequestDecision.Apply"/> when
    /// nothing has been applied yet; otherwise
    /// <see cref="ResolutionRequestDecision.Defer"/> inside the dwell window and
    /// <see cref="ResolutionRequestDecision.Apply"/> outside it.
    /// </returns>
    public static ResolutionRequestDecision Decide(
        int appliedW,
        int appliedH,
        long lastAppliedTick,
        long nowTick,
        int requestedW,
        int requestedH)
    {
        // A missing dimension ignores the whole request, even on first apply.
        if (requestedW <= 0 || requestedH <= 0)
        {
            return ResolutionRequestDecision.Ignore;
        }

        // Nothing applied yet: always apply.
        if (appliedW <= 0 || appliedH <= 0)
        {
            return ResolutionRequestDecision.Apply;
        }

        // Hysteresis first, so tiny jitter never even registers.
        if (!IsMaterial(appliedW, appliedH, requestedW, requestedH))
        {
            // Ignored rather than deferred, so a small change is never retried after the dwell.
            return ResolutionRequestDecision.Ignore;
        }

        var elapsed = nowTick - lastAppliedTick;
        // A tick of 0 means nothing has been applied, so no dwell is enforced. Example: applied at
        // 10000, now 11200, elapsed 1200 < 3000, so Defer.
        if (lastAppliedTick > 0 && elapsed < DwellMs)
        {
            return ResolutionRequestDecision.Defer;
        }

        return ResolutionRequestDecision.Apply;
    }

    /// <summary>
    /// Whether the change amounts to at least
    /// <see cref="Hysteresis"/> of the applied area in either direction.
    /// </summary>
    public static bool IsMaterial(int fromW, int fromH, int toW, int toH)
    {
        if (fromW <= 0 || fromH <= 0)
        {
            return true;
        }

        var fromPixels = (double)fromW * fromH;
        var toPixels = (double)toW * toH;
        if (fromPixels <= 0)
        {
            return true;
        }

        // Example: 1920×1080 to 1600×900 is 2,073,600 to 1,440,000 pixels, delta ≈ 0.306,
        // material. 1920×1080 to 1800×1080 gives 0.0625, ignored.
        var delta = Math.Abs(toPixels - fromPixels) / fromPixels;
        return delta >= Hysteresis;
    }

    /// <summary>
    /// The earliest moment, as a delay in milliseconds from <paramref name="nowTick"/>, at
    /// which a deferred change may be re-evaluated.
    /// </summary>
    public static int DeferUntilMs(long lastAppliedTick, long nowTick)
    {
        if (lastAppliedTick <= 0)
        {
            return 0;
        }

        var remaining = DwellMs - (nowTick - lastAppliedTick);
        // A now earlier than the last apply would give more than DwellMs and is capped at DwellMs.
        // A dwell already over gives 0. Example: 10000 and 11200 give 1800.
        return (int)Math.Clamp(remaining, 0, DwellMs);
    }
}

/// <summary>What the host does with a viewer's resolution request now.</summary>
public enum ResolutionRequestDecision { Ignore, Defer, Apply }
