using System.Text.Json;

namespace Priretec.RD.Client.Core.Session;

/// <summary>
/// The host's registration kept on disk so that the next start comes back under the same ID and
/// password hash (and knows which peer and server it had), without a new password.
/// </summary>
public static class ReconnectCredentials
{
    public sealed record ReconnectResult(string ClientId, string PasswordHash, string PeerId, string ServerUrl);

    /// <summary>For tests: when set, the file lives here instead of the user profile.</summary>
    public static string? OverrideFilePath { get; set; }

    private static string FilePath => OverrideFilePath is { Length: > 0 } path
        ? path
        // Create: on a fresh profile the folder may not exist yet, and an empty path would put
        // the file in the working directory.
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Priretec.RD", "reconnect.json");

    public static void Save(string clientId, string passwordHash, string peerId, string serverUrl)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new ReconnectResult(clientId, passwordHash, peerId, serverUrl)));
    }

    /// <summary>Null when nothing is saved or the file is unreadable or incomplete.</summary>
    public static ReconnectResult? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonSerializer.Deserialize<ReconnectResult>(File.ReadAllText(FilePath));
            return saved is { ClientId.Length: > 0, PasswordHash.Length: > 0 } ? saved : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
