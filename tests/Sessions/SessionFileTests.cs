/*
 * Moves files across sessions opened through the test signalling server in three ways. A file goes
 * over the TCP file link from host to viewer and another comes back. A file link whose direct dial
 * is refused falls back to the server's relay. A clipboard file offered by the host is downloaded
 * by the viewer with a pause in the middle. Each test waits for both ends to report the link or
 * path ready, accepts on the receiving side into a fresh temp directory, and compares the received
 * bytes with the random source file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;
using Priretec.RD.Platform.Windows.Clipboard;
using Xunit;

namespace Priretec.RD.Tests.Sessions;

/// <summary>Files across an open session: over the TCP file link both ways, and the host's clipboard files.</summary>
public partial class SessionTests
{
    /// <summary>
    /// Each call writes size random bytes into its own new temp directory, so names like
    /// f300000.bin never clash between tests.
    /// </summary>
    private static string NewFile(int size)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("session-files-").FullName, $"f{size}.bin");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task AFileGoesFromHostToViewerAndAnotherFromViewerToHost()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var session = await OpenAsync(viewer, hostId, new Page());
        await Poll.Until(() => host.TcpFileSession?.LinkState == TcpFileLinkState.Connected
                          && session.TcpFileLink?.LinkState == TcpFileLinkState.Connected);
        var into = Directory.CreateTempSubdirectory("session-files-in-").FullName;

        // The viewer accepts as RemoteViewer's file poll does; the host as Home's incoming request does.
        var viewerFiles = session.TcpFileLink!.Session!;
        // Accepting is started from inside the event handler and not awaited; both sides save into
        // the same directory, which works because the two files have different names.
        viewerFiles.IncomingTransferRequest += (_, s) => _ = viewerFiles.AcceptTransferAsync(s.TransferId, into);
        host.OnTcpFileIncomingRequest += s => _ = host.TcpFileSession!.AcceptTransferAsync(s.TransferId, into);
        var hostDone = new TaskCompletionSource<FileTransferState>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnTcpFileTransferChanged += s =>
        {
            // Sending transfers are ignored, so only the upload from the viewer settles hostDone;
            // a failure settles it too, so the assert reports Failed instead of timing out.
            if (s.Status is FileTransferStatus.Completed or FileTransferStatus.Failed && s.Direction == FileTransferDirection.Receiving)
                hostDone.TrySetResult(s);
        };
        var viewerDone = new TaskCompletionSource<FileTransferState>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.TcpFileLink.TransferCompleted += (_, s) => { if (s.Direction == FileTransferDirection.Receiving) viewerDone.TrySetResult(s); };

        var down = NewFile(300_000);
        await host.TcpFileSession!.SendFileAsync(down);
        Assert.Equal(FileTransferStatus.Completed, (await viewerDone.Task.WaitAsync(Wait)).Status);
        Assert.Equal(File.ReadAllBytes(down), File.ReadAllBytes(Path.Combine(into, Path.GetFileName(down))));

        var up = NewFile(200_000);
        await viewerFiles.SendFileAsync(up);
        Assert.Equal(FileTransferStatus.Completed, (await hostDone.Task.WaitAsync(Wait)).Status);
        Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(Path.Combine(into, Path.GetFileName(up))));
        // Home's transfer list still shows both, finished.
        Assert.Equal(2, host.TcpFileSession.GetTransfersForDisplay().Count(t => t.Status == FileTransferStatus.Completed));
    }

    /// <summary>
    /// The file link as the sessions build it, with the host advertising only a port nobody
    /// listens on: the viewer's dial is refused and the link runs through the server's /ws-file.
    /// </summary>
    [Fact]
    public async Task WhenTheDirectDialIsRefusedTheFileLinkIsRelayedThroughTheServer()
    {
        var config = new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
        var (hostLink, hostId) = await server.RegisteredAsync(config, Password);
        var (viewerLink, viewerId) = await server.RegisteredAsync(config, Password);
        // A listener that is opened and stopped at once leaves a loopback port where connects are
        // refused.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var refusedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var sessionId = Guid.NewGuid();
        // Both coordinators get the same session id and the same 64-hex-digit secret, as the two
        // sides of one session would.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Link builds a coordinator that sends its signalling through the given client and uses
        // the server's file relay URI for this session and side, signed with its own id and
        // password hash. Its only direct candidate is the refused port.
        TcpFileLinkCoordinator Link(SignalingClient link, string me, string peer) =>
            new(NullLoggerFactory.Instance, sessionId, peer, secret, m => link.SendAsync(m),
                isHost => TcpFileLinkSupport.BuildFileRelayUri(link.ServerUrl, sessionId, isHost, me, PasswordHash.Compute(me, Password)),
                _ => [new TransportCandidate("127.0.0.1", refusedPort, "host")]);
        await using var host = Link(hostLink, hostId, viewerId);
        await using var viewer = Link(viewerLink, viewerId, hostId);
        // Each side forwards only the message it needs: the host takes the relay-ready notice and
        // the viewer takes the advertised endpoint.
        hostLink.OnMessage += m => { if (m is SignalingMessage.TcpFileRelayReady) host.HandleSignaling(m); };
        viewerLink.OnMessage += m => { if (m is SignalingMessage.TcpFileEndpoint) viewer.HandleSignaling(m); };
        // Both runs go on in the background, and the test watches them only through LinkState.
        _ = host.RunHostAsync();
        _ = viewer.RunViewerAsync();
        await Poll.Until(() => host.LinkState == TcpFileLinkState.Connected && viewer.LinkState == TcpFileLinkState.Connected);
        // A Relay link kind on the viewer shows that the refused dial fell back to the server.
        Assert.Equal(TcpFileLinkKind.Relay, viewer.LinkKind);

        var into = Directory.CreateTempSubdirectory("relayed-in-").FullName;
        var done = new TaskCompletionSource<FileTransferState>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.IncomingTransferRequest += (_, s) => _ = host.Session!.AcceptTransferAsync(s.TransferId, into);
        host.TransferCompleted += (_, s) => done.TrySetResult(s);
        host.TransferFailed += (_, s) => done.TrySetResult(s);
        var up = NewFile(200_000);
        await viewer.Session!.SendFileAsync(up);
        Assert.Equal(FileTransferStatus.Completed, (await done.Task.WaitAsync(Wait)).Status);
        Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(Path.Combine(into, Path.GetFileName(up))));
    }

    [Fact]
    public async Task AHostClipboardFileDownloadedWithAPauseAndAResumeArrivesWhole()
    {
        var (host, hostId, viewer, _, _) = await server.MachinesAsync(Password);
        var session = await OpenAsync(viewer, hostId, new Page());
        // Three megabytes is large enough that a pause can land before BytesWritten reaches the
        // full size.
        var offered = NewFile(3_000_000);
        // Puts the file on the system clipboard for the host to offer.
        Assert.True(ClipboardFileCopy.TryCopy([offered]));
        var announced = new TaskCompletionSource<ClipboardFileInfo[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.OnClipboardFilesReceived += files => announced.TrySetResult(files);

        await Poll.Until(() => host.CurrentSession!.FilePathIsDirect && session.FilePathIsDirect);
        host.CurrentSession!.PushClipboardFilesNow();
        Assert.Equal(Path.GetFileName(offered), (await announced.Task.WaitAsync(Wait)).Single().FileName);

        var into = Directory.CreateTempSubdirectory("clipboard-in-").FullName;
        // Index 0 is the single file that was announced.
        var started = session.StartClipboardDownload(0, into)!;
        ClipboardDownloadInfo Download() => session.ClipboardDownloads!.Snapshot().Single(d => d.DownloadId == started.DownloadId);
        await Poll.Until(() => Download().State == ClipboardDownloadState.Downloading);
        session.PauseClipboardDownload(started.DownloadId);
        // Paused is read right after the call, so the pause must show in the download list at
        // once.
        Assert.Equal(ClipboardDownloadState.Paused, Download().State);
        Assert.True(Download().BytesWritten < 3_000_000);

        session.ResumeClipboardDownload(started.DownloadId);
        // Waiting for either end state lets a failed download end the wait, and the next assert
        // then reports it.
        await Poll.Until(() => Download().State is ClipboardDownloadState.Completed or ClipboardDownloadState.Failed);
        Assert.Equal(ClipboardDownloadState.Completed, Download().State);
        Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(Download().DestinationPath!));
    }
}
