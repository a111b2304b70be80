using System.Globalization;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>The user-visible story of a link's transfers: a bounded ring of timestamped lines.</summary>
public sealed class FileTransferTimeline(Func<DateTimeOffset>? clock)
{
    private const int Capacity = 200;
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.Now);
    private readonly Queue<string> _lines = new();

    public void Record(string kind, string detail)
    {
        var line = $"{_clock().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {kind}: {detail}";
        lock (_lines)
        {
            _lines.Enqueue(line);
            while (_lines.Count > Capacity) _lines.Dequeue();
        }
    }

    /// <summary>The newest <paramref name="maxLines"/> lines, oldest first.</summary>
    public IReadOnlyList<string> Render(int maxLines)
    {
        lock (_lines) return _lines.Skip(Math.Max(0, _lines.Count - maxLines)).ToArray();
    }
}
