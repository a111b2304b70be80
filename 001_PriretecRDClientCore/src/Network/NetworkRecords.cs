using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>One change the automatic optimizer made, kept for the tuning history and reports.</summary>
public sealed record AutoAdjustment(DateTime Utc, string Parameter, string From, string To, string Reason);

/// <summary>The selected network's own measurements that AdaptiveFecController turns into a FEC scale.</summary>
public readonly record struct FecEvidence(double? LossRate, double? PeerDeliveryRatio, bool Congested);

/// <summary>One accepted media-state move, or a refused one with Accepted false.</summary>
public sealed record MediaTransition(MediaSessionState From, MediaSessionState To, string Reason, bool Accepted, DateTimeOffset AtUtc);

/// <summary>The reflexive address one STUN server reported.</summary>
public sealed record NatMapping(string Server, IPEndPoint? Reflexive);

/// <summary>What NatClassifier judges from: the bound address and each server's mapping.</summary>
public sealed record NatEvidence(IPEndPoint? LocalEndPoint, IReadOnlyList<NatMapping>? Mappings);

/// <summary>NatClassifier's verdict; Responders counts the STUN servers that answered.</summary>
public sealed record NatClassification(NatType Type, string Reason, bool EndpointIndependentMapping, int Responders)
{
    public static readonly NatClassification Unknown = new(NatType.Unknown, "not classified yet", false, 0);
}

/// <summary>One STUN/TURN datagram taken off the shared UDP socket.</summary>
public readonly record struct StunResponse(byte[] Buffer, int Length, IPEndPoint Source)
{
    public ushort MessageType => UdpWireProtocol.ReadUInt16(Buffer, 0);
}

/// <summary>
/// Shape of the XOR parity matrix for one message. Row parity is always computed because
/// column parity indices follow the row slots; EmitRows/EmitCols say which are sent.
/// </summary>
public readonly record struct FecMatrix(int Rows, int Cols, bool EmitRows, bool EmitCols)
{
    public static FecMatrix None => default;

    public bool IsEmpty => Rows <= 0 || Cols <= 0;

    public int Parity => IsEmpty ? 0 : (EmitRows ? Rows : 0) + (EmitCols ? Cols : 0);

    public override string ToString() =>
        IsEmpty ? "none" : $"{Rows}x{Cols}{(EmitRows ? " rows" : "")}{(EmitCols ? " cols" : "")}";
}

/// <summary>Port mapping through the gateway's NAT-PMP service.</summary>
public interface INatPmpPortMapper
{
    Task<NatPmpMapping?> MapAsync(int internalPort, IPAddress gateway, CancellationToken ct = default);
    Task ReleaseAsync(NatPmpMapping mapping, CancellationToken ct = default);
}
