// Stand-in for Microsoft.Maui.Controls.Application: the pages run in a browser tab here, so no
// MAUI application exists and Current stays null.
namespace Microsoft.Maui.Controls;

public class Application
{
    public static Application? Current { get; protected set; }

    public IReadOnlyList<Window> Windows => _windows;

    private readonly List<Window> _windows = [];
}

public class Window
{
    public WindowHandler? Handler { get; protected set; }
}

/// <summary>The native window behind a MAUI window.</summary>
public class WindowHandler
{
    public object? PlatformView { get; protected set; }
}
