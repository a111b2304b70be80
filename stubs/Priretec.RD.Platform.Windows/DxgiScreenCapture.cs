// Stand-in for the DXGI monitor list and desktop duplication (Priretec.RD.Platform.Windows):
// the one monitor is the synthetic screen, and a captured frame is a JPEG of it.
using Microsoft.Extensions.Logging;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Capture;

namespace Priretec.RD.Platform.Windows.ScreenCapture;

public static class DxgiScreenCapture
{
    public static List<MonitorInfo> EnumerateMonitors(ILogger? logger = null)
    {
        logger?.LogDebug("Monitor list: one synthetic screen {W}x{H}", SyntheticScreen.Width, SyntheticScreen.Height);
        return [new MonitorInfo(0, @"\\.\DISPLAY1", SyntheticScreen.Width, SyntheticScreen.Height, 0, 0, true)];
    }

    /// <summary>One frame of the given output as JPEG, scaled to width×height when given; only output 0 exists.</summary>
    public static byte[] CaptureJpeg(uint outputIndex, int quality, int width = 0, int height = 0) =>
        outputIndex == 0
            ? SyntheticScreen.CaptureJpeg(quality, width, height)
            : throw new ArgumentOutOfRangeException(nameof(outputIndex), "no such output");
}
