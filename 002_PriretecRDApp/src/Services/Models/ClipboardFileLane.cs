using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Clipboard;

namespace Priretec.RD.App.Services.Models;

/// <summary>
/// The clipboard files one side offers over the session's transport: it announces the files on
/// this device's clipboard and answers the peer's chunk requests from disk. A reply is the
/// downloader's datagram [stream id][flags: 0 ok, 1 error, 2 EOF][bytes], carried in a control message.
/// </summary>
internal sealed class ClipboardFileLane
{
    public const string AnnounceType = "clipboardFiles";
    public const string RequestType = "clipboardFileRequest";
    public const string ReplyType = "clipboardFileChunk";
    private const int FlagError = 1;
    private const int FlagEof = 2;

    private string[] _paths = [];

    /// <summary>The announce message for the clipboard's files; null when it holds none.</summary>
    public object? Announce()
    {
        var paths = ClipboardFileCopy.Files.Where(File.Exists).ToArray();
        if (paths.Length == 0) return null;
        Volatile.Write(ref _paths, paths);
        var files = paths.Select(p =>
        {
            var info = new FileInfo(p);
            using var stream = info.OpenRead();
            return new ClipboardFileInfo(info.Name, info.Length, info.LastWriteTimeUtc.ToFileTimeUtc(),
                Convert.ToHexString(SHA256.HashData(stream)));
        }).ToArray();
        return new { type = AnnounceType, files };
    }

    /// <summary>Reads the slice a request asks for, from the file announced at its index.</summary>
    public async Task<object> AnswerAsync(JsonObject request)
    {
        var streamId = request["streamId"]!.GetValue<int>();
        var index = request["index"]!.GetValue<int>();
        var offset = request["offset"]!.GetValue<long>();
        var length = request["length"]!.GetValue<int>();
        var paths = Volatile.Read(ref _paths);
        if (index < 0 || index >= paths.Length || length < 0)
            return Reply(streamId, FlagError, Encoding.UTF8.GetBytes("این فایل روی کلیپ‌بورد نیست"));
        try
        {
            using var handle = File.OpenHandle(paths[index]);
            if (offset >= RandomAccess.GetLength(handle)) return Reply(streamId, FlagEof, []);
            var data = new byte[Math.Min(length, RandomAccess.GetLength(handle) - offset)];
            var read = await RandomAccess.ReadAsync(handle, data, offset);
            return Reply(streamId, 0, data[..read]);
        }
        catch (IOException ex)
        {
            return Reply(streamId, FlagError, Encoding.UTF8.GetBytes(ex.Message));
        }
    }

    /// <summary>The request a download sends for one slice.</summary>
    public static object Request(int streamId, int index, long offset, int length) =>
        new { type = RequestType, streamId, index, offset, length };

    /// <summary>A reply message back into the downloader's datagram.</summary>
    public static byte[] ToDatagram(JsonObject reply)
    {
        var data = Convert.FromBase64String(reply["data"]?.GetValue<string>() ?? "");
        var raw = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(raw, reply["streamId"]!.GetValue<int>());
        BinaryPrimitives.WriteInt32BigEndian(raw.AsSpan(4), reply["flags"]!.GetValue<int>());
        data.CopyTo(raw, 8);
        return raw;
    }

    private static object Reply(int streamId, int flags, byte[] data) => new { type = ReplyType, streamId, flags, data };
}
