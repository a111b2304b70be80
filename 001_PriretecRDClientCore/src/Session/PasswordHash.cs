using System.Security.Cryptography;
using System.Text;
using Blake3;

namespace Priretec.RD.Client.Core.Session;

/// <summary>
/// Builds the domain-separated credential sent as the password hash:
/// BLAKE3(domain_tag || client_id || 0x00 || plaintext), lowercase hex.
/// Deliberately NOT a password KDF: it is not resistant to offline guessing
/// of retained hashes.
/// </summary>
public static class PasswordHash
{
    /// <summary>
    /// The tag ends in a NUL so it stays apart from the client id. Compute and
    /// ValidateStoredCredential must build the same byte layout.
    /// </summary>
    private const string DomainTag = "Priretec.RD-v1\0";

    public static string Compute(string clientId, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        // A null clientId concatenates as empty, so it hashes the same as "".
        var input = Encoding.UTF8.GetBytes(DomainTag + clientId + "\0" + password);
        // Blake3's default output is 32 bytes, giving 64 hex characters. ToHexString emits
        // uppercase, hence the lowercasing.
        return Convert.ToHexString(Hasher.Hash(input).AsSpan()).ToLowerInvariant();
    }

    /// <summary>
    /// Rejects a stored credential that is not a 32-byte hex hash, or that is
    /// the hash of an empty password for this client id. The comparison is
    /// constant-time, but this is not server-side host-password verification.
    /// </summary>
    public static void ValidateStoredCredential(string clientId, string passwordHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passwordHash);
        // FromHexString throws FormatException on odd length or non-hex characters.
        var actual = Convert.FromHexString(passwordHash);
        if (actual.Length != 32) throw new ArgumentException("Invalid stored password hash", nameof(passwordHash));

        // This is the hash of an empty password under the same layout. Compute rejects blank
        // passwords, so such a value never comes from it.
        var empty = Hasher.Hash(Encoding.UTF8.GetBytes(DomainTag + clientId + "\0"));
        if (CryptographicOperations.FixedTimeEquals(actual, empty.AsSpan()))
            throw new ArgumentException("A passwordless saved credential cannot be reused; set a new host password", nameof(passwordHash));
    }
}
