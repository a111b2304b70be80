// Stand-in for SendInput-based injection (Priretec.RD.Platform.Windows.Input): injected events
// move the synthetic screen's pointer and type onto it.
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Capture;

namespace Priretec.RD.Platform.Windows.Input;

public static class InputInjector
{
    /// <summary>
    /// Mouse positions come in the viewer's capture size and are scaled to the screen, as the
    /// absolute-coordinate injection does.
    /// </summary>
    public static InputInjectionResult Inject(RemoteInputEvent e)
    {
        switch (e.Type)
        {
            case RemoteInputEventType.MouseMove:
            case RemoteInputEventType.MouseDown:
            case RemoteInputEventType.MouseUp:
                var x = e.CaptureWidth > 0 ? e.X * SyntheticScreen.Width / e.CaptureWidth : e.X;
                var y = e.CaptureHeight > 0 ? e.Y * SyntheticScreen.Height / e.CaptureHeight : e.Y;
                SyntheticScreen.MovePointer((int)Math.Round(x), (int)Math.Round(y));
                if (e.Type == RemoteInputEventType.MouseDown) SyntheticScreen.Click((MouseButton)e.Button);
                break;
            case RemoteInputEventType.KeyDown:
                SyntheticScreen.Type(e.KeyName.Length > 0 ? e.KeyName : e.KeyCode);
                break;
            case RemoteInputEventType.KeyDownScan:
                SyntheticScreen.Type(e.UnicodeChar > 0 ? char.ConvertFromUtf32((int)e.UnicodeChar) : "sc" + e.ScanCode);
                break;
            case RemoteInputEventType.MouseWheel:
            case RemoteInputEventType.KeyUp:
            case RemoteInputEventType.KeyUpScan:
            case RemoteInputEventType.ReleaseAll:
                break;
            default:
                return InputInjectionResult.Failed(87, "unsupported event " + e.Type);
        }
        return new InputInjectionResult(true, 1, 1, 0, "synthetic");
    }
}
