using System.Text.Json;

namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Builds the <c>setResolution</c> JSON the client sends to the host.
/// Serialising an object rather than assembling the string by hand keeps every
/// field present and every value valid JSON.
/// </summary>
public static class SetResolutionPayload
{
    /// <summary>
    /// Serialise a resolution request in the host's wire shape
    /// <c>{"type":"setResolution","width":…,"height":…,"maxBitrate":…,"manual":…,"targetFPS":…}</c>.
    /// </summary>
    public static string Build(int width, int height, long maxBitrate, bool manual, int targetFps) =>
        JsonSerializer.Serialize(new
        {
            type = "setResolution",
            width,
            height,
            maxBitrate,
            manual,
            targetFPS = targetFps
        });
}
