namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Weak-network profile: when enabled, encoding uses the shorter keyframe interval,
/// GOP length, resolution and frame rate given here.
/// </summary>
public sealed record WeakNetworkSettings
{
    public bool Enabled { get; set; } = false;
    public int KeyframeIntervalMs { get; set; } = 2_000;
    /// <summary>
    /// At the 15 fps target, 30 frames is one GOP every 2 s, matching KeyframeIntervalMs.
    /// </summary>
    public int GopFrames { get; set; } = 30;
    public int MaxWidth { get; set; } = 1280;
    public int MaxHeight { get; set; } = 720;
    public int TargetFps { get; set; } = 15;
}
