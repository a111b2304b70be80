/*
 * Decides whether a loss sample counts as an emergency and how far a bandwidth ceiling may rise
 * per call: decreases apply at once, while increases come in multiplicative steps capped at the
 * target.
 */
using System;

namespace Priretec.RD.Client.Core.Network;

public static class CongestionResponsePolicy
{
    public const double DefaultRecoveryStepRatio = 1.5;

    public static bool IsEmergencyLossSample(double lossRate, double severeLossRate, double? deliveryRatio, double deliveryFloor)
    {
        // A missing delivery ratio counts as below the floor.
        return lossRate >= severeLossRate && (deliveryRatio is not { } ratio || ratio < deliveryFloor);
    }

    public static long RecoveredCeilingBps(long previousCeilingBps, long targetCeilingBps, double stepRatio)
    {
        if (targetCeilingBps <= previousCeilingBps)
        {
            return targetCeilingBps;
        }

        if (previousCeilingBps <= 0)
        {
            return targetCeilingBps;
        }

        var ratio = double.IsFinite(stepRatio) && stepRatio > 1.0 ? stepRatio : DefaultRecoveryStepRatio;
        // E.g. previous 1000 at ratio 1.5 gives 1500, then capped at the target.
        var stepped = (long)Math.Ceiling(previousCeilingBps * ratio);
        if (stepped <= previousCeilingBps)
        {
            stepped = previousCeilingBps + 1L;
        }

        return Math.Min(targetCeilingBps, stepped);
    }
}
