namespace Priretec.RD.Client.Core.Network;

/// <summary>How many STUN servers the reflexive gather asks at once.</summary>
public static class StunGatherBudget
{
    public const int MaxInFlight = 3;

    /// <summary>New asks that may start now: up to three in flight, never more than are queued.</summary>
    public static int StartsAllowed(int queued, int inFlight) => Math.Max(0, Math.Min(queued, MaxInFlight - inFlight));
}
