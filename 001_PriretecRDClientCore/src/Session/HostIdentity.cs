using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Priretec.RD.Client.Core.Session;

/// <summary>
/// Persistent host identity (ClientId + password) for unattended-access.
///
/// The legacy schema stored ClientId and plaintext Password together. New
/// files store ClientId plus a DPAPI-wrapped passwordBlob (Windows only).
/// Older plaintext password fields are migrated on read and never emitted again.
///
/// Renewal writes a new id to disk only; callers must
/// re-register the live connection with the returned id before showing it.
/// </summary>
public static class HostIdentity
{
    /// <summary>Domain tag combined with the machine name before SHA-256.</summary>
    private const string DomainTag = "Priretec.RD-host-id-v1:";

    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing this tag makes stored blobs
    /// unreadable, so a new password gets generated.
    /// </summary>
    private const string PasswordEntropyTag = "Priretec.RD-host-password-v1:";

    static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes(PasswordEntropyTag);

    private static readonly object Gate = new();
    private static string? _runPassword;
    private static string? _cached;

    /// <summary>
    /// For tests: when set, the identity file lives here instead of the user
    /// profile. Set back to <c>null</c> to restore the real default location.
    /// </summary>
    public static string? OverrideFilePath { get; set; }

    /// <summary>
    /// An empty override counts as unset.
    /// </summary>
    private static string FilePath =>
        OverrideFilePath is { Length: > 0 } over
            ? over
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Priretec.RD",
                "host-identity.json");

    private static string DirPath => Path.GetDirectoryName(FilePath)!;

    /// <summary>Stable host id for app startup: stored id, or a new one.</summary>
    public static string GetOrCreateId()
    {
        lock (Gate)
        {
            // After the first call the cached id wins, and later edits to the file are not seen.
            if (_cached is not null) return _cached;

            string? id = TryLoad();
            if (string.IsNullOrEmpty(id))
            {
                id = DeriveFromMachineName(null);
                TrySave(id);
            }
            _cached = id;
            return _cached;
        }
    }

    /// <summary>
    /// Force a new ClientId (random unless one is supplied) for privacy reasons.
    /// Persists the id only. Caller must re-register WS with the returned id.
    /// </summary>
    public static string Renew(string? clientId = null)
    {
        string id = string.IsNullOrWhiteSpace(clientId) ? ClientCredentials.GenerateClientId() : clientId!;
        lock (Gate)
        {
            _cached = id;
            TrySave(id);
        }
        return id;
    }

    /// <summary>
    /// Stable host password for app startup, and for WS retries after the same
    /// identity was persisted.
    /// </summary>
    public static string GetOrCreatePassword()
    {
        lock (Gate)
        {
            // Where no blob can be stored (off Windows) the password of this run stands in, so it
            // stays stable across retries and page loads.
            string? password = TryLoadPassword() ?? _runPassword;
            // A missing, undecryptable or invalid stored password is replaced by a fresh one and
            // persisted.
            if (ClientCredentials.IsValidPassword(password))
                return password!;

            string generated = ClientCredentials.GeneratePassword();
            TrySavePassword(generated);
            return generated;
        }
    }

    /// <summary>
    /// Persist a unattended-access password supplied from the
    /// front-end. Keeps the existing ClientId.
    /// </summary>
    public static void SetPassword(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        lock (Gate)
        {
            TrySavePassword(password);
        }
    }

    /// <summary>
    /// Derives a stable 10-digit id from a machine name (the current one by default).
    /// </summary>
    public static string DeriveFromMachineName(string? machineName = null)
    {
        // Trimming and upper-casing make " host-a" and "HOST-A" derive the same id.
        string name = (machineName ?? Environment.MachineName).Trim().ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(DomainTag + name));
        // The first 8 hash bytes modulo 9,000,000,000 give 0..8,999,999,999. Adding 1,000,000,000
        // gives 1,000,000,000..9,999,999,999, so the id always has exactly 10 digits.
        ulong mod = BitConverter.ToUInt64(hash, 0) % 9_000_000_000UL;
        return (1_000_000_000UL + mod).ToString();
    }

    private static string? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            using FileStream fs = File.OpenRead(FilePath);
            // Malformed JSON throws and yields null, so GetOrCreateId derives an id and overwrites
            // the file.
            IdentityFile? f = JsonSerializer.Deserialize<IdentityFile>(fs);
            string? id = f?.ClientId?.Trim();
            return string.IsNullOrEmpty(id) ? null : id;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryLoadPassword()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            IdentityFile? f;
            using (FileStream fs = File.OpenRead(FilePath))
            {
                f = JsonSerializer.Deserialize<IdentityFile>(fs);
            }
            if (f is null)
                return null;

            // A blob takes precedence, and a plaintext Password next to it is ignored.
            if (!string.IsNullOrEmpty(f.PasswordBlob))
            {
                // Off Windows no blob can be read or written; the caller keeps the password of
                // this run instead.
                if (!OperatingSystem.IsWindows())
                    return null;

                try
                {
                    byte[] blob = Convert.FromBase64String(f.PasswordBlob);
                    byte[] plain = ProtectedData.Unprotect(blob, PasswordEntropy, DataProtectionScope.CurrentUser);
                    string pw = Encoding.UTF8.GetString(plain);
                    // Only the byte copy is wiped; the returned string stays in memory.
                    CryptographicOperations.ZeroMemory(plain);
                    return string.IsNullOrWhiteSpace(pw) ? null : pw;
                }
                catch (CryptographicException)
                {
                    return null;
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            // Rewriting stores the password as a blob and drops the plaintext field. If the
            // rewrite fails, the password is still returned and migration is retried on the next
            // read.
            if (!string.IsNullOrWhiteSpace(f.Password))
            {
                string legacyPassword = f.Password;
                // Falls back to the cached or derived id so the migration never writes an empty
                // ClientId.
                string legacyClientId = !string.IsNullOrWhiteSpace(f.ClientId)
                    ? f.ClientId.Trim()
                    : (_cached ?? DeriveFromMachineName());

                try
                {
                    WriteIdentityFile(legacyClientId, legacyPassword);
                }
                catch
                {
                }

                return legacyPassword;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static void TrySavePassword(string password)
    {
        _runPassword = password;
        try
        {
            // Id order is cache, then file, then machine-name derivation. The result is cached so
            // later reads agree.
            string id = _cached ?? TryLoad() ?? DeriveFromMachineName();
            _cached = id;
            WriteIdentityFile(id, password);
        }
        catch
        {
        }
    }

    private static void TrySave(string clientId)
    {
        try
        {
            // Reads the current password first so changing the id keeps it. This also migrates a
            // plaintext file. An unreadable password is dropped from the rewritten file.
            string? password = TryLoadPassword();
            WriteIdentityFile(clientId, password);
        }
        catch
        {
        }
    }

    private static void WriteIdentityFile(string clientId, string? password)
    {
        string? blob = null;
        // Without Windows, or if Protect fails, blob stays null and the field is omitted entirely.
        if (!string.IsNullOrEmpty(password) && OperatingSystem.IsWindows())
        {
            try
            {
                byte[] cipher = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password),
                    PasswordEntropy,
                    DataProtectionScope.CurrentUser);
                blob = Convert.ToBase64String(cipher);
                CryptographicOperations.ZeroMemory(cipher);
            }
            catch (CryptographicException)
            {
                blob = null;
            }
        }

        Directory.CreateDirectory(DirPath);
        var identity = new IdentityFile { ClientId = clientId, PasswordBlob = blob };
        string json = JsonSerializer.Serialize(identity, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        });

        // Writing a temp file and moving it over the target means readers see the old or the new
        // file, never a partial one.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        File.Move(tmp, FilePath, overwrite: true);
    }

    private sealed class IdentityFile
    {
        public string ClientId { get; set; } = "";

        public string? Password { get; set; }

        public string? PasswordBlob { get; set; }
    }
}
