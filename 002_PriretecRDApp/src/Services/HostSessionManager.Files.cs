/*
 * Exposes the current session's TCP file link and re-raises that session's transfer events at
 * manager level. Both properties read CurrentSession on each access and are null while there is
 * none.
 */
using Priretec.RD.App.Services.Models;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network.Tcp;

namespace Priretec.RD.App.Services;

/// <summary>The current session's TCP file link, as Home shows it.</summary>
public sealed partial class HostSessionManager
{
    public event Action<FileTransferState>? OnTcpFileTransferChanged;
    public event Action<FileTransferState>? OnTcpFileIncomingRequest;

    public TcpFileLinkCoordinator? TcpFileLink => CurrentSession?.TcpFileLink;
    public TcpFileTransferSession? TcpFileSession => TcpFileLink?.Session;

    /// <summary>
    /// The lambdas read the manager's events when the session raises them, so handlers added later
    /// still receive them.
    /// </summary>
    partial void WireFiles(HostSession session)
    {
        session.OnTransferChanged += s => OnTcpFileTransferChanged?.Invoke(s);
        session.OnIncomingTransfer += s => OnTcpFileIncomingRequest?.Invoke(s);
    }
}
