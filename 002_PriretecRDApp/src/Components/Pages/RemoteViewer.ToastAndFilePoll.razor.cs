/*
 * Handles a remote session's short-lived viewer UI: timed status toasts, a delayed key-up and TCP
 * file transfers. Accept, cancel and resume call the active session's file link, then reload the
 * displayed transfer list. A timer loop polls that list, raises the incoming-request dialog once
 * per new pending transfer, and re-renders only when something may have changed. Work started on
 * the thread pool goes back through InvokeAsync or SafeInvoke before it updates component fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Priretec.RD.Client.Core.FileTransfer;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.Common.Protocol;
using Priretec.RD.App.Services.Models;

namespace Priretec.RD.App.Components.Pages;

public partial class RemoteViewer : ComponentBase, IAsyncDisposable
{
    private sealed partial record ImageSizePreset;

    /// <summary>
    /// Shows a status message, then clears it 4 seconds later unless a later toast took its place.
    /// Both steps run on the renderer's dispatcher and do nothing once the component is disposed.
    /// </summary>
    private void ShowToast(string message)
    {
        // Each toast takes a new serial. If toast 1 is followed by toast 2 two seconds later,
        // toast 1's timer at 4 s sees serial 2 and leaves the message, which toast 2 then clears
        // at 6 s.
        var toast = Interlocked.Increment(ref _toastSerial);
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;

            _toastMessage = message;
            StateHasChanged();

            // A lost circuit is ignored silently; other refocus failures are only logged, so the
            // toast still shows.
            try { await RefocusCanvasAsync(); } catch (JSDisconnectedException) { } catch (Exception ex) { Logger.LogDebug(ex, "Canvas refocus after toast failed"); }
        });

        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            // Skips the dispatch after disposal; a disposal that races this check ends in the
            // ignored ObjectDisposedException.
            if (_disposed) return;

            try
            {
                await InvokeAsync(() =>
                {
                    // A later toast is cleared by its own timer.
                    if (_disposed || toast != _toastSerial) return;
                    _toastMessage = null;
                    StateHasChanged();
                });
            }
            catch (ObjectDisposedException) { }
        });
    }

    private void SendControlKeyUp(string key, KeyModifiers modifiers)
    {
        _ = Task.Run(async () =>
        {
            // The key-up follows 50 ms later, waited off the render thread and then marshalled
            // back to send the input.
            await Task.Delay(50);
            await InvokeAsync(() => SendInputToActiveSession(new InputEvent.KeyUp(key, modifiers)));
        });
    }

    private async Task ResumeOutgoingFileTransferAsync(Guid fileId)
    {
        var session = _activeSession?.TcpFileLink?.Session;
        if (session is null) return;

        try { await session.ResumeSendAsync(fileId, CancellationToken.None); }
        catch (Exception ex) { Logger.LogWarning(ex, "Resuming send {FileId} from a restart failed", fileId); }

        // Both lists are reloaded whether the resume succeeded or was logged as failed.
        _resumableOutgoing = ResumableTransferStore.ListOutgoing();
        _tcpFileTransfers = _activeSession?.TcpFileLink?.Session?.GetTransfersForDisplay().ToList()
            ?? new List<FileTransferState>();
        StateHasChanged();
    }

    private async Task AcceptViewerFileAsync((Guid TransferId, string SavePath) args)
    {
        var session = _activeSession?.TcpFileLink?.Session;
        // The pending request and the dialog mode are cleared before accepting, so the dialog
        // leaves the request view even when no session exists.
        _pendingFileTransfer = null;
        _fileDialogMode = Priretec.RD.App.Components.FileTransfer.FileTransferDialog.DialogMode.ActiveTransfers;

        if (session is not null)
        {
            // Only the folder of the chosen path is passed on; the chosen file name itself is not
            // given to the session.
            var saveDirectory = System.IO.Path.GetDirectoryName(args.SavePath);
            // A bare file name such as "a.txt" gives no directory, so the file is saved to the
            // default download folder (Downloads, else the Desktop; the Desktop is empty on Linux).
            if (string.IsNullOrEmpty(saveDirectory))
            {
                saveDirectory = ClipboardFileDownloader.DefaultDirectory();
            }

            try
            {
                await session.AcceptTransferAsync(args.TransferId, saveDirectory, _viewerFileCts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: viewer accept failed for {TransferId}", args.TransferId);
                ShowToast($"پذیرش فایل ناموفق بود: {ex.Message}");
            }
        }

        _tcpFileTransfers = session?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
        StateHasChanged();
    }

    private async Task CancelViewerTransferAsync(Guid transferId)
    {
        var session = _activeSession?.TcpFileLink?.Session;
        if (session is not null)
        {
            try { await session.CancelTransferAsync(transferId, _viewerFileCts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "TCP file: viewer cancel failed for {TransferId}", transferId);
            }
        }

        _tcpFileTransfers = session?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
        StateHasChanged();
    }

    /// <summary>
    /// Ids of incoming requests already raised, so a transfer still pending on later ticks does not
    /// reopen the dialog.
    /// </summary>
    private readonly HashSet<Guid> _incomingShownIds = new();

    private async Task StartViewerFilePollAsync()
    {
        try
        {
            while (await _filePollTimer.WaitForNextTickAsync(_filePollCts.Token))
            {
                // After disposal, ticks are skipped rather than ending the loop.
                if (_disposed) continue;

                var session = _activeSession;
                var tcpFileLink = session?.TcpFileLink;

                var transfers = tcpFileLink?.Session?.GetTransfersForDisplay().ToList() ?? new List<FileTransferState>();
                // Takes only the first new pending request; any others are found on later ticks
                // once this one is recorded.
                var latestIncoming = transfers.FirstOrDefault(t =>
                    t.Direction == FileTransferDirection.Incoming &&
                    t.Status == FileTransferStatus.PendingApproval &&
                    t.TransferId != _lastIncomingShown &&
                    !_incomingShownIds.Contains(t.TransferId));
                var currentLinkStatus = BuildLinkStatus(tcpFileLink);

                if (_showFileTransferDialog && _fileDialogMode == Priretec.RD.App.Components.FileTransfer.FileTransferDialog.DialogMode.ClipboardFiles)
                    RefreshClipboardDownloads(session);

                // While the dialog is open, every tick re-renders so progress stays current;
                // otherwise a render needs a new request or a changed link status.
                var changed = _showFileTransferDialog
                    || latestIncoming is not null
                    || currentLinkStatus != _lastLinkStatus;

                if (!changed) continue;

                if (latestIncoming is not null)
                {
                    // Recorded on the poll thread before the dispatch, so the next tick cannot
                    // pick the same request again.
                    _lastIncomingShown = latestIncoming.TransferId;
                    _incomingShownIds.Add(latestIncoming.TransferId);
                }

                SafeInvoke(() =>
                {
                    _tcpFileTransfers = transfers;
                    _lastLinkStatus = currentLinkStatus;

                    if (latestIncoming is not null)
                    {
                        _pendingFileTransfer = latestIncoming;
                        _fileDialogMode = Priretec.RD.App.Components.FileTransfer.FileTransferDialog.DialogMode.IncomingRequest;
                        _showFileTransferDialog = true;
                    }

                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure ends polling for the rest of the component's life.
            Logger.LogWarning(ex, "Viewer TCP file poll stopped");
        }
    }
}
