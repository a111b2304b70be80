namespace Priretec.RD.App.Services;

using Priretec.RD.Client.Core.Network;

/// <summary>
/// One-snapshot diagnostic: current network observation, recommendations and a suggested configuration.
/// </summary>
public sealed record NetworkDiagnosticReport
{
    public DateTime Utc { get; init; }
    public NetworkObservation Observation { get; init; } = new();
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<NetworkRecommendation> Recommendations { get; init; } = [];
    /// <summary>
    /// Stays null unless the creator sets it; default! only silences the nullable warning.
    /// </summary>
    public NetworkConfiguration Suggested { get; init; } = default!;
    public IReadOnlyList<string> AppliedNotes { get; init; } = [];
}
