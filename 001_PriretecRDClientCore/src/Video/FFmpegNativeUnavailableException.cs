/*
 * Turns an FFmpeg probe into an exception whose message joins its summary, failure code, failure
 * text and directory.
 */
namespace Priretec.RD.Client.Core.Video;

public sealed class FFmpegNativeUnavailableException : Exception
{
    public FFmpegNativeUnavailableException(FFmpegProbe probe)
        : base($"{probe.PersianSummary} ({probe.FailureCode}: {probe.Failure}) — {probe.Directory}")
    {
        Probe = probe;
    }

    public FFmpegProbe Probe { get; }
}
