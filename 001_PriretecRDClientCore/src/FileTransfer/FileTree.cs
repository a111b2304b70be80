using System.Text.Json;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>One non-empty file of a directory tree, by its '/'-separated relative path.</summary>
public sealed record FileTreeEntry(string RelativePath, long FileSize, string Sha256, int ChunkSize, int TotalChunks);

/// <summary>
/// A folder offered as one transfer: its non-empty files travel as one batch stream; empty
/// directories and empty files travel as names only.
/// </summary>
public sealed class FileTreeDescriptor
{
    public Guid TreeId { get; init; }
    public IReadOnlyList<FileTreeEntry> Files { get; init; } = [];
    public IReadOnlyList<string> Directories { get; init; } = [];
    public IReadOnlyList<string> EmptyFiles { get; init; } = [];
    public string AggregateSha256 { get; init; } = "";
    public int ChunkSize { get; init; }
    public long TotalBytes => Files.Sum(f => f.FileSize);
    public int TotalChunks => ChunkSize <= 0 ? 0 : (int)((TotalBytes + ChunkSize - 1) / ChunkSize);

    /// <summary>The byte stream of the tree, as a batch named by relative paths.</summary>
    public FileBatchDescriptor ToBatch() => new()
    {
        BatchId = TreeId,
        Files = Files.Select(f => new FileBatchEntry(f.RelativePath, f.FileSize, f.Sha256, f.ChunkSize, f.TotalChunks)).ToArray(),
        AggregateSha256 = AggregateSha256,
        ChunkSize = ChunkSize,
    };

    public string ToJson() => JsonSerializer.Serialize(this);

    public static bool TryParse(string json, out FileTreeDescriptor? tree)
    {
        try
        {
            tree = JsonSerializer.Deserialize<FileTreeDescriptor>(json);
            return tree is { ChunkSize: > 0, Files.Count: > 0 } &&
                   tree.Files.All(f => f.FileSize > 0 && IsSafeRelativePath(f.RelativePath)) &&
                   tree.Directories.All(IsSafeRelativePath) && tree.EmptyFiles.All(IsSafeRelativePath);
        }
        catch (JsonException)
        {
            tree = null;
            return false;
        }
    }

    /// <summary>Relative, '/'-separated, no "..", no root or drive: it cannot leave the destination.</summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') || path.Contains('\0')) return false;
        if (path.StartsWith('/') || Path.IsPathRooted(path)) return false;
        return path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
    }

    public static string NormalizeRelativePath(string path)
    {
        var normalized = path.Replace('\\', '/');
        while (normalized.StartsWith("./", StringComparison.Ordinal)) normalized = normalized[2..];
        return normalized;
    }
}

/// <summary>Every destination of a tree, resolved and checked before a byte moves.</summary>
public sealed class FileTreeDestinationPlan
{
    public IReadOnlyDictionary<string, string> Files { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Directories { get; init; } = [];
    public IReadOnlyDictionary<string, string> EmptyFiles { get; init; } = new Dictionary<string, string>();

    public string PathOf(string relativePath) => Files[FileTreeDescriptor.NormalizeRelativePath(relativePath)];
}
