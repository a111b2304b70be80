// Stand-in for the Windows clipboard (Priretec.RD.Platform.Windows.Clipboard): this machine has
// no desktop clipboard, so the device keeps its clipboard text in memory.
namespace Priretec.RD.Platform.Windows.Clipboard;

public static class ClipboardText
{
    private static string _text = "";

    /// <summary>The text was set, as the Windows clipboard listener tells of every change; the new text.</summary>
    public static event Action<string>? Changed;

    public static string Get() => Volatile.Read(ref _text);

    public static void Set(string text)
    {
        Volatile.Write(ref _text, text);
        Changed?.Invoke(text);
    }
}
