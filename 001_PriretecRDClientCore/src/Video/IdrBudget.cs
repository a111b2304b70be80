using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.Client.Core.Video;

// How many keyframes a keyframe request may ask the host encoder to cut.
public static class IdrBudget
{
    /// <summary>
    /// ReinitBurst returns this only when all four checks pass; each failing check returns 1, so
    /// callers always get 1 or 2.
    /// </summary>
    public const int MaxReinitBurst = 2;

    // Only a direct UDP session with a Good link, no reported transport failure and no keyframe
    // request still outstanding may ask for more than one keyframe.
    public static int ReinitBurst(bool directUdp, ConnectionQuality quality, bool peerReportsTransportFailure, bool idrAlreadyOutstanding)
    {
        if (!directUdp) return 1;
        if (peerReportsTransportFailure) return 1;
        if (quality != ConnectionQuality.Good) return 1;
        if (idrAlreadyOutstanding) return 1;
        return MaxReinitBurst;
    }
}
