using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Priretec.RD.Common.Protocol;

/// <summary>
/// Modifier mask applied to keyboard, mouse, text, and shortcut events.
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Instantiated by System.Text.Json during input event deserialization.")]
public sealed record KeyModifiers(
    [property: JsonPropertyName("ctrl")] bool Ctrl = false,
    [property: JsonPropertyName("shift")] bool Shift = false,
    [property: JsonPropertyName("alt")] bool Alt = false,
    [property: JsonPropertyName("meta")] bool Meta = false)
{
    /// <summary>Shared empty modifier mask.</summary>
    public static readonly KeyModifiers None = new(false, false, false, false);
}
