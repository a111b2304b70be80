/*
 * Tracks a media session's phase under a lock and accepts only the moves listed in IsAllowed.
 * Callers drive it through TryTransition or its Fail and End shortcuts. Every call, accepted or
 * rejected, stores a MediaTransition in LastTransition and LastReason, logs it, and raises
 * StateChanged after the lock is released. The first accepted move into a state that
 * MediaPhaseMap.IsMediaConfirmed reports as confirmed sets FirstFrameAckMs, measured from when the
 * instance was constructed.
 */
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The transport / fallback / media phases are separate and a phase is only reported as "media-confirmed" when the
/// remote STREAM FRAME has actually been displayed (or, for audio-only sessions,
/// the session was explicitly configured audio-only) — never after a transport
/// ACK or an empty TURN candidate receive.
///
/// Legal transitions only (staying in the current state is always allowed):
///   Idle → SignalingConnected → (DirectNegotiating | TurnNegotiating |
///        WebSocketRelayPendingAck | MediaUnavailable)
///        → *PendingFrameAck → *MediaConfirmed | WebSocketRelayActive
///        → (MediaUnavailable | SessionDisconnected).
/// </summary>
public sealed class MediaSessionStateMachine
{
    private readonly ILogger? _logger;
    /// <summary>
    /// Read and written only inside _gate. The constructor may start it in any state, not just
    /// Idle.
    /// </summary>
    private MediaSessionState _current;
    private readonly object _gate = new();
    /// <summary>
    /// Baseline for FirstFrameAckMs. It is taken when the object is built, not when Idle or
    /// SignalingConnected is entered.
    /// </summary>
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// Updated on rejected transitions too, so it holds the reason of the latest attempt, not the
    /// reason for the current state.
    /// </summary>
    public string LastReason { get; private set; } = "";

    public MediaSessionStateMachine(ILogger? logger = null, MediaSessionState initial = MediaSessionState.Idle)
    {
        _logger = logger;
        _current = initial;
    }

    public MediaSessionState Current { get { lock (_gate) return _current; } }
    public MediaTransition? LastTransition { get; private set; }
    /// <summary>
    /// Set at most once and never cleared. For example, if a confirmed state is reached 1500 ms
    /// after construction, it stays 1500 even after a later fallback and re-confirmation.
    /// </summary>
    public double? FirstFrameAckMs { get; private set; }

    /// <summary>
    /// Raised for rejected attempts as well, so handlers must check Accepted. It is invoked outside
    /// the lock, so handlers may call back into this machine without deadlocking.
    /// </summary>
    public event Action<MediaTransition>? StateChanged;

    public bool TryTransition(MediaSessionState next, string reason)
    {
        MediaTransition t;
        lock (_gate)
        {
            // The check and the state change happen under one lock, so two racing callers cannot
            // both pass IsAllowed against the same stale state.
            var from = _current;
            var allowed = IsAllowed(from, next);
            if (allowed)
            {
                _current = next;
                LastReason = reason;
                t = new MediaTransition(from, next, reason, true, DateTimeOffset.UtcNow);
                // Only the first confirmation counts, so a later reconfirmation after fallback
                // does not overwrite the first-frame latency.
                if (!FirstFrameAckMs.HasValue && MediaPhaseMap.IsMediaConfirmed(next))
                    FirstFrameAckMs = (t.AtUtc - _startedUtc).TotalMilliseconds;
            }
            else
            {
                // A rejected attempt with an empty reason is recorded as TRANSITION_REJECTED, so
                // LastReason is never blank after a rejection.
                t = new MediaTransition(_current, next,
                    string.IsNullOrEmpty(reason) ? $"TRANSITION_REJECTED" : reason,
                    false, DateTimeOffset.UtcNow);
            }
            LastReason = t.Reason;
            LastTransition = t;
        }

        // Logging happens after the lock is released, so slow log sinks do not block other
        // threads.
        if (!t.Accepted)
            _logger?.LogWarning("[MEDIA-STATE] Rejected {From} → {To} (reason={Reason})", t.From, t.To, t.Reason);
        else
            _logger?.LogInformation("[MEDIA-STATE] {From} → {To} (reason={Reason}, at={At:O})", t.From, t.To, t.Reason, t.AtUtc);

        // The handler list is read once here. Handlers run on the caller's thread, and an
        // exception from one propagates out of TryTransition after the state has already changed.
        StateChanged?.Invoke(t);
        return t.Accepted;
    }

    /// <summary>
    /// Both return false when the move is rejected. For example, Fail from SessionDisconnected is
    /// refused because that state accepts no exits.
    /// </summary>
    public bool Fail(string reason) => TryTransition(MediaSessionState.MediaUnavailable, reason);
    public bool End(string reason = "SESSION_ENDED") => TryTransition(MediaSessionState.SessionDisconnected, reason);

    /// <summary>
    /// Checking from == to first makes staying in any state legal, including SessionDisconnected.
    /// Such a no-op still counts as accepted, is logged, and raises StateChanged. Any state not
    /// listed falls to the final arm and is rejected.
    /// </summary>
    private static bool IsAllowed(MediaSessionState from, MediaSessionState to) => from == to || from switch
    {
        MediaSessionState.Idle => to is MediaSessionState.SignalingConnected or MediaSessionState.SessionDisconnected,
        MediaSessionState.SignalingConnected => to is MediaSessionState.DirectNegotiating or MediaSessionState.TurnNegotiating or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.DirectNegotiating => to is MediaSessionState.DirectPendingFrameAck or MediaSessionState.TurnNegotiating or MediaSessionState.TurnPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.TurnNegotiating => to is MediaSessionState.TurnPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.DirectPendingFrameAck => to is MediaSessionState.DirectMediaConfirmed or MediaSessionState.DirectNegotiating or MediaSessionState.TurnNegotiating or MediaSessionState.TurnPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.DirectMediaConfirmed => to is MediaSessionState.DirectNegotiating or MediaSessionState.TurnPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.TurnPendingFrameAck => to is MediaSessionState.TurnMediaConfirmed or MediaSessionState.DirectNegotiating or MediaSessionState.DirectPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.TurnMediaConfirmed => to is MediaSessionState.DirectNegotiating or MediaSessionState.DirectPendingFrameAck or MediaSessionState.WebSocketRelayPendingAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.WebSocketRelayPendingAck => to is MediaSessionState.WebSocketRelayActive or MediaSessionState.DirectNegotiating or MediaSessionState.DirectPendingFrameAck or MediaSessionState.TurnPendingFrameAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        MediaSessionState.WebSocketRelayActive => to is MediaSessionState.DirectNegotiating or MediaSessionState.DirectPendingFrameAck or MediaSessionState.TurnPendingFrameAck or MediaSessionState.MediaUnavailable or MediaSessionState.SessionDisconnected,
        // ── Recoverable: MediaUnavailable → negotiation / pending states (no full teardown) ──
        // After a frame-ACK timeout, a later display/audio path may still lead
        // to media-confirmed in the same session.
        MediaSessionState.MediaUnavailable => to switch
        {
            MediaSessionState.SignalingConnected or
            MediaSessionState.DirectNegotiating or
            MediaSessionState.TurnNegotiating or
            MediaSessionState.DirectPendingFrameAck or
            MediaSessionState.TurnPendingFrameAck or
            MediaSessionState.WebSocketRelayPendingAck => true,
            _ => to == MediaSessionState.SessionDisconnected,
        },
        MediaSessionState.SessionDisconnected => false,
        _ => false,
    };
}
