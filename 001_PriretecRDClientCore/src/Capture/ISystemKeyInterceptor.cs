using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Capture;

/// <summary>
/// A keyboard hook bound to the viewer's window, so keys the OS would keep for itself (Win,
/// Alt+Tab, Esc) reach the host while input is locked. Where no hook is installed the page's
/// script keyboard stays the one key provider.
/// </summary>
public interface ISystemKeyInterceptor
{
    /// <summary>(key, isDown, isAltHeld) for a system key the hook swallowed.</summary>
    event Action<string, bool, bool>? SystemKeyIntercepted;
    /// <summary>(scan code, virtual key, isDown, isExtended, modifiers, unicode char) of every key while capturing.</summary>
    event Action<ushort, ushort, bool, bool, KeyModifiers, uint>? KeyEventCaptured;
    /// <summary>The local keyboard layout changed (its KLID).</summary>
    event Action<string>? LayoutChanged;

    bool IsInstalled { get; }
    /// <summary>Every key goes to the host, not only the system keys.</summary>
    bool FullCapture { get; set; }
    bool HasKeyEventSubscriber { get; }

    void SetViewerHwnd(IntPtr hwnd);
    void Install();
    void Uninstall();
    /// <summary>The current layout's KLID (e.g. "00000429"), null when unknown.</summary>
    string? GetCurrentKeyboardLayoutId();
}
