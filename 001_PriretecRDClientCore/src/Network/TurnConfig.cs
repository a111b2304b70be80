/*
 * Immutable TURN relay settings, with a shared Disabled value that has no URLs, credentials or
 * STUN URLs.
 */
namespace Priretec.RD.Client.Core.Network;

public record TurnConfig(bool Enabled, string[] Urls, string? Username, string? Credential, string[]? StunUrls)
{
    /// <summary>No TURN in use.</summary>
    public static readonly TurnConfig Disabled = new(false, Array.Empty<string>(), null, null, null);
}
