using Priretec.RD.Client.Core.FileTransfer;

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>Where an accepted file or tree entry lands under the chosen folder.</summary>
public static class TcpFileDestination
{
    /// <summary>Root plus the '/'-separated relative path with OS separators; the caller checks containment.</summary>
    public static string ResolveRelative(string destinationDirectory, string relative, bool isDirectory) =>
        Path.Combine(Path.GetFullPath(destinationDirectory),
            FileTreeDescriptor.NormalizeRelativePath(relative).Replace('/', Path.DirectorySeparatorChar));

    /// <summary>A safe file name under the folder; with Rename an existing name becomes "name (n).ext".</summary>
    public static string Resolve(string destinationDirectory, string fileName, DuplicatePolicy policy)
    {
        var directory = Path.GetFullPath(destinationDirectory);
        var safe = FileBatchDescriptor.SafeFileName(fileName);
        if (safe.Length == 0) safe = "file";
        var path = Path.Combine(directory, safe);
        if (policy != DuplicatePolicy.Rename) return path;
        var stem = Path.GetFileNameWithoutExtension(safe);
        var extension = Path.GetExtension(safe);
        for (var n = 1; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(directory, $"{stem} ({n}){extension}");
        return path;
    }
}
