/*
 * Enumerates the icons that shared components can request; each value is only an identifier, and
 * nothing in this code maps it to image data or markup.
 */
namespace Priretec.RD.App.Components.Shared;

public enum AppIcon
{
    Lock,
    Unlock,
    Mouse,
    BarChart2,
    Maximize,
    X,
    Monitor,
    Keyboard,
    Power,
    Shield,
    RotateCw,
    Clipboard,
    ClipboardPaste,
    Upload,
    Download,
    Eye,
    EyeOff,
    ArrowUp,
    AlertTriangle,
    Link,
    Plus,
    MonitorPlay,
    ArrowRight,
    Users,
    Copy,
    Check,
    Square,
    Loader,
    ChevronDown,
    Fullscreen,
    Star,
    FolderOpen,
    LogOut,
    Pencil,
    Sliders
}
