using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// TURN passwords, kept out of network-config.json and keyed by the server's id. Like the host password in
/// <see cref="Session.HostIdentity"/>, a password is only ever written as a DPAPI blob: where the OS offers no
/// DPAPI (anything but Windows) nothing is stored and saving says so.
/// </summary>
public static class TurnCredentialStore
{
    /// <summary>Protect and Unprotect must use the same entropy.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Priretec.RD-turn-password-v1:");

    static readonly object Gate = new();

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priretec.RD", "turn-credentials.json");

    public static bool HasPassword(string id)
    {
        lock (Gate) return Load().ContainsKey(id);
    }

    public static bool TryGetPassword(string id, out string password)
    {
        password = "";
        lock (Gate)
        {
            if (!OperatingSystem.IsWindows() || !Load().TryGetValue(id, out var blob))
                return false;
            try
            {
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
                password = Encoding.UTF8.GetString(plain);
                CryptographicOperations.ZeroMemory(plain);
                return password.Length > 0;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>An empty password clears the stored one.</summary>
    public static bool TrySavePassword(string id, string password, out string error)
    {
        if (string.IsNullOrEmpty(password))
            return Remove(id, out error);
        if (!OperatingSystem.IsWindows())
        {
            error = "این سیستم‌عامل فروشگاه امن (DPAPI) ندارد؛ رمز ذخیره نمی‌شود.";
            return false;
        }
        lock (Gate)
        {
            try
            {
                var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
                var all = Load();
                all[id] = Convert.ToBase64String(cipher);
                return TryWrite(all, out error);
            }
            catch (CryptographicException ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    public static bool Remove(string id, out string error)
    {
        lock (Gate)
        {
            var all = Load();
            error = "";
            return !all.Remove(id) || TryWrite(all, out error);
        }
    }

    /// <summary>Drops the passwords of servers no longer configured; returns how many went.</summary>
    public static int RemoveUnused(IEnumerable<string> keepIds)
    {
        lock (Gate)
        {
            var all = Load();
            var keep = keepIds.ToHashSet(StringComparer.Ordinal);
            int removed = all.Keys.Where(id => !keep.Contains(id)).ToList().Count(all.Remove);
            return removed > 0 && TryWrite(all, out _) ? removed : 0;
        }
    }

    static Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    static bool TryWrite(Dictionary<string, string> all, out string error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside and moved over, so a reader sees the old file or the new one.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, FilePath, overwrite: true);
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
