using System;
using System.Security.Cryptography;
using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Host side of the ephemeral key exchange.
///
/// <para>A derivation failure and a proof rejection reach different verdicts, so the caller
/// can tell a malformed commit from a well-formed impostor.</para>
/// </summary>
public sealed class HostKeyExchange : IDisposable
{
    readonly string _secretHex;
    readonly string _nonceHex;
    readonly string _hostId;
    readonly string _viewerId;
    readonly Microsoft.Extensions.Logging.ILogger? _logger;
    EphemeralKeyPair? _pair;

    public HostKeyExchange(string secretHex, string nonceHex, string hostId, string viewerId,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _secretHex = secretHex ?? "";
        _nonceHex = nonceHex ?? "";
        _hostId = hostId ?? "";
        _viewerId = viewerId ?? "";
        _logger = logger;
    }

    public string PublicKeyHex => _pair?.PublicKeyHex
        ?? throw new InvalidOperationException("No key offer has been created yet.");
    public TransportEncryption? Encryption { get; private set; }
    public bool IsCompleted { get; private set; }

    /// <summary>
    /// With no credential supplied the proof is keyed with a value derived from the shared
    /// key, which also binds the viewer's own ephemeral key.
    /// </summary>
    public bool IsPasswordless => string.IsNullOrWhiteSpace(_secretHex);

    /// <summary>
    /// Passwordless only: the session secret computed from the shared key. Host and viewer
    /// derive it independently.
    /// </summary>
    public string? SessionSecretHex { get; private set; }

    internal static string SessionSecretOf(byte[] shared) =>
        Convert.ToHexString(SHA256.HashData(shared)).ToLowerInvariant();

    /// <summary>
    /// Key claims carried in <see cref="SignalingMessage.RelayReady"/>: the ephemeral key is
    /// offered alongside the legacy wire key.
    /// </summary>
    public SignalingMessage.RelayReady CreateOffer(string targetId, string legacyWireKey = null)
    {
        _pair?.Dispose();
        _pair = new EphemeralKeyPair();
        IsCompleted = false;
        return new SignalingMessage.RelayReady(
            targetId, _nonceHex, legacyWireKey, KeyExchangeProof.Scheme, _pair.PublicKeyHex);
    }

    /// <summary>
    /// Validates a viewer's commitment and, when it holds, derives the transport key.
    ///
    /// <para>A commit whose bytes are not a valid point throws out of
    /// <see cref="EphemeralKeyPair.DeriveSharedSecret"/>. That is <b>not</b> a proof
    /// rejection, so it gets its own verdict.</para>
    /// </summary>
    public KeyExchangeResult Accept(SignalingMessage.KeyCommit commit, string targetId)
    {
        var pair = _pair;
        if (pair is null)
        {
            return KeyExchangeResult.Reject(KeyExchangeVerdict.NoPendingExchange,
                "no key offer is pending for this session");
        }
        if (IsCompleted)
        {
            return KeyExchangeResult.Reject(KeyExchangeVerdict.NoPendingExchange,
                "this exchange has already completed");
        }
        if (string.IsNullOrWhiteSpace(commit.EphemeralPublicKey) || string.IsNullOrWhiteSpace(commit.IdentityProof))
        {
            return KeyExchangeResult.Reject(KeyExchangeVerdict.Malformed,
                "the commitment is missing its key or its proof");
        }

        var hostKey = pair.PublicKeyHex;
        byte[]? shared = null;
        string expected;
        string secret;
        try
        {
            secret = _secretHex;
            if (IsPasswordless)
            {
                // Derived here first: the session key — and through it the proof — is a
                // function of the shared key, which needs the viewer's key.
                shared = pair.DeriveSharedSecret(commit.EphemeralPublicKey);
                secret = SessionSecretOf(shared);
            }
            expected = KeyExchangeProof.Compute(
                secret, _hostId, _viewerId, _nonceHex, hostKey, commit.EphemeralPublicKey);
        }
        catch (Exception e)
        {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            _logger?.LogWarning(e, "[P2P] Key exchange could not compute the identity proof");
            return KeyExchangeResult.Reject(KeyExchangeVerdict.Malformed, e.Message);
        }
        if (!KeyExchangeProof.Verify(expected, commit.IdentityProof))
        {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            _logger?.LogWarning(
                "[P2P] Key exchange rejected: identity proof did not match this session. expected={Expected} " +
                "received={Received} hostId={HostId} viewerId={ViewerId} nonce={Nonce} hostKey={HostKey} " +
                "viewerKey={ViewerKey} proofKeyFp={ProofKeyFp} scheme={Scheme}",
                KeyExchangeProof.Fingerprint(expected), commit.IdentityProof, _hostId, _viewerId, _nonceHex,
                hostKey, commit.EphemeralPublicKey,
                KeyExchangeProof.Fingerprint(secret), KeyExchangeProof.Scheme);
            return KeyExchangeResult.Reject(KeyExchangeVerdict.ProofRejected,
                "identity proof did not match this session");
        }

        try
        {
            shared ??= pair.DeriveSharedSecret(commit.EphemeralPublicKey);
            if (IsPasswordless) SessionSecretHex = SessionSecretOf(shared);
            Encryption = TransportEncryption.FromEcdh(shared, Convert.FromHexString(_nonceHex), true, "Priretec.RD-e2e-v2");
            CryptographicOperations.ZeroMemory(shared);
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "[P2P] Key exchange failed while deriving the transport key");
            return KeyExchangeResult.Reject(KeyExchangeVerdict.Malformed, e.Message);
        }

        IsCompleted = true;
        pair.Dispose();
        _pair = null; // The private key is not retained beyond the agreement.
        // The reply proves over the two keys in the other order: the viewer's own proof sent back
        // would not verify as the host's.
        return new KeyExchangeResult(
            KeyExchangeVerdict.Accepted, null,
            new SignalingMessage.KeyCommit(targetId, hostKey, KeyExchangeProof.Compute(
                secret, _hostId, _viewerId, _nonceHex, commit.EphemeralPublicKey, hostKey)), Encryption);
    }

    public void Dispose()
    {
        _pair?.Dispose();
        _pair = null;
    }
}
