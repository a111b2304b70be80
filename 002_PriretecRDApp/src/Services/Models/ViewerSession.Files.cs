using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services.Models;

/// <summary>The session's TCP file link: this side dials the host's candidates, else the server's relay.</summary>
public sealed partial class ViewerSession
{
    /// <summary>The host's file-link messages that came before this side's link existed.</summary>
    private readonly List<SignalingMessage> _earlyFileSignals = [];

    private readonly ClipboardFileLane _clipboardLane = new();
    private ClipboardFileInfo[] _hostFiles = [];
    /// <summary>Host list positions still shown, in the host's order; a removed file leaves the list.</summary>
    private List<int> _shownHostFiles = [];
    /// <summary>Downloads and an announce asked for off the direct path, started once it is direct.</summary>
    private readonly List<(int HostIndex, string Folder)> _heldDownloads = [];
    private int _announceHeld;

    public TcpFileLinkCoordinator? TcpFileLink { get; private set; }
    /// <summary>Clipboard files travel on the session's transport, and only on its direct path.</summary>
    public bool FilePathIsDirect => CurrentTransport?.IsDirectUdp == true;
    public ClipboardFileDownloader? ClipboardDownloads { get; private set; }
    /// <summary>The host's last announced clipboard files, less those the user removed.</summary>
    public IReadOnlyList<ClipboardFileInfo> HostClipboardFiles => _shownHostFiles.Select(i => _hostFiles[i]).ToArray();
    public IReadOnlyList<int> HostClipboardFileIndices => _shownHostFiles.ToArray();

    /// <summary>The host announced the files on its clipboard.</summary>
    public event Action<ClipboardFileInfo[]>? OnClipboardFilesReceived;
    /// <summary>This side's clipboard files could not be offered; why.</summary>
    public event Action<string>? OnClipboardFilePushFailed;

    /// <summary>Asks the host to send the rest of a file this side holds part of.</summary>
    public Task RequestFileResumeAsync(Guid fileId, long confirmedBytes) =>
        Send(new { type = "resumeFile", fileId, offset = confirmedBytes }, "resumeFile", ControlTier.Confirmed);

    /// <summary>Offers this device's clipboard files to the host, or holds the offer until the path is direct.</summary>
    public void PushClipboardFilesNow()
    {
        if (!FilePathIsDirect)
        {
            Interlocked.Exchange(ref _announceHeld, 1);
            return;
        }
        if (_clipboardLane.Announce() is { } announce) _ = Send(announce, ClipboardFileLane.AnnounceType, ControlTier.Confirmed);
        else OnClipboardFilePushFailed?.Invoke("کلیپ‌بورد این دستگاه فایلی ندارد");
    }

    /// <summary>Starts (or continues) the download of a host clipboard file; null when it waits for the direct path.</summary>
    public ClipboardDownloadInfo? StartClipboardDownload(int hostIndex, string folder)
    {
        if (ClipboardDownloads is not { } downloads || hostIndex < 0 || hostIndex >= _hostFiles.Length) return null;
        if (!FilePathIsDirect)
        {
            lock (_heldDownloads) _heldDownloads.Add((hostIndex, folder));
            return null;
        }
        return downloads.Start(_hostFiles[hostIndex], hostIndex, folder);
    }

    public void PauseClipboardDownload(Guid downloadId) => ClipboardDownloads?.Pause(downloadId);

    public void ResumeClipboardDownload(Guid downloadId) => ClipboardDownloads?.Resume(downloadId);

    public void CancelClipboardDownload(Guid downloadId) => ClipboardDownloads?.Cancel(downloadId);

    /// <summary>Hides a host file from the list; the host's positions of the others stay.</summary>
    public void RemoveHostClipboardFile(int hostIndex) => _shownHostFiles = _shownHostFiles.Where(i => i != hostIndex).ToList();

    /// <summary>The direct path came (back): what waited for it goes now.</summary>
    private void OnDirectPath()
    {
        if (Interlocked.Exchange(ref _announceHeld, 0) == 1) PushClipboardFilesNow();
        (int HostIndex, string Folder)[] held;
        lock (_heldDownloads)
        {
            held = [.. _heldDownloads];
            _heldDownloads.Clear();
        }
        foreach (var (index, folder) in held) StartClipboardDownload(index, folder);
    }

    partial void StartFileLink()
    {
        ClipboardDownloads = new ClipboardFileDownloader(_loggerFactory.CreateLogger<ClipboardFileDownloader>(),
            (streamId, index, offset, length) =>
                ControlMessageSender.SendRawAsync(CurrentTransport, ClipboardFileLane.Request(streamId, index, offset, length)));
        CurrentTransport!.OnPathChanged += (_, to) =>
        {
            if (to == TransportLayer.DirectUdp) OnDirectPath();
        };
        var sessionId = Guid.Parse(SessionId);
        var link = new TcpFileLinkCoordinator(_loggerFactory, sessionId, PeerId, SharedSecretHex,
            m => _signaling.SendAsync(m),
            isHost => TcpFileLinkSupport.BuildFileRelayUri(_signaling.ServerUrl, sessionId, isHost, _myId, _registrationHash),
            TcpFileLinkSupport.GatherDirectCandidates);
        _owned.Add(link);
        _ = RunFileLinkAsync(link);
        lock (_earlyFileSignals)
        {
            TcpFileLink = link;
            foreach (var early in _earlyFileSignals) link.HandleSignaling(early);
            _earlyFileSignals.Clear();
        }
    }

    private async Task RunFileLinkAsync(TcpFileLinkCoordinator link)
    {
        try
        {
            await link.RunViewerAsync();
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            _log.LogWarning(ex, "File link of session {Session} ended", SessionId);
        }
    }

    partial void HandleFileSignal(SignalingMessage message)
    {
        lock (_earlyFileSignals)
        {
            if (TcpFileLink is null) _earlyFileSignals.Add(message);
            else TcpFileLink.HandleSignaling(message);
        }
    }

    /// <summary>
    /// The host announces its clipboard files or answers a chunk request, or holds part of a file
    /// this side sent (send the rest).
    /// </summary>
    partial void HandleFileControl(string type, JsonObject node)
    {
        switch (type)
        {
            case ClipboardFileLane.AnnounceType:
                var announced = node["files"].Deserialize<ClipboardFileInfo[]>() ?? [];
                (_hostFiles, _shownHostFiles) = (announced, Enumerable.Range(0, announced.Length).ToList());
                ClipboardDownloads?.OnPeerFileList(announced);
                OnClipboardFilesReceived?.Invoke(announced);
                return;
            case ClipboardFileLane.ReplyType:
                ClipboardDownloads?.TryHandleBinaryResponse(ClipboardFileLane.ToDatagram(node));
                return;
        }
        if (TcpFileLink?.Session is not { } files || node["fileId"]?.GetValue<Guid>() is not { } fileId) return;
        _ = files.ResumeSendAsync(fileId).ContinueWith(
            t => _log.LogWarning(t.Exception, "Resume of {File} failed", fileId), TaskContinuationOptions.OnlyOnFaulted);
    }
}
