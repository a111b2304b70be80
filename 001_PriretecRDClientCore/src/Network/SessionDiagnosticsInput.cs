using System;
using System.Collections.Generic;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Point-in-time observations of one live relay session: which transport is
/// carrying media, its health and reassembly report, and the session identity.
/// </summary>
public sealed record SessionDiagnosticsInput(
    DateTime Utc,
    string SessionId,
    string PeerId,
    LinkProfile Profile,
    string Layer,
    TransportHealth Health,
    ReassemblyReport Reassembly,
    string StartPhases,
    IReadOnlyList<AutoAdjustment> Adjustments)
{
    /// <summary>
    /// The session's negotiation timeline and final disposition, when one
    /// has been recorded.
    /// </summary>
    public IReadOnlyList<string> TransferTimeline { get; init; }
}
