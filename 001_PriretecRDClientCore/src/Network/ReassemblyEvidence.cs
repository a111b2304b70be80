using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// PHASE 5 (camera image loss): per-message evidence of how a message was obtained.
///
/// A datagram does not need to arrive whole to reach the application. Large messages
/// are split into fragments, and <see cref="FecDecoder"/> can reconstruct a fragment
/// that never arrived. Evidence that completion required FEC is the difference between
/// a healthy link and genuine corruption.
/// </summary>
public sealed record ReassemblyEvidence(
    int FragmentsExpected,
    int FragmentsReceived,
    double AgeMs,
    bool RecoveredWithFec,
    int MessageId,
    IPEndPoint? Source = null)
{
    /// <summary>True when the message was split into more than one fragment.</summary>
    public bool WasSplit => FragmentsExpected > 1;
}
