using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services.Models;

/// <summary>The session's TCP file link: direct when the viewer can dial it, else through the server's relay.</summary>
public sealed partial class HostSession
{
    private readonly ClipboardFileLane _clipboardLane = new();
    /// <summary>An announce asked for off the direct path, sent once the path is direct.</summary>
    private int _announceHeld;

    public TcpFileLinkCoordinator? TcpFileLink { get; private set; }
    /// <summary>Clipboard files travel on the session's transport, and only on its direct path.</summary>
    public bool FilePathIsDirect => CurrentTransport?.IsDirectUdp == true;

    internal event Action<FileTransferState>? OnTransferChanged;
    internal event Action<FileTransferState>? OnIncomingTransfer;

    /// <summary>Asks the viewer to send the rest of a file this side holds part of.</summary>
    public Task RequestFileResumeAsync(Guid fileId, long offset, CancellationToken ct)
    {
        Send(new { type = "resumeFile", fileId, offset }, "resumeFile", ControlTier.Confirmed);
        return Task.CompletedTask;
    }

    /// <summary>Announces this device's clipboard files to the viewer, or holds the announce until the path is direct.</summary>
    public void PushClipboardFilesNow()
    {
        if (!FilePathIsDirect)
        {
            Interlocked.Exchange(ref _announceHeld, 1);
            return;
        }
        if (_clipboardLane.Announce() is { } announce) Send(announce, ClipboardFileLane.AnnounceType, ControlTier.Confirmed);
        else _log.LogInformation("Clipboard files: this device's clipboard holds no files to announce");
    }

    partial void StartFileLink()
    {
        CurrentTransport!.OnPathChanged += (_, to) =>
        {
            if (to == TransportLayer.DirectUdp && Interlocked.Exchange(ref _announceHeld, 0) == 1) PushClipboardFilesNow();
        };
        var sessionId = Guid.Parse(SessionId);
        var link = new TcpFileLinkCoordinator(_loggerFactory, sessionId, PeerId, SharedSecretHex,
            m => _signaling.SendAsync(m),
            isHost => TcpFileLinkSupport.BuildFileRelayUri(_signaling.ServerUrl, sessionId, isHost, _hostId, _registrationHash),
            TcpFileLinkSupport.GatherDirectCandidates);
        link.TransferStarted += (_, s) => OnTransferChanged?.Invoke(s);
        link.TransferProgress += (_, s) => OnTransferChanged?.Invoke(s);
        link.TransferCompleted += (_, s) => OnTransferChanged?.Invoke(s);
        link.TransferFailed += (_, s) => OnTransferChanged?.Invoke(s);
        link.IncomingTransferRequest += (_, s) => OnIncomingTransfer?.Invoke(s);
        TcpFileLink = link;
        _owned.Add(link);
        _ = RunFileLinkAsync(link);
    }

    private async Task RunFileLinkAsync(TcpFileLinkCoordinator link)
    {
        try
        {
            await link.RunHostAsync();
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            _log.LogWarning(ex, "File link of session {Session} ended", SessionId);
        }
    }

    partial void HandleFileSignal(SignalingMessage message) => TcpFileLink?.HandleSignaling(message);

    /// <summary>
    /// The viewer asks for a slice of an announced clipboard file, offers its own clipboard files,
    /// or holds part of a file this side sent (send the rest).
    /// </summary>
    partial void HandleFileControl(string type, JsonObject node)
    {
        if (type == ClipboardFileLane.RequestType)
        {
            _ = AnswerClipboardRequestAsync(node);
            return;
        }
        if (type == ClipboardFileLane.AnnounceType)
        {
            _log.LogInformation("The viewer offers {Count} clipboard files", node["files"]?.AsArray().Count);
            return;
        }
        if (TcpFileLink?.Session is not { } files || node["fileId"]?.GetValue<Guid>() is not { } fileId) return;
        _ = files.ResumeSendAsync(fileId).ContinueWith(
            t => _log.LogWarning(t.Exception, "Resume of {File} failed", fileId), TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task AnswerClipboardRequestAsync(JsonObject request) =>
        await ControlMessageSender.SendRawAsync(CurrentTransport, await _clipboardLane.AnswerAsync(request));
}
