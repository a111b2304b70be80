namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Defaults span 800 kbps to 20 Mbps, a 25× range, and 5 to 30 fps. The congested cap of 1280×720
/// is one third of 3840×2160 in each dimension and keeps the 16:9 shape. Record equality compares
/// every property, so two instances with the same limits are equal.
/// </summary>
public sealed record VideoSettings
{
    /// <summary>Upper H.264 bitrate target for normal conditions. Default 20 Mbps.</summary>
    public long MaxBitrateBps { get; set; } = 20_000_000;

    /// <summary>Lower H.264 bitrate floor under congestion. Default 800 kbps.</summary>
    public long MinBitrateBps { get; set; } = 800_000;

    /// <summary>Target frame rate in normal conditions.</summary>
    public int TargetFps { get; set; } = 30;

    /// <summary>Frame-rate floor.</summary>
    public int MinFps { get; set; } = 5;

    /// <summary>Maximum capture/encode width in normal conditions.</summary>
    public int MaxWidth { get; set; } = 3840;

    /// <summary>Maximum capture/encode height in normal conditions.</summary>
    public int MaxHeight { get; set; } = 2160;

    /// <summary>Maximum width under sustained congestion.</summary>
    public int CongestedWidthCap { get; set; } = 1280;

    /// <summary>Maximum height under sustained congestion.</summary>
    public int CongestedHeightCap { get; set; } = 720;

    /// <summary>When true, bitrate may be stepped down under congestion and back up when conditions are clean.</summary>
    public bool AdaptiveBitrate { get; set; } = true;

    /// <summary>When true, capture resolution may be stepped down under sustained congestion and back up when conditions are clean.</summary>
    public bool AdaptiveResolution { get; set; } = true;

    /// <summary>When true, companion services may use the background-removal
    /// provider for downstream video filtering.</summary>
    public bool RemoveBackground { get; set; } = false;

    /// <summary>
    /// When true, output is throttled on transport failure.
    /// </summary>
    public bool ThrottleOnTransportFailure { get; set; } = false;

    /// <summary>Minimum interval between keyframe requests, in milliseconds.</summary>
    public int KeyframeRequestIntervalMs { get; set; } = 5_000;
}
