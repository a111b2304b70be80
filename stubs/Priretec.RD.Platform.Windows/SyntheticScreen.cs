// Stand-in for the Windows device layer (Priretec.RD.Platform.Windows.*): this machine has no
// display to capture and no input to inject into, so it keeps one synthetic screen that capture
// draws and injected input moves.
using Priretec.RD.Common.Protocol;
using SkiaSharp;

namespace Priretec.RD.Platform.Windows.Capture;

/// <summary>
/// The one screen of this machine: it shows the host's ID, a clock, the pointer where injected
/// mouse events put it and the last keys typed, so a viewer can see its input arrive.
/// </summary>
public static class SyntheticScreen
{
    public const int Width = 1280;
    public const int Height = 720;

    private static readonly object _lock = new();
    private static string _lastKeys = "";

    /// <summary>Text drawn as the machine's name (the host sets its ID here).</summary>
    public static string Label { get; set; } = "";

    /// <summary>Where the last injected mouse event put the pointer, in screen pixels.</summary>
    public static (int X, int Y) Pointer { get; private set; } = (Width / 2, Height / 2);

    /// <summary>Last injected button press: which button and where.</summary>
    public static (MouseButton Button, int X, int Y)? LastClick { get; private set; }

    /// <summary>The last keys typed, newest at the end.</summary>
    public static string LastKeys { get { lock (_lock) return _lastKeys; } }

    internal static void MovePointer(int x, int y) =>
        Pointer = (Math.Clamp(x, 0, Width - 1), Math.Clamp(y, 0, Height - 1));

    internal static void Click(MouseButton button) => LastClick = (button, Pointer.X, Pointer.Y);

    internal static void Type(string key)
    {
        lock (_lock)
        {
            // Printable keys as typed, the rest by name, keeping only the tail that fits on screen.
            _lastKeys += key.Length == 1 ? key : "[" + key + "]";
            if (_lastKeys.Length > 60) _lastKeys = _lastKeys[^60..];
        }
    }

    /// <summary>Draws the screen as it is now and encodes it as one JPEG frame, scaled when a size is given.</summary>
    public static byte[] CaptureJpeg(int quality, int width = 0, int height = 0)
    {
        using var surface = SKSurface.Create(new SKImageInfo(Width, Height));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(0x1e, 0x1e, 0x2e));
        using var font = new SKFont(SKTypeface.Default, 48);
        using var small = new SKFont(SKTypeface.Default, 28);
        using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText("ID " + Label, 60, 120, SKTextAlign.Left, font, text);
        canvas.DrawText(DateTime.Now.ToString("HH:mm:ss.f"), 60, 200, SKTextAlign.Left, font, text);
        canvas.DrawText("Keys: " + LastKeys, 60, 280, SKTextAlign.Left, small, text);
        if (LastClick is { } c)
        {
            using var ring = new SKPaint { Color = SKColors.Orange, IsStroke = true, StrokeWidth = 3, IsAntialias = true };
            canvas.DrawCircle(c.X, c.Y, 14, ring);
        }
        // The pointer: an arrow whose tip is the pointer position.
        var (px, py) = Pointer;
        using var path = SKPath.ParseSvgPathData($"M{px},{py} l0,26 l7,-7 l11,0 z");
        using var arrow = new SKPaint { Color = SKColors.Yellow, IsAntialias = true };
        canvas.DrawPath(path, arrow);
        using var image = surface.Snapshot();
        if (width > 0 && height > 0 && (width != Width || height != Height))
        {
            using var scaled = SKSurface.Create(new SKImageInfo(width, height));
            scaled.Canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear));
            using var shrunk = scaled.Snapshot();
            using var scaledData = shrunk.Encode(SKEncodedImageFormat.Jpeg, quality);
            return scaledData.ToArray();
        }
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }
}
