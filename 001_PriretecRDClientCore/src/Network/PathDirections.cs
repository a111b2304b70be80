namespace Priretec.RD.Client.Core.Network;

/// <summary>Human-facing names for the two end-to-end media directions.</summary>
public static class PathDirections
{
    public const string HostToViewer = "Host → Viewer";
    public const string ViewerToHost = "Viewer → Host";

    /// <summary>
    /// Maps a sample direction to the media direction, depending on whether
    /// this end sends the media.
    /// </summary>
    public static string FlowName(PathDirection direction, bool thisEndSendsMedia) => direction switch
    {
        PathDirection.Outbound when thisEndSendsMedia => HostToViewer,
        PathDirection.Outbound => ViewerToHost,
        PathDirection.Inbound when thisEndSendsMedia => ViewerToHost,
        PathDirection.Inbound => HostToViewer,
        _ => throw new ArgumentOutOfRangeException(nameof(direction))
    };

    /// <summary>
    /// Stable code for a one-way path failure in the given media direction.
    /// </summary>
    public static string OneWayCode(PathDirection direction, bool thisEndSendsMedia) =>
        FlowName(direction, thisEndSendsMedia) == HostToViewer
            ? "UDP_ONE_WAY_HOST_TO_VIEWER"
            : "UDP_ONE_WAY_VIEWER_TO_HOST";
}
