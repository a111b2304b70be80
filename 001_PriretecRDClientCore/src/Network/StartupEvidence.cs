namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// What <see cref="StartupBitratePolicy"/> needs to know about a peer before a transfer
/// starts. A missing observation is expressed by its own nullability instead of a
/// sentinel number.
/// </summary>
public readonly record struct StartupEvidence(
    double? PeerDelivery,
    double? RttMs,
    bool IsDirect);
