namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Example: 5 dropped now and 5 at last request gives false; 6 gives true.
/// </summary>
public static class KeyframeRequestGate
{
    // The decoder starves when no keyframe is in hand and frames were dropped since the last request.
    public static bool DecoderIsStarving(bool hasKeyframe, int droppedBeforeKeyframe, int droppedAtLastRequest)
        => !hasKeyframe && droppedBeforeKeyframe > droppedAtLastRequest;
}
