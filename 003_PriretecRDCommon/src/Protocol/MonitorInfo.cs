using System.Text.Json.Serialization;

namespace Priretec.RD.Common.Protocol;

/// <summary>
/// Metadata about a monitor reported by the host so the viewer can display a
/// multi-monitor layout.
/// </summary>
public sealed record MonitorInfo(
    uint Id,
    string Name,
    uint Width,
    uint Height,
    int X,
    int Y,
    bool IsPrimary)
{
    /// <summary>Monitor identifier.</summary>
    [JsonPropertyName("id")] public uint Id { get; init; } = Id;

    /// <summary>Display adapter/device name such as <c>\\.\DISPLAY1</c>.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = Name;

    /// <summary>Width of the monitor desktop rectangle in pixels.</summary>
    [JsonPropertyName("width")] public uint Width { get; init; } = Width;

    /// <summary>Height of the monitor desktop rectangle in pixels.</summary>
    [JsonPropertyName("height")] public uint Height { get; init; } = Height;

    /// <summary>Horizontal offset of the monitor inside the virtual desktop.</summary>
    [JsonPropertyName("x")] public int X { get; init; } = X;

    /// <summary>Vertical offset of the monitor inside the virtual desktop.</summary>
    [JsonPropertyName("y")] public int Y { get; init; } = Y;

    /// <summary>Indicates the primary monitor.</summary>
    [JsonPropertyName("is_primary")] public bool IsPrimary { get; init; } = IsPrimary;
}
