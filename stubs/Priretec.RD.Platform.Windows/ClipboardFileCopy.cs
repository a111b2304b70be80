// Stand-in for placing files on the Windows clipboard (CF_HDROP): the device's clipboard keeps
// the file list in memory.
namespace Priretec.RD.Platform.Windows.Clipboard;

public static class ClipboardFileCopy
{
    private static string[] _files = [];

    /// <summary>The files last copied; what a paste on this device would take.</summary>
    public static IReadOnlyList<string> Files => Volatile.Read(ref _files);

    /// <summary>False when a path does not exist, as the shell refuses it.</summary>
    public static bool TryCopy(string[] paths)
    {
        if (paths.Length == 0 || !paths.All(p => File.Exists(p) || Directory.Exists(p))) return false;
        Volatile.Write(ref _files, paths.ToArray());
        return true;
    }
}
