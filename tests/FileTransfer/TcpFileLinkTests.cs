/*
 * Runs a host and a viewer TcpFileLinkCoordinator for one session id and one random password.
 * InitializeAsync starts both and waits until each reports Connected over a direct link;
 * DisposeAsync cancels them and deletes the temporary folder. Watch subscribes to both sides'
 * outcome events and answers the viewer's offers before a test sends. Each test then sends from
 * the host and compares the bytes in the viewer's inbox. The last test skips the coordinators and
 * pairs two bare TcpFileChannel objects to check that a wrong password is refused.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;
using Xunit;

namespace Priretec.RD.Tests.FileTransfer;

/// <summary>
/// Host and viewer coordinators on loopback, handing each other their signalling messages as
/// the server would (serialized and read back), moving files over the direct link.
/// </summary>
public sealed class TcpFileLinkTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly string _dir = Directory.CreateTempSubdirectory("file-link-").FullName;
    private readonly CancellationTokenSource _cts = new();
    private TcpFileLinkCoordinator _host = null!;
    private TcpFileLinkCoordinator _viewer = null!;

    public async Task InitializeAsync()
    {
        var sessionId = Guid.NewGuid();
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Each coordinator reaches its peer through a lambda, because the second is not yet built
        // when the first is created; the lambda reads the field only at send time.
        _host = Coordinator(sessionId, password, () => _viewer);
        _viewer = Coordinator(sessionId, password, () => _host);
        // The run loops are not awaited; they are tied to the token cancelled in DisposeAsync.
        _ = _host.RunHostAsync(_cts.Token);
        _ = _viewer.RunViewerAsync(_cts.Token);
        await Poll.Until(() => _host.LinkState == TcpFileLinkState.Connected && _viewer.LinkState == TcpFileLinkState.Connected);
        Assert.Equal(TcpFileLinkKind.Direct, _viewer.LinkKind);
    }

    private static TcpFileLinkCoordinator Coordinator(Guid sessionId, string password, Func<TcpFileLinkCoordinator> peer) =>
        new(NullLoggerFactory.Instance, sessionId, "peer", password,
            message =>
            {
                // Serializing and reading back makes each message go through the same encoding the
                // server path uses; the null-forgiving operator assumes every message survives
                // that round trip.
                peer().HandleSignaling(SignalingSerializer.Deserialize(SignalingSerializer.Serialize(message))!);
                return Task.CompletedTask;
            },
            _ => throw new InvalidOperationException("the loopback link needs no relay"),
            port => [new TransportCandidate("127.0.0.1", port, "host")]);

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        await _host.DisposeAsync();
        await _viewer.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private string NewFile(string path, int size)
    {
        var full = Path.Combine(_dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, RandomNumberGenerator.GetBytes(size));
        return full;
    }

    /// <summary>The viewer answers each offer; the task completes with both sides' final states.</summary>
    private (Task<FileTransferState> Sent, Task<FileTransferState> Received) Watch(Func<FileTransferState, Task> answer)
    {
        var sent = new TaskCompletionSource<FileTransferState>(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new TaskCompletionSource<FileTransferState>(TaskCreationOptions.RunContinuationsAsynchronously);
        _host.TransferCompleted += (_, s) => sent.TrySetResult(s);
        _host.TransferFailed += (_, s) => sent.TrySetResult(s);
        _viewer.TransferCompleted += (_, s) => received.TrySetResult(s);
        _viewer.TransferFailed += (_, s) => received.TrySetResult(s);
        // The answer runs on the thread pool rather than inside the event handler. A rejected
        // offer completes the receive task right here.
        _viewer.IncomingTransferRequest += (_, s) => _ = Task.Run(async () =>
        {
            await answer(s);
            if (s.Status == FileTransferStatus.Rejected) received.TrySetResult(s);
        });
        return (sent.Task.WaitAsync(Wait), received.Task.WaitAsync(Wait));
    }

    /// <summary>
    /// CreateDirectory returns the existing folder when it is already there, so each read of Inbox
    /// is harmless.
    /// </summary>
    private string Inbox => Directory.CreateDirectory(Path.Combine(_dir, "inbox")).FullName;

    [Fact]
    public async Task FolderArrivesWhole()
    {
        var root = Path.Combine(_dir, "album");
        NewFile("album/a.bin", 70_000);
        NewFile("album/deep/b.bin", 40_000);
        // An empty file and an empty folder must also arrive on the viewer's side.
        File.WriteAllBytes(Path.Combine(_dir, "album/deep/empty.txt"), []);
        Directory.CreateDirectory(Path.Combine(root, "nothing"));
        var (sent, received) = Watch(s => _viewer.Session!.AcceptTransferAsync(s.TransferId, Inbox));

        await _host.Session!.SendDirectoryAsync(root);

        Assert.Equal(FileTransferStatus.Completed, (await sent).Status);
        Assert.Equal(FileTransferStatus.Completed, (await received).Status);
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "a.bin")), File.ReadAllBytes(Path.Combine(Inbox, "a.bin")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "deep/b.bin")), File.ReadAllBytes(Path.Combine(Inbox, "deep/b.bin")));
        Assert.Equal(0, new FileInfo(Path.Combine(Inbox, "deep/empty.txt")).Length);
        Assert.True(Directory.Exists(Path.Combine(Inbox, "nothing")));
    }

    [Fact]
    public async Task RejectedOfferEndsRejectedOnBothSides()
    {
        var source = NewFile("out/unwanted.bin", 50_000);
        var (sent, received) = Watch(s => _viewer.Session!.RejectTransferAsync(s.TransferId));

        await _host.Session!.SendFileAsync(source);

        Assert.Equal(FileTransferStatus.Rejected, (await sent).Status);
        Assert.Equal(FileTransferStatus.Rejected, (await received).Status);
        Assert.False(File.Exists(Path.Combine(Inbox, "unwanted.bin")));
    }

    [Fact]
    public async Task TransferCutOffPartWayResumesFromTheAcknowledgedOffset()
    {
        var source = NewFile("out/large.bin", 4_000_000);
        var (sent, received) = Watch(s => _viewer.Session!.AcceptTransferAsync(s.TransferId, Inbox));
        var cut = 0;
        // The path drops under the sender while its chunks are on the wire.
        _host.TransferProgress += (_, _) =>
        {
            // Interlocked.Exchange lets only the first progress event report the lost path,
            // however many events follow or overlap.
            if (Interlocked.Exchange(ref cut, 1) == 0) _host.NotifyNetworkChanged("test: path lost", pathLost: true);
        };

        await _host.Session!.SendFileAsync(source);

        var done = await sent;
        Assert.Equal(1, cut);
        Assert.Equal(FileTransferStatus.Completed, done.Status);
        Assert.Equal(FileTransferStatus.Completed, (await received).Status);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(Inbox, "large.bin")));
        // Chunks acknowledged before the cut were not sent again.
        Assert.True(done.RepairSends < done.FreshSends / 2, $"repairs {done.RepairSends} of {done.FreshSends}");
    }

    [Fact]
    public async Task DialWithAnotherPasswordIsRefusedAndTheListenerStaysOpen()
    {
        var sessionId = Guid.NewGuid();
        var nonce = RandomNumberGenerator.GetBytes(32);
        await using var host = new TcpFileChannel(NullLogger.Instance, sessionId);
        await using var stranger = new TcpFileChannel(NullLogger.Instance, sessionId);
        // Port 0 lets the host listen on any free port, which is read back from LocalEndPoint.
        // Both sides get the same nonce, so only the password differs.
        var accept = host.StartHostAsync(0, "AA11", nonce, _cts.Token);
        var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, host.LocalEndPoint!.Port);

        await Assert.ThrowsAnyAsync<Exception>(() => stranger.ConnectAsync(endpoint, "BB22", nonce, _cts.Token));

        // After the refused dial the accept is still pending, and the host has not reached
        // Connected.
        Assert.False(accept.IsCompleted);
        Assert.NotEqual(TcpFileLinkState.Connected, host.State);
    }
}
