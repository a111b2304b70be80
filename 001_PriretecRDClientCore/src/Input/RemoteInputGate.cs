using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Input;

/// <summary>
/// Host-side remote input admission control.
/// The chosen semantic is "reject stale events instead of replaying them": a per-session
/// sequence gate rejects events whose Sequence lies more than the reorder window behind the
/// newest accepted one, or whose EventId was seen recently. The gate is bound to the
/// authenticated peer so one participant cannot starve another by burning shared sequence numbers.
/// Thread-safe for concurrent session callers; session ids and peers are independent tenants.
/// </summary>
public sealed class RemoteInputGate
{
    private sealed class SessionState
    {
        public readonly object Lock = new object();
        public readonly Queue<Guid> SeenOrder = new();
        public readonly HashSet<Guid> Seen = new();
        /// <summary>
        /// -1 means nothing accepted yet, so the reorder check is skipped until the first accepted
        /// event.
        /// </summary>
        public long LastSequence = -1;
        /// <summary>
        /// Empty means unbound; the first non-empty peer seen by Admit is bound.
        /// </summary>
        public string BoundPeer = "";
        public long Generation;
    }

    private readonly ConcurrentDictionary<string, SessionState> _sessions = new();
    private readonly int _dedupWindow;
    private readonly TimeSpan _maxClockSkew;

    // Small out-of-order tolerance, so slightly late events during fast moves are not rejected.
    private const int ReorderWindow = 64;

    /// <summary>
    /// dedupWindow is a count of remembered event ids; a value of 0 or less keeps none, so
    /// duplicates go undetected.
    /// </summary>
    public RemoteInputGate(int dedupWindow = 4096, int maxClockSkewSeconds = 300)
    {
        _dedupWindow = dedupWindow;
        _maxClockSkew = TimeSpan.FromSeconds(maxClockSkewSeconds);
    }

    private SessionState State(string sessionId) => _sessions.GetOrAdd(sessionId,
        _ => new SessionState { Generation = Interlocked.Read(ref _generation) });

    public void BindPeer(string sessionId, string peerId)
    {
        var state = State(sessionId);
        lock (state.Lock)
            state.BoundPeer = peerId ?? "";
    }

    public void NewGeneration(string sessionId)
    {
        var gen = Interlocked.Increment(ref _generation);
        var state = State(sessionId);
        lock (state.Lock)
        {
            state.Generation = gen;
            state.LastSequence = -1;
            state.Seen.Clear();
            state.SeenOrder.Clear();
        }
    }

    public void RemoveSession(string sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
    }

    /// <summary>
    /// One counter for all sessions; a newly created session takes the current value.
    /// </summary>
    private long _generation;

    /// <summary>Admission decision for one input event. Accepted events advance the gate;
    /// rejected events are never replayed (stale input must not become a surprise click).</summary>
    public bool Admit(RemoteInputEvent e, string authenticatedPeerId,
        bool inputPermitted, bool hostSharing,
        out InputRejectReason reason, out string detail)
    {
        reason = InputRejectReason.None;
        detail = "";
        // Permission checks run before any session state is created, so refused events leave no
        // entry behind.
        if (!inputPermitted)
        {
            reason = InputRejectReason.ScreenInputNotPermitted;
            detail = "input not permitted";
            return false;
        }
        if (!hostSharing)
        {
            reason = InputRejectReason.ScreenSharingInactive;
            detail = "screen sharing inactive";
            return false;
        }
        var state = State(e.SessionId);
        lock (state.Lock)
        {
            // Bind the first input peer. Later input from another peer is rejected, not replaced.
            if (authenticatedPeerId.Length > 0)
            {
                if (state.BoundPeer.Length == 0) state.BoundPeer = authenticatedPeerId;
                else if (!string.Equals(state.BoundPeer, authenticatedPeerId, StringComparison.Ordinal))
                {
                    reason = InputRejectReason.PeerBindingMismatch;
                    detail = "peer binding mismatch";
                    return false;
                }
            }

            // Bounded clock skew: reject events timestamped too far in the past.
            var age = DateTime.UtcNow.Ticks - e.TimestampUtcTicks;
            // Only past timestamps are limited: future ones (negative age) pass, and 0 or negative
            // timestamps skip the check. With the default 300 s, an event 301 s old is rejected.
            if (age > _maxClockSkew.Ticks && e.TimestampUtcTicks > 0)
            {
                reason = InputRejectReason.ClockSkewOutOfBudget;
                detail = $"event age {TimeSpan.FromTicks(age).TotalSeconds:F0}s exceeds budget";
                return false;
            }
            if (state.Seen.Contains(e.EventId))
            {
                reason = InputRejectReason.DuplicateEventId;
                detail = "event id already executed";
                return false;
            }
            // Reorder window: allow small out-of-order (fast movement), reject older sequences.
            if (e.Sequence > 0 && state.LastSequence >= 0 && e.Sequence < state.LastSequence - ReorderWindow)
            {
                reason = InputRejectReason.StaleSequence;
                detail = $"seq={e.Sequence} < last={state.LastSequence} - {ReorderWindow}";
                return false;
            }
            // Dedup cache stays bounded; the oldest ids are evicted first.
            state.Seen.Add(e.EventId);
            state.SeenOrder.Enqueue(e.EventId);
            while (state.SeenOrder.Count > _dedupWindow && state.SeenOrder.Count > 0)
                state.Seen.Remove(state.SeenOrder.Dequeue());
            // LastSequence only moves forward; a late event inside the window does not lower it.
            if (e.Sequence > state.LastSequence) state.LastSequence = e.Sequence;
        }
        return true;
    }
}
