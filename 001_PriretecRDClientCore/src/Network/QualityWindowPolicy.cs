namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Decides what the Quality panel shows for its rolling window.
/// </summary>
public static class QualityWindowPolicy
{
    /// <summary>Rate and total for the rolling window.</summary>
    public static (double? LossRate, int MeasuredInWindow) ForWindow(
        bool silent, double measuredLossRate, int measuredMessages)
        => silent ? (null, 0)
        : measuredMessages <= 0 ? (null, 0)
        : (!double.IsFinite(measuredLossRate) || measuredLossRate is < 0 or > 1
            ? null
            : measuredLossRate, measuredMessages);
}
