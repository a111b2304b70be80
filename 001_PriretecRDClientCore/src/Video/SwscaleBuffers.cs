namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// The one place that knows how big a swscale destination buffer must be.
///
/// A conversion can write past the last <c>width × 4</c> bytes of its final row,
/// up to the end of the row's 64-byte-aligned line. Keep the bound here rather
/// than scattered through the providers and the driver.
/// </summary>
public static class SwscaleBuffers
{
    /// <summary>
    /// Cushion appended to the destination size.
    ///
    /// The tail overrun is the rest of a 64-byte-aligned line, so it is less
    /// than 64 bytes regardless of width; 128 adds margin.
    /// </summary>
    public const int TailCushion = 128;

    /// <summary>
    /// How many bytes past <paramref name="strideBytes"/> the rest of its
    /// 64-byte-aligned line covers.
    /// </summary>
    public static int TailOverrunBound(int strideBytes) => ((strideBytes + 63) & ~63) - strideBytes;

    /// <summary>
    /// Total buffer length for a packed-BGRA <c>width</c>×<c>height</c> target:
    /// <c>width × 4 × height</c> plus <see cref="TailCushion"/>.
    /// </summary>
    public static long RequiredBytes(int width, int height) => (long)width * 4 * height + TailCushion;
}
