// Stand-in for Microsoft.Maui.Controls.Application: the pages run in a browser tab here, so no
// MAUI application exists and Current stays null.
namespace Microsoft.Maui.Controls;

public class Application
{
    public static Application? Current { get; }

    public IReadOnlyList<Window> Windows { get; } = [];
}

public class Window
{
    public WindowHandler? Handler { get; }
}

/// <summary>The native window behind a MAUI window.</summary>
public class WindowHandler
{
    public object? PlatformView { get; }
}
