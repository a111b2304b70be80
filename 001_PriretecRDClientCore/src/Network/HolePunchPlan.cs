namespace Priretec.RD.Client.Core.Network;

public readonly record struct HolePunchPlan(int Rounds, int RoundPeriodMs, int PacketsPerRound, int PacketSpacingMs)
{
    /// Rounds spent against a Hard NAT and the spacing between them.
    public const int HardNatRounds = 6;
    public const int HardNatRoundPeriodMs = 250;

    public static HolePunchPlan For(NatClassification nat, HolePunchSettings settings)
    {
        // Settings below 1 are raised to 1, so every round sends at least one packet with a
        // nonzero gap.
        var packetsPerRound = Math.Max(1, settings.PacketsPerRound);
        var packetSpacingMs = Math.Max(1, settings.PacketSpacingMs);

        // Every other NAT type, including any added later, gets the multi-round plan.
        if (nat.Type is not (NatType.OpenAccess or NatType.FullCone))
            return new HolePunchPlan(HardNatRounds, HardNatRoundPeriodMs, packetsPerRound, packetSpacingMs);

        // OpenAccess and FullCone find each other on the first pass.
        return new HolePunchPlan(1, 0, packetsPerRound, packetSpacingMs);
    }

    public bool IsSingleRound => Rounds <= 1;

    /// <summary>
    /// This is the span from the first to the last round start. The hard-NAT plan gives 5 × 250 =
    /// 1250 ms, and packet time within a round is not counted.
    /// </summary>
    public int TotalMs => Rounds <= 1 ? 0 : (Rounds - 1) * RoundPeriodMs;
}
