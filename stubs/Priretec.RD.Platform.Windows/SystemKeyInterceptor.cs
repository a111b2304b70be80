// Stand-in for the Windows low-level keyboard hook (WH_KEYBOARD_LL). This platform has no such
// hook: Install leaves it uninstalled, so the viewer keeps the page script's keyboard.
using Priretec.RD.Client.Core.Capture;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Platform.Windows.Input;

/// <summary>What the hook passes on while installed.</summary>
public enum CaptureMode { Disabled, Enabled }

public sealed class WindowsSystemKeyInterceptor : ISystemKeyInterceptor
{
    /// <summary>Never raised: no hook swallows a key here.</summary>
    public event Action<string, bool, bool>? SystemKeyIntercepted { add { } remove { } }
    public event Action<ushort, ushort, bool, bool, KeyModifiers, uint>? KeyEventCaptured;
    /// <summary>Never raised: no hook watches the layout here.</summary>
    public event Action<string>? LayoutChanged { add { } remove { } }

    public CaptureMode Mode { get; set; }
    public bool IsInstalled => false;
    public bool FullCapture { get; set; }
    public bool HasKeyEventSubscriber => KeyEventCaptured is not null;

    public void SetViewerHwnd(IntPtr hwnd) { }

    public void Install() { }

    public void Uninstall() { }

    public string? GetCurrentKeyboardLayoutId() => null;
}
