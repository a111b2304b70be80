using System;
using System.Security.Cryptography;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Viewer side of the ephemeral key exchange: answers the host's offer with a commitment
/// and checks the host's reply.
/// </summary>
public sealed class ViewerKeyExchange : IDisposable
{
    readonly string _secretHex;
    readonly string _nonceHex;
    readonly string _hostId;
    readonly string _viewerId;
    readonly byte[] _nonce;
    EphemeralKeyPair? _pair;

    public ViewerKeyExchange(string secretHex, string nonceHex, string hostId, string viewerId)
    {
        _secretHex = secretHex ?? "";
        _nonceHex = nonceHex ?? "";
        _hostId = hostId ?? "";
        _viewerId = viewerId ?? "";
        _nonce = Convert.FromHexString(_nonceHex);
    }

    public string PublicKeyHex => _pair?.PublicKeyHex
        ?? throw new InvalidOperationException("No key commitment has been created yet.");
    public TransportEncryption? Encryption { get; private set; }

    /// <summary>Passwordless only: the session secret computed from the shared key.</summary>
    public string? SessionSecretHex { get; private set; }
    public bool HostVerified { get; private set; }
    public bool IsPasswordless => string.IsNullOrWhiteSpace(_secretHex);

    /// <summary>
    /// Creates a fresh key pair, derives the transport key against the host's public key and
    /// returns the commitment carrying the identity proof.
    /// </summary>
    public SignalingMessage.KeyCommit CreateCommit(string targetId, string hostPublicKeyHex)
    {
        _pair?.Dispose();
        var pair = new EphemeralKeyPair();
        _pair = pair;
        var shared = pair.DeriveSharedSecret(hostPublicKeyHex);
        try
        {
            var secret = IsPasswordless ? HostKeyExchange.SessionSecretOf(shared) : _secretHex;
            var proof = KeyExchangeProof.Compute(
                secret, _hostId, _viewerId, _nonceHex, hostPublicKeyHex, pair.PublicKeyHex);
            if (IsPasswordless) SessionSecretHex = secret;
            Encryption?.Dispose();
            Encryption = TransportEncryption.FromEcdh(shared, _nonce, false, "Priretec.RD-e2e-v2");
            return new SignalingMessage.KeyCommit(targetId, pair.PublicKeyHex, proof);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// Checks the host's reply proof; false for anything that does not verify. The host proves over
    /// the two keys in the other order, so the viewer's own proof sent back does not verify.
    /// </summary>
    public bool VerifyHostCommit(SignalingMessage.KeyCommit commit)
    {
        var pair = _pair;
        if (pair is null || Encryption is null) return false;
        try
        {
            var expected = KeyExchangeProof.Compute(
                SessionSecretHex ?? _secretHex, _hostId, _viewerId, _nonceHex, pair.PublicKeyHex, commit.EphemeralPublicKey);
            if (!KeyExchangeProof.Verify(expected, commit.IdentityProof)) return false;
            HostVerified = true;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _pair?.Dispose();
        _pair = null;
    }
}
