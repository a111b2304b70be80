/*
 * Wraps a single P-256 ECDH key. The constructor generates the key and caches its
 * SubjectPublicKeyInfo encoding as lowercase hex. DeriveSharedSecret imports the peer's hex key
 * into a throwaway instance and returns the raw agreement. Dispose releases the private key.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// One P-256 ECDH key pair, used once, then disposed.
///
/// <para>An ephemeral pair per session gives forward secrecy, since the pair exists only
/// for the one handshake.</para>
/// </summary>
public sealed class EphemeralKeyPair : IDisposable
{
    readonly ECDiffieHellman _key;
    /// <summary>
    /// Holds 0 while the key is live and 1 after Dispose. It is swapped atomically, so repeated or
    /// concurrent Dispose calls release the key only once.
    /// </summary>
    int _disposed;

    public EphemeralKeyPair()
    {
        _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        PublicKeyHex = Convert.ToHexString(_key.ExportSubjectPublicKeyInfo()).ToLowerInvariant();
    }

    /// <summary>Safe to send in the clear: it is public by definition.</summary>
    public string PublicKeyHex { get; }

    /// <summary>Derives the raw agreement. Throws <see cref="CryptographicException"/> for a peer
    /// that sent nothing usable.</summary>
    public byte[] DeriveSharedSecret(string peerPublicKeyHex)
    {
        if (string.IsNullOrWhiteSpace(peerPublicKeyHex))
        {
            throw new CryptographicException("Peer did not send an ephemeral public key");
        }

        using var peer = ECDiffieHellman.Create();
        // Text that is not hex throws FormatException from the decode. Bytes that do not form a
        // valid P-256 key throw from the import.
        peer.ImportSubjectPublicKeyInfo(Convert.FromHexString(peerPublicKeyHex), out _);
        return _key.DeriveKeyMaterial(peer.PublicKey);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _key.Dispose();
    }
}
