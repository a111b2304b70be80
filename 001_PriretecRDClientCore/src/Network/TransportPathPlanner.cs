using System;
using System.Collections.Generic;
using System.Linq;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Negative CurrentLayerMs means the held time is unknown, and a MinimumActiveMs of zero or less
/// means no minimum; either way only ProofPending can hold the layer. The default value (0, 0,
/// false) never holds.
/// </summary>
public readonly record struct PathTiming(
    long CurrentLayerMs,
    long MinimumActiveMs,
    bool ProofPending = false)
{
    /// <summary>
    /// -1 marks the held time as unknown and 0 asks for no minimum, so this value is never too
    /// young to leave.
    /// </summary>
    public static readonly PathTiming Unconstrained = new(-1, 0);

    /// <summary>
    /// A pending proof holds the layer whatever the clock says. Otherwise it holds only with both a
    /// minimum and a known time, e.g. 1500ms held of 3000ms is too young, and 3000ms of 3000ms is
    /// not.
    /// </summary>
    public bool IsTooYoungToLeave =>
        ProofPending || (MinimumActiveMs > 0 && CurrentLayerMs >= 0 && CurrentLayerMs < MinimumActiveMs);

    public override string ToString() =>
        $"layer held for {CurrentLayerMs}ms of {MinimumActiveMs}ms minimum" +
        (ProofPending ? " (its proof of carrying media is still pending)" : "");
}

/// <summary>
/// Where the path goes after one is judged, and where it goes when a relay's lease is found gone.
///
/// This is where the policy stops being three numbers. Two different things led to a downgrade,
/// and they want opposite answers:
///
/// <para>
/// A path can FAIL while its hole is still there. The direct path can answer a ping every second
/// and carry no media at all, one NAT rebind down from it. No amount of answering the ping fixes
/// that, so a path with no evidence of carrying media never gets the benefit of the doubt, and
/// there is no state in which it is "still carrying" the session.
/// </para>
///
/// <para>
/// A TURN relay's lease EXPIRES, and expiring is not failing. After a refresh failure the old
/// allocation is already dead; the only move that does anything is to step away from it, and only
/// to somewhere else that can really carry the session.
/// </para>
/// </summary>
public static class TransportPathPlanner
{
    /// <summary>
    /// The relay's lease is gone.
    ///
    /// A direct path that is carrying the session is not moved by a relay ending: the thing that
    /// was on its way out was the thing this session was not on top of.
    /// </summary>
    public static PathMove AfterTurnLeaseLost(TransportLayer current, PathAvailability available)
    {
        // The direct path is preferred over the WebSocket relay, and None comes only when neither
        // is available. A session on the WebSocket relay or on None stays put.
        return current switch
        {
            TransportLayer.DirectUdp =>
                new PathMove(current, current, "the relay lease expired, but the direct path is what carries this session"),
            TransportLayer.TurnRelay when available.DirectUdpUsable =>
                new PathMove(current, TransportLayer.DirectUdp, "the relay lease is gone and the direct path is proven",
                    "P2P_RECOVERY_SUCCESS", "TURN_ALLOCATION_FAILED"),
            TransportLayer.TurnRelay when available.WebSocketRelayLive =>
                new PathMove(current, TransportLayer.WebSocketRelay, "the relay lease is gone and nothing else is proven",
                    "RELAY_FALLBACK", "TURN_ALLOCATION_FAILED"),
            TransportLayer.TurnRelay =>
                new PathMove(current, TransportLayer.None, "the relay lease is gone and no other layer can carry the session",
                    "SESSION_DISCONNECTED", "TURN_ALLOCATION_FAILED"),
            _ => new PathMove(current, current, "no relay was carrying this session")
        };
    }

    /// <summary>
    /// Only Unstable, NoMedia and MediaCollapsed can move the session. Every other verdict returns
    /// the stay move, with its reason taken from VerdictReason.
    /// </summary>
    public static PathMove AfterFailure(
        TransportLayer current,
        PathAvailability available,
        PathVerdict verdict,
        string evidenceCode,
        PathTiming timing = default)
    {
        // Defaulted so a call that predates the cause is told nothing — and the planner, finding
        // nothing to read, falls back to the move it always made. Nothing is promoted on a reading
        // this method did not receive, and nothing is refused because of it either.
        var stay = new PathMove(current, current, VerdictReason(verdict), EvidenceCode: evidenceCode);

        // Latency, jitter and loss leave media flowing: the call plays on a degraded link, and going
        // to the relay trades that for certainly worse. Keep it until the media stops or collapses.
        if (verdict == PathVerdict.Unstable)
        {
            // Instability only ever moves a direct path, and only to TURN. It never moves to the
            // WebSocket relay, and a session already on a relay stays.
            if (current != TransportLayer.DirectUdp || !available.TurnRelayUsable)
                return new(current, current, available.TurnRelayUsable
                    ? "this layer is already the one the relay would improve on"
                    : "no TURN relay can carry this session, so an unstable direct path stays",
                    EvidenceCode: evidenceCode);

            // What the instability is ABOUT. Latency, jitter and loss leave media flowing, so the
            // call plays on a degraded link and going to the relay trades that for certainly worse -
            // keep it. Delivery the peer never acknowledges is the opposite: the path carries
            // nothing.
            var cause = CauseOf(evidenceCode);
            // Only unacknowledged delivery gets past this check. Latency, jitter, loss, and any
            // unrecognised or null code become Unknown and stay. The cause is checked before the
            // timing, so the minimum hold only matters once the cause is fatal.
            if (!CannotCarryMedia(cause))
                return new(current, current, $"{CauseWord(cause)} is answered by the encoder ladder, not by another path",
                    EvidenceCode: evidenceCode);

            // And what stops flapping between two bad links. Leaving the layer acted on costs a full
            // recovery for the trip back, so a path is not left the instant it is convicted - it is
            // allowed the minimum time a verdict has to mean anything.
            if (timing.IsTooYoungToLeave)
                return new(current, current, $"the current layer has carried the session for {timing.CurrentLayerMs}ms, under the {timing.MinimumActiveMs}ms it has to hold before leaving it counts as flapping",
                    EvidenceCode: evidenceCode);

            // Reached only from the direct path, with TURN usable, delivery not acknowledged, and
            // the layer no longer too young.
            return new(current, TransportLayer.TurnRelay,
                "the direct path carries media badly",
                "TURN_RELAY_FALLBACK", evidenceCode);
        }

        // Timing is never read past this point, so a layer that stops carrying media is left even
        // if it was only just entered.
        if (verdict is not (PathVerdict.NoMedia or PathVerdict.MediaCollapsed))
            return stay;

        // Arms are tried in order: a direct path tries TURN before the WebSocket relay, and TURN
        // can only fall to the WebSocket relay. Whatever matches no arm, including a current layer
        // of None, ends as SESSION_DISCONNECTED.
        return current switch
        {
            TransportLayer.DirectUdp when available.TurnRelayUsable =>
                new(current, TransportLayer.TurnRelay, "direct path no longer carries media",
                    "TURN_RELAY_FALLBACK", evidenceCode),
            TransportLayer.DirectUdp when available.WebSocketRelayLive =>
                new(current, TransportLayer.WebSocketRelay, "no TURN relay is usable for this session",
                    "RELAY_FALLBACK", evidenceCode),
            TransportLayer.TurnRelay when available.WebSocketRelayLive =>
                new(current, TransportLayer.WebSocketRelay, "the TURN relay no longer carries media",
                    "RELAY_FALLBACK", evidenceCode),
            TransportLayer.WebSocketRelay =>
                new(current, current, "the server relay is already the last layer", EvidenceCode: evidenceCode),
            _ => new(current, TransportLayer.None, "nothing is left to carry the session",
                "SESSION_DISCONNECTED", evidenceCode)
        };
    }

    /// <summary>
    /// What an INSTABILITY is about, read off its evidence code. A code that names no cause is
    /// read as an unknown cause.
    /// </summary>
    public static PathCause CauseOf(string? evidenceCode) => evidenceCode switch
    {
        "PATH_UNSTABLE_RTT" => PathCause.Latency,
        "PATH_UNSTABLE_JITTER" => PathCause.Jitter,
        "PATH_UNSTABLE_LOSS" => PathCause.Loss,
        "PATH_UNSTABLE_DELIVERY" => PathCause.DeliveryNotAcknowledged,
        _ => PathCause.Unknown,
    };

    /// <summary>
    /// Is this cause one the media path cannot survive, so that leaving it is right rather than
    /// premature? Nothing acknowledging delivery is, because "nothing" is the bad end of every
    /// scale the media can degrade on.
    /// </summary>
    public static bool CannotCarryMedia(PathCause cause) =>
        cause == PathCause.DeliveryNotAcknowledged;

    /// <summary>
    /// Used only in the reason for keeping the path, so it never chooses a move.
    /// </summary>
    private static string CauseWord(PathCause cause) => cause switch
    {
        PathCause.Latency => "latency over its line",
        PathCause.Jitter => "jitter over its line",
        PathCause.Loss => "packet loss over its line",
        PathCause.DeliveryNotAcknowledged => "delivery the peer does not acknowledge",
        _ => "instability of an unnamed cause",
    };

    /// <summary>
    /// Where to move when a layer better than the one a session is on may be usable again.
    ///
    /// Layers already attempted in this window are skipped; the best remaining usable one is chosen.
    /// </summary>
    public static PathMove AfterRecovery(
        TransportLayer current,
        PathAvailability available,
        IReadOnlyCollection<TransportLayer> alreadyAttempted)
    {
        // The order of each array is the order of preference, with the direct path first.
        // DirectUdp and None have nothing better to try, so they fall straight through to the stay
        // move.
        var better = current switch
        {
            TransportLayer.WebSocketRelay => new[] { TransportLayer.DirectUdp, TransportLayer.TurnRelay },
            TransportLayer.TurnRelay => new[] { TransportLayer.DirectUdp },
            _ => Array.Empty<TransportLayer>()
        };

        foreach (var layer in better)
        {
            // A layer that was already attempted is skipped even if it now reports usable, so one
            // window never tries the same layer twice.
            if (alreadyAttempted.Contains(layer))
                continue;

            if (layer == TransportLayer.DirectUdp && available.DirectUdpUsable)
                return new(current, layer, "the direct path is usable again", "P2P_RECOVERY_SUCCESS");

            // This is reached only after the direct path was skipped or found unusable, which is
            // what the reason text relies on.
            if (layer == TransportLayer.TurnRelay && available.TurnRelayUsable)
                return new(current, layer, "the TURN relay is usable and the direct path is not", "TURN_RELAY_FALLBACK");
        }

        return new(current, current,
            better.Length == 0
                ? "this is already the best layer available"
                : "every better layer has been attempted in this window");
    }

    /// <summary>
    /// The fallback covers every verdict not named here, so a verdict added later still gets a
    /// reason.
    /// </summary>
    private static string VerdictReason(PathVerdict verdict) => verdict switch
    {
        PathVerdict.Healthy => "the path answers and delivers",
        PathVerdict.Recovered => "the quiet direction started answering again",
        PathVerdict.Degraded => "one direction is quiet while the other still delivers media",
        PathVerdict.Suspicious => "not enough consecutive failures to act on",
        _ => "the path is not condemned by this evidence",
    };
}
