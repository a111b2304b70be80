/*
 * Pairs the host's verdict with either a rejection reason or, on acceptance, the reply commit and
 * transport encryption. Reject fills only the first two.
 */
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Outcome of a key exchange, as the host sees it.
///
/// <para>A malformed commit and a well-formed one carrying a bad proof reach different
/// verdicts.</para>
/// </summary>
public readonly record struct KeyExchangeResult(
    KeyExchangeVerdict Verdict,
    string? Reason,
    SignalingMessage.KeyCommit? Reply,
    TransportEncryption? Encryption)
{
    public bool Accepted => Verdict == KeyExchangeVerdict.Accepted;

    public static KeyExchangeResult Reject(KeyExchangeVerdict verdict, string reason) =>
        new(verdict, reason, null, null);
}
