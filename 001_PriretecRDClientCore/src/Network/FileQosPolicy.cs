namespace Priretec.RD.Client.Core.Network;

/// <summary>The share of a link's rate the file class may use.</summary>
public static class FileQosPolicy
{
    /// <summary>A dedicated file link is the file class's alone; a shared one gives it the uplink's file share.</summary>
    public static long FileRateBps(long linkRateBps, bool dedicatedLink = false) =>
        Math.Max(1, dedicatedLink ? linkRateBps : UplinkCapacityPolicy.FileBudgetCap(linkRateBps));
}
