using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.App.Services.Models;

/// <summary>The session's TCP file link: this side dials the host's candidates, else the server's relay.</summary>
public sealed partial class ViewerSession
{
    /// <summary>The host's file-link messages that came before this side's link existed.</summary>
    private readonly List<SignalingMessage> _earlyFileSignals = [];

    public TcpFileLinkCoordinator? TcpFileLink { get; private set; }
    public bool FilePathIsDirect => TcpFileLink?.LinkKind == TcpFileLinkKind.Direct;

    /// <summary>Asks the host to send the rest of a file this side holds part of.</summary>
    public Task RequestFileResumeAsync(Guid fileId, long confirmedBytes) =>
        Send(new { type = "resumeFile", fileId, offset = confirmedBytes }, ControlTier.Confirmed);

    partial void StartFileLink()
    {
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

    /// <summary>The host holds part of a file this side sent: send the rest.</summary>
    partial void HandleFileControl(string type, JsonObject node)
    {
        if (TcpFileLink?.Session is not { } files || node["fileId"]?.GetValue<Guid>() is not { } fileId) return;
        _ = files.ResumeSendAsync(fileId).ContinueWith(
            t => _log.LogWarning(t.Exception, "Resume of {File} failed", fileId), TaskContinuationOptions.OnlyOnFaulted);
    }
}
