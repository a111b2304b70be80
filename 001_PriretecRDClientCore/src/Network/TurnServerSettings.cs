/*
 * Describes one TURN relay entry, including the results of its last test, and derives a credential
 * expiry from the username.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>One configured TURN relay peer.</summary>
public sealed record TurnServerSettings
{
    public string Id { get; set; } = "";

    public bool Enabled { get; set; } = true;

    public string Name { get; set; } = "";

    public string Uri { get; set; } = "";

    public string Username { get; set; } = "";

    public TurnTransportKind Transport { get; set; } = TurnTransportKind.Udp;

    public int Priority { get; set; } = 100;

    public int ConnectionTimeoutMs { get; set; } = 5_000;

    public int AllocationTimeoutMs { get; set; } = 8_000;

    public string? LastTestUtc { get; set; }

    public bool LastTestCarriedMedia { get; set; }

    public string? LastTestStage { get; set; }

    /// <summary>
    /// Expiry time encoded in long-term credentials as a Unix-seconds suffix.
    /// </summary>
    public DateTimeOffset? CredentialExpiresAt
    {
        get
        {
            // Takes the text after the last colon as Unix seconds; a missing colon, a trailing
            // colon, or a non-numeric or non-positive suffix yields null.
            int idx = Username.LastIndexOf(':');
            if (idx < 0 || idx == Username.Length - 1) return null;
            if (!long.TryParse(Username.AsSpan(idx + 1), out long unix) || unix <= 0)
            {
                return null;
            }

            // FromUnixTimeSeconds throws for values beyond its range, and the catch turns that
            // into null; parsed times whose year falls outside 2020 to 2100 are also rejected.
            try
            {
                DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(unix);
                return dt.Year is < 2020 or > 2100 ? null : dt;
            }
            catch
            {
                return null;
            }
        }
    }
}
