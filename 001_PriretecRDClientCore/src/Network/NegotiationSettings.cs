/*
 * Holds client negotiation timeouts in milliseconds, each with min and max constants. Callers read
 * the raw values through the accessor methods, which clamp them into range. For BehindCgnat or
 * Unknown NAT types, the direct budget is first scaled by HardNatBudgetPercent.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>Client-side negotiation timing settings.</summary>
public sealed record NegotiationSettings
{
    public const int MinDirectBudgetMs = 1_000;
    public const int MaxDirectBudgetMs = 20_000;
    public const int MinTurnBudgetMs = 500;
    public const int MaxTurnBudgetMs = 20_000;
    public const int MinCandidateWaitMs = 500;
    public const int MaxCandidateWaitMs = 15_000;

    public int DirectBudgetMs { get; set; } = 5_000;

    public int TurnBudgetMs { get; set; } = 3_000;

    public int RemoteCandidateWaitMs { get; set; } = 4_000;

    public int HardNatBudgetPercent { get; set; } = 200;

    /// <summary>
    /// With the defaults, a hard NAT gets 5000 * 200 / 100 = 10000 ms, while a 15000 ms budget
    /// would scale to 30000 and clamp to 20000.
    /// </summary>
    public int DirectBudgetFor(NatClassification nat) =>
        nat.Type is NatType.BehindCgnat or NatType.Unknown
            ? ClampBudget(DirectBudgetMs * HardNatBudgetPercent / 100)
            : ClampBudget(DirectBudgetMs);

    public int ClampTurnBudget() =>
        Clamp(TurnBudgetMs, MinTurnBudgetMs, MaxTurnBudgetMs);

    public int ClampRemoteWait() =>
        Clamp(RemoteCandidateWaitMs, MinCandidateWaitMs, MaxCandidateWaitMs);

    private static int ClampBudget(int value) =>
        Clamp(value, MinDirectBudgetMs, MaxDirectBudgetMs);

    private static int Clamp(int value, int min, int max) =>
        value < min ? min : value > max ? max : value;
}
