using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Priretec.RD.Client.Core.Session;

// One device we have ever connected to. The password is NOT stored verbatim:
// it's encrypted by the OS (DPAPI / ProtectedData.Protect, CurrentUser scope)
// right here on the client. On Windows, Remember() and Remove() also apply a
// user-only ACL to the file (inheritance removed). ACL is defense-in-depth:
// CurrentUser-DPAPI is the real security boundary; same-user access still
// yields the password.
public sealed class SavedConnection
{
    /// <summary>
    /// PeerId is both the upsert key and the DPAPI entropy input. A stored blob only decrypts under
    /// the exact PeerId it was saved with.
    /// </summary>
    public string PeerId { get; set; } = "";
    // ProtectedData.Protect(...) of the plain password, stored base64. Another
    // Windows user (or a different machine) can't decrypt this -- which also
    // means the password does NOT roam between computers by itself.
    public string EncryptedPassword { get; set; } = "";
    public DateTimeOffset LastConnectedUtc { get; set; }
    /// <summary>
    /// A JSON entry without this property keeps the default of 1.
    /// </summary>
    public int ConnectCount { get; set; } = 1;
    // Optional, user-set display name; null/empty falls back to the Peer ID in
    // the UI. Plain reconnects without a label leave it untouched.
    public string? Label { get; set; }
    /// <summary>
    /// System.Text.Json deserializes through this parameterless constructor.
    /// </summary>
    public SavedConnection() { }
}

/// <summary>
/// Persists connection cards (peer-id + encrypted password) under the current
/// user's local app-data directory. On <b>Windows</b>, writes apply a
/// user-only file ACL (<c>ProtectedData</c> CurrentUser/DPAPI is the real
/// security boundary; the ACL is an extra local hardening layer). No
/// server-side storage of saved passwords.
///
/// <b>Keying/DPAPI:</b> the per-entry DPAPI entropy is a function of
/// <i>Peer ID only</i> (see BuildEntropy). Decryption is tied to the same
/// Windows user profile + DPAPI and the same Peer ID.
///
/// The password protection goes through ProtectedData, which is Windows-only,
/// so on other OSes Remember() stores nothing and DecryptPassword() returns null.
/// </summary>
public static class SavedConnectionStore
{
    /// <summary>
    /// LocalApplicationData does not roam, which matches blobs that only decrypt on this machine.
    /// </summary>
    private static readonly string DirPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Priretec.RD");
    private static readonly string FilePath = Path.Combine(DirPath, "saved-connections.json");
    /// <summary>
    /// This lock orders read-modify-write within this process only. Other processes writing the
    /// file are not coordinated.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Changing this tag changes the entropy, so every existing blob would stop decrypting.
    /// </summary>
    private const string EntropyDomainTag = "Priretec.RD-saved-connection-v1:";

    /// <summary>Raised (on whichever thread the write happened) whenever the saved list changes.</summary>
    public static event Action? Changed;

    public static bool IsSupported => OperatingSystem.IsWindows();

    private sealed class SavedConnectionsDocument
    {
        public int Version { get; set; } = 1;
        public List<SavedConnection> Connections { get; set; } = new();
    }

    /// <summary>
    /// The cleanup here only shapes the returned list. Remember and Remove read the raw file, where
    /// duplicates and over-long ids remain.
    /// </summary>
    public static IReadOnlyList<SavedConnection> Load()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return Array.Empty<SavedConnection>();
                var doc = JsonSerializer.Deserialize<SavedConnectionsDocument>(File.ReadAllText(FilePath));
                // A file holding just JSON null deserializes to a null document.
                if (doc?.Connections == null) return Array.Empty<SavedConnection>();
                // Cheap repair/cleanup: drop entries with no (or an over-long) peer id,
                // and collapse duplicates by peer id, keeping the most
                // recently used one (and its encrypted password).
                return doc.Connections
                    .Where(c => !string.IsNullOrWhiteSpace(c.PeerId) && c.PeerId.Length <= 64)
                    .GroupBy(c => c.PeerId, StringComparer.Ordinal)
                    .Select(g => g.OrderByDescending(c => c.LastConnectedUtc).First())
                    .OrderByDescending(c => c.LastConnectedUtc)
                    .ToList();
            }
            catch
            {
                // Corrupt/unreadable file shouldn't crash the app -- treat as empty.
                return Array.Empty<SavedConnection>();
            }
        }
    }

    /// <summary>
    /// Upsert by PeerId: refresh LastConnectedUtc, bump ConnectCount, and
    /// (re)encrypt + store the password. <see cref="SavedConnection.Label"/> is
    /// only changed when a non-blank label is passed. Returns true on
    /// success (always false on non-Windows, where we refuse to persist a
    /// password we can't protect).
    /// </summary>
    public static bool Remember(string peerId, string password, string? label = null)
    {
        peerId = peerId?.Trim() ?? string.Empty;
        // This limit matches Load's filter, so any id saved here survives loading. Length counts
        // UTF-16 chars.
        if (peerId.Length == 0 || peerId.Length > 64) return false;
        if (!OperatingSystem.IsWindows())
            return false;   // no secure storage here -> never write a plain password to disk

        // Encrypt the plain password with DPAPI (current user) before touching the file.
        string encrypted;
        // Encryption runs before taking Gate, so DPAPI work never holds the lock. A null password
        // is stored as an empty one.
        try { encrypted = Protect(peerId, password ?? string.Empty); }
        catch (CryptographicException) { return false; }

        lock (Gate)
        {
            try
            {
                // A missing or unparseable file yields an empty document, so the write below
                // replaces it with only this entry; a file that cannot be read now throws and is
                // left as it is.
                var doc = LoadDocumentUnsafe();
                // The match is ordinal and case-sensitive: "abc" and "ABC" are separate cards.
                var existing = doc.Connections.FirstOrDefault(c => string.Equals(c.PeerId, peerId, StringComparison.Ordinal));
                if (existing == null)
                {
                    doc.Connections.Add(new SavedConnection
                    {
                        PeerId = peerId,
                        EncryptedPassword = encrypted,
                        LastConnectedUtc = DateTimeOffset.UtcNow,
                        ConnectCount = 1,
                        Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                    });
                }
                else
                {
                    existing.EncryptedPassword = encrypted;
                    existing.LastConnectedUtc = DateTimeOffset.UtcNow;
                    // A stored 0 or negative count is repaired, e.g. 0 becomes 2 and 5 becomes 6.
                    existing.ConnectCount = Math.Max(1, existing.ConnectCount) + 1;
                    // Only overwrite a name the user actually typed; plain reconnects leave it alone.
                    if (!string.IsNullOrWhiteSpace(label)) existing.Label = label.Trim();
                }
                Directory.CreateDirectory(DirPath);
                // The file is written in place, and the ACL is applied only after the write.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(doc));
                if (OperatingSystem.IsWindows()) ApplyRestrictiveAcl(FilePath);
                // Handlers run on the writing thread while Gate is held. If a handler throws, the
                // catch returns false even though the file was written.
                Changed?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool Remove(string peerId)
    {
        lock (Gate)
        {
            try
            {
                var doc = LoadDocumentUnsafe();
                // Unlike Remember, peerId is not trimmed here. Every entry with that exact id is
                // removed.
                var removed = doc.Connections.RemoveAll(c => string.Equals(c.PeerId, peerId, StringComparison.Ordinal)) > 0;
                // Nothing matched: the file is untouched, Changed does not fire, and the call
                // still reports success.
                if (!removed) return true;
                Directory.CreateDirectory(DirPath);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(doc));
                if (OperatingSystem.IsWindows()) ApplyRestrictiveAcl(FilePath);
                Changed?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Decrypt a saved card's password, or null if it can't be recovered (non-Windows, corrupt blob, different machine/account).</summary>
    public static string? DecryptPassword(SavedConnection card)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(card.EncryptedPassword)) return null;
        try
        {
            // The entropy must match Protect's. A different PeerId makes Unprotect throw
            // CryptographicException, which returns null.
            byte[] plain = Unprotect(card.PeerId, card.EncryptedPassword);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Per-entry entropy = domain tag + <b>Peer ID only</b> — not the room,
    /// the server URL, or the wire key format.
    /// </summary>
    private static byte[] BuildEntropy(string peerId) =>
        Encoding.UTF8.GetBytes(EntropyDomainTag + peerId);

    [SupportedOSPlatform("windows")]
    private static string Protect(string peerId, string password)
    {
        byte[] cipher = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), BuildEntropy(peerId), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] Unprotect(string peerId, string blob) =>
        ProtectedData.Unprotect(Convert.FromBase64String(blob), BuildEntropy(peerId), DataProtectionScope.CurrentUser);

    /// <summary>
    /// The caller must hold Gate. A parse error yields an empty document; a read error is thrown
    /// to the caller.
    /// </summary>
    private static SavedConnectionsDocument LoadDocumentUnsafe()
    {
        try
        {
            if (!File.Exists(FilePath)) return new SavedConnectionsDocument();
            return JsonSerializer.Deserialize<SavedConnectionsDocument>(File.ReadAllText(FilePath))
                   ?? new SavedConnectionsDocument();
        }
        catch (JsonException)
        {
            return new SavedConnectionsDocument();
        }
    }

    /// <summary>Best-effort, Windows-only: inheritance removed, explicit rules dropped, a single full-control rule for the current user.</summary>
    [SupportedOSPlatform("windows")]
    private static void ApplyRestrictiveAcl(string filePath)
    {
        try
        {
            var user = WindowsIdentity.GetCurrent().User;
            if (user == null) return;
            var fi = new FileInfo(filePath);
            var ac = fi.GetAccessControl();
            // Turns on inheritance protection without copying inherited rules, so only explicit
            // rules remain for the loop to drop.
            ac.SetAccessRuleProtection(true, false);
            foreach (FileSystemAccessRule r in ac.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                ac.RemoveAccessRule(r);
            ac.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, InheritanceFlags.None,
                PropagationFlags.None, AccessControlType.Allow));
            // If this throws, the catch leaves the file with its previous ACL.
            fi.SetAccessControl(ac);
        }
        catch
        {
            // best effort: ACL may not be supported; data remains DPAPI-protected
        }
    }
}
