/*
 * Computes and checks the identity proof exchanged during the handshake. Transcript joins a fixed
 * domain label, both IDs, the nonce and both public keys with '|'. Compute keys HMAC-SHA256 with
 * SHA-256 of the hex-decoded secret and hex-encodes the result. Verify compares two such hex
 * strings in constant time. Host and viewer both pass the host key before the viewer key, so
 * argument order decides whether their proofs agree.
 */
using System;
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Proof-carrying key exchange.
///
/// <para><b>Why this exists.</b> ECDH on its own is anonymous: a path that can rewrite
/// signaling can hand both peers its own ephemeral keys, and each then derives a perfectly
/// strong session with the <i>attacker</i>.</para>
///
/// <para>The proof is an HMAC-SHA256 keyed with the session secret over a transcript that
/// binds both identities, the nonce and <b>both</b> ephemeral public keys. An attacker who
/// re-keys both sides cannot answer it without knowing the session secret.</para>
/// </summary>
public static class KeyExchangeProof
{
    public const string Scheme = "ecdh-p256";

    /// <summary>
    /// Domain separator, distinct from the cipher domain.
    /// </summary>
    const string TranscriptDomain = "Priretec.RD-bind-v2";

    public static byte[] Transcript(string hostId, string viewerId, string nonceHex,
        string hostPublicKeyHex, string viewerPublicKeyHex)
    {
        // Null fields become empty. The field order (host, viewer, nonce, host key, viewer key) is
        // part of the format, so swapping the two keys gives a different HMAC.
        var raw = string.Join('|', TranscriptDomain,
            hostId ?? "", viewerId ?? "", nonceHex ?? "", hostPublicKeyHex ?? "", viewerPublicKeyHex ?? "");
        return System.Text.Encoding.UTF8.GetBytes(raw);
    }

    public static string Compute(string secretHex, string hostId, string viewerId,
        string nonceHex, string hostPublicKeyHex, string viewerPublicKeyHex)
    {
        var key = SecretBytes(secretHex);
        using var hmac = new HMACSHA256(key);
        var proof = hmac.ComputeHash(Transcript(hostId, viewerId, nonceHex, hostPublicKeyHex, viewerPublicKeyHex));
        // The derived HMAC key is wiped as soon as the hash is computed.
        CryptographicOperations.ZeroMemory(key);
        return Convert.ToHexString(proof).ToLowerInvariant();
    }

    /// <summary>
    /// A short, NON-secret identifier of the key a proof was keyed with.
    ///
    /// <para>Lets a rejection log answer "were we even keyed with the same material?"
    /// without printing the key. Returns <c>&lt;invalid-secret&gt;</c> for input that is not
    /// valid hex.</para>
    /// </summary>
    public static string Fingerprint(string secretHex)
    {
        try
        {
            // Returns the first eight hex characters of SHA-256 over the decoded secret, so two
            // log lines can be compared without printing the secret itself.
            return Convert.ToHexString(SHA256.HashData(Convert.FromHexString(secretHex)))
                .ToLowerInvariant().Substring(0, 8);
        }
        catch
        {
            return "<invalid-secret>";
        }
    }

    /// <summary>Constant-time comparison of two hex proofs.</summary>
    public static bool Verify(string expectedHex, string providedHex)
    {
        // Empty input never verifies, not even against another empty value.
        if (string.IsNullOrWhiteSpace(expectedHex) || string.IsNullOrWhiteSpace(providedHex))
        {
            return false;
        }

        byte[] expected, provided;
        try
        {
            expected = Convert.FromHexString(expectedHex);
            provided = Convert.FromHexString(providedHex);
        }
        catch (FormatException)
        {
            return false;
        }

        // FixedTimeEquals also returns false for unequal lengths; the explicit check just exits
        // early on a length mismatch.
        return expected.Length == provided.Length
            && CryptographicOperations.FixedTimeEquals(expected, provided);
    }

    /// <summary>
    /// Both ends must feed the same bytes into the HMAC, or the proofs cannot agree.
    /// <para>The secret is hex-decoded and hashed, so both ends derive the HMAC key the
    /// same way.</para>
    /// </summary>
    static byte[] SecretBytes(string secretHex)
    {
        if (string.IsNullOrWhiteSpace(secretHex))
        {
            throw new CryptographicException("No shared secret is available for the identity proof");
        }
        // Non-hex text throws FormatException. HostKeyExchange.Accept reports that as Malformed
        // and VerifyHostCommit as false.
        return SHA256.HashData(Convert.FromHexString(secretHex));
    }
}
