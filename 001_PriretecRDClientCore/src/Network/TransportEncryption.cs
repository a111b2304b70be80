using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// End-to-end sealing with the keys a key exchange yields. HKDF-SHA256 over the shared secret (salted with the
/// session nonce) gives one AES-GCM key per direction, so neither side can be fed its own messages back.
/// A sealed blob is <c>sequence(8) + ciphertext + tag(16)</c>; the sequence is the GCM nonce and is never reused,
/// and the receiver keeps a window of the sequences it has opened so a replayed blob is dropped.
/// </summary>
public sealed class TransportEncryption : IDisposable
{
    const int SequenceSize = 8;
    const int TagSize = 16;
    const int ReplayWindow = 64;

    readonly AesGcm _seal;
    readonly AesGcm _open;
    long _sendSequence;
    ulong _highestOpened;
    ulong _openedMask;

    TransportEncryption(byte[] sealKey, byte[] openKey)
    {
        _seal = new AesGcm(sealKey, TagSize);
        _open = new AesGcm(openKey, TagSize);
    }

    /// <summary>The host seals with the first derived key and opens with the second; the viewer the other way.</summary>
    public static TransportEncryption FromEcdh(byte[] shared, byte[] nonce, bool isHost, string info)
    {
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, nonce, System.Text.Encoding.UTF8.GetBytes(info));
        try
        {
            var (hostKey, viewerKey) = (keys[..32], keys[32..]);
            return isHost ? new TransportEncryption(hostKey, viewerKey) : new TransportEncryption(viewerKey, hostKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keys);
        }
    }

    public byte[] Encrypt(byte[] data, int offset, int count)
    {
        var blob = new byte[SequenceSize + count + TagSize];
        BinaryPrimitives.WriteInt64BigEndian(blob, Interlocked.Increment(ref _sendSequence));
        lock (_seal)
            _seal.Encrypt(Nonce(blob), data.AsSpan(offset, count), blob.AsSpan(SequenceSize, count),
                blob.AsSpan(SequenceSize + count, TagSize), blob.AsSpan(0, SequenceSize));
        return blob;
    }

    /// <summary>
    /// Opens a sealed blob. Null (with <paramref name="replayed"/> set) for a sequence already opened or too old
    /// for the window; a blob that does not authenticate throws <see cref="CryptographicException"/>.
    /// </summary>
    public byte[]? Decrypt(byte[] data, int offset, int count, out bool replayed)
    {
        replayed = false;
        if (count < SequenceSize + TagSize)
            throw new CryptographicException("sealed blob shorter than its sequence and tag");
        var blob = data.AsSpan(offset, count);
        var plain = new byte[count - SequenceSize - TagSize];
        lock (_open)
        {
            // Authenticated first, so a forged sequence number can never move the window.
            _open.Decrypt(Nonce(blob), blob.Slice(SequenceSize, plain.Length), blob[^TagSize..], plain, blob[..SequenceSize]);
            var sequence = BinaryPrimitives.ReadUInt64BigEndian(blob);
            if (sequence > _highestOpened)
            {
                var shift = sequence - _highestOpened;
                _openedMask = shift >= ReplayWindow ? 1UL : (_openedMask << (int)shift) | 1UL;
                _highestOpened = sequence;
                return plain;
            }
            var age = _highestOpened - sequence;
            if (age >= ReplayWindow || (_openedMask & (1UL << (int)age)) != 0)
            {
                replayed = true;
                return null;
            }
            _openedMask |= 1UL << (int)age;
            return plain;
        }
    }

    static byte[] Nonce(ReadOnlySpan<byte> blob)
    {
        var nonce = new byte[12];
        blob[..SequenceSize].CopyTo(nonce.AsSpan(4));
        return nonce;
    }

    public void Dispose()
    {
        _seal.Dispose();
        _open.Dispose();
    }
}
