/*
 * Restores an adopted link after each loss for as long as the coordinator runs. It waits for the
 * session to report the link lost, then retries host or viewer renegotiation until one succeeds or
 * ReconnectBudget runs out. After a success it records the restored link and waits for the next
 * loss; otherwise it tells the session to give up.
 */
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network.Tcp;

public sealed partial class TcpFileLinkCoordinator
{
    /// <summary>
    /// Keeps an adopted link alive: on every loss it renegotiates within
    /// <see cref="ReconnectBudget"/>, backing off between attempts, while the session holds its
    /// transfers paused; when the budget is spent the session gives up and fails them.
    /// </summary>
    private async Task SuperviseLinkAsync(TcpFileTransferSession session, bool isHost, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0)
        {
            string reason;
            try { reason = await session.WaitForLinkLostAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (Volatile.Read(ref _disposed) != 0) return;

            // Whether to offer a direct path again is decided once per loss, from the link kind
            // that was in use when the link was lost.
            var relayOnly = !ShouldOfferDirectOnReconnect(session.LinkKind, RetryDirectOnRelayReconnect);
            _logger.LogInformation("TCP_FILE_RECONNECT_START {SessionId} reason={Reason} relayOnly={RelayOnly}", _sessionId, reason, relayOnly);
            // Each loss gets a fresh deadline, and every attempt for that loss shares it.
            var deadline = Environment.TickCount64 + (long)ReconnectBudget.TotalMilliseconds;
            var restored = false;
            for (var attempt = 1; !restored; attempt++)
            {
                var left = TimeSpan.FromMilliseconds(deadline - Environment.TickCount64);
                if (left <= TimeSpan.Zero) break;
                try
                {
                    await Task.Delay(ReconnectDelayFor(attempt, left, isHost), ct).ConfigureAwait(false);
                    // The delay uses up budget, so the time left is measured again and passed to
                    // the negotiation as its limit.
                    left = TimeSpan.FromMilliseconds(deadline - Environment.TickCount64);
                    if (left <= TimeSpan.Zero) break;
                    if (isHost) await NegotiateHostReconnectAsync(session, left, ct, relayOnly).ConfigureAwait(false);
                    else await NegotiateViewerReconnectAsync(session, left, ct, relayOnly).ConfigureAwait(false);
                    restored = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested || Volatile.Read(ref _disposed) != 0)
                {
                    // Only cancellation of the supervisor or disposal ends supervision here; any
                    // other cancellation counts as a failed attempt, and the loop retries.
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("TCP_FILE_RECONNECT_ATTEMPT_FAILED {SessionId} attempt={Attempt}: {Error}", _sessionId, attempt, ex.Message);
                }
            }
            if (!restored)
            {
                _logger.LogWarning("TCP_FILE_RECONNECT_GAVE_UP {SessionId} after {Seconds}s: {Reason}", _sessionId, ReconnectBudget.TotalSeconds, reason);
                session.GiveUpReconnect(reason);
                return;
            }
            // Records the tick at which the link came back before the loop returns to waiting for
            // the next loss.
            Volatile.Write(ref _linkEstablishedAtTick, Environment.TickCount64);
            session.RecordTimeline("reconnect", $"link restored ({session.LinkKind}) after: {reason}");
            _logger.LogInformation("TCP_FILE_RECONNECTED {SessionId} path={Path}", _sessionId, session.LinkKind);
        }
    }
}
