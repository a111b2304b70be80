using System.Text.Json;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>One member of a multi-file batch.</summary>
public sealed record FileBatchEntry(string FileName, long FileSize, string Sha256, int ChunkSize, int TotalChunks);

/// <summary>
/// Several files offered as one transfer: their bytes travel back to back as one stream with
/// one aggregate hash, and the receiver splits them at the end.
/// </summary>
public sealed class FileBatchDescriptor
{
    public Guid BatchId { get; init; }
    public IReadOnlyList<FileBatchEntry> Files { get; init; } = [];
    public string AggregateSha256 { get; init; } = "";
    public int ChunkSize { get; init; }
    public long TotalBytes => Files.Sum(f => f.FileSize);
    public int TotalChunks => ChunkSize <= 0 ? 0 : (int)((TotalBytes + ChunkSize - 1) / ChunkSize);

    public string ToJson() => JsonSerializer.Serialize(this);

    public static bool TryParse(string json, out FileBatchDescriptor? batch)
    {
        try
        {
            batch = JsonSerializer.Deserialize<FileBatchDescriptor>(json);
            return batch is { ChunkSize: > 0, Files.Count: > 0 } &&
                   batch.Files.All(f => f.FileSize > 0 && SafeFileName(f.FileName) == f.FileName);
        }
        catch (JsonException)
        {
            batch = null;
            return false;
        }
    }

    /// <summary>The bare file name with invalid characters replaced; "" when nothing usable is left.</summary>
    public static string SafeFileName(string pathOrName)
    {
        var name = Path.GetFileName(pathOrName.Replace('\\', '/'));
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        return safe is "." or ".." ? "" : safe;
    }
}

/// <summary>Reads a batch's members as one stream, in list order, across member boundaries.</summary>
public sealed class FileBatchSource : IAsyncDisposable
{
    private readonly FileStream[] _files;
    private readonly long[] _starts;

    public FileBatchSource(FileBatchDescriptor batch, IReadOnlyList<string> paths)
    {
        _files = paths.Select(p => new FileStream(p, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1, useAsync: true)).ToArray();
        _starts = new long[_files.Length];
        long start = 0;
        for (var i = 0; i < _files.Length; i++)
        {
            _starts[i] = start;
            start += batch.Files[i].FileSize;
        }
    }

    public async Task<int> ReadAsync(byte[] buffer, long offset, int length, CancellationToken ct)
    {
        var total = 0;
        for (var i = 0; i < _files.Length && total < length; i++)
        {
            var end = i + 1 < _starts.Length ? _starts[i + 1] : long.MaxValue;
            var position = offset + total;
            if (position >= end) continue;
            var within = position - _starts[i];
            var want = (int)Math.Min(length - total, end - position);
            var read = await RandomAccess.ReadAsync(_files[i].SafeFileHandle, buffer.AsMemory(total, want), within, ct).ConfigureAwait(false);
            total += read;
            // A member shorter than declared ends the read short; the caller treats that as a changed source.
            if (read < want) break;
        }
        return total;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var file in _files) await file.DisposeAsync().ConfigureAwait(false);
    }
}
