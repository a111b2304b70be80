using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Input;

/// <summary>
/// Tracks which keys/buttons the remote peer holds DOWN so dropped input stops can never leave the
/// host's machine with a stuck modifier/button. Session-end paths snapshot this pad and emit a
/// synthetic release for every entry. Scroll is a bounded stream and deliberately not tracked.
/// </summary>
public sealed class InputStateTracker
{
    private sealed class SessionState
    {
        public readonly object Lock = new object();
        // Keyed by the tracked key identity ("vk:" or "scan:", see KeyIdentity); the value keeps
        // the original down event so its release can be built from it.
        public readonly Dictionary<string, RemoteInputEvent> KeysDown = new();
        public readonly HashSet<int> ButtonsDown = new();
        /// <summary>
        /// Bits 1 Control, 2 Shift, 4 Alt, 8 Meta. Down events only set bits and key ups never
        /// clear them, so ReleaseAll releases every modifier seen since the pad was created.
        /// </summary>
        public int ModifierMask;
    }

    private readonly ConcurrentDictionary<string, SessionState> _sessions = new();

    private static SessionState State(ConcurrentDictionary<string, SessionState> sessions, string id)
        => sessions.GetOrAdd(id, _ => new SessionState());

    /// <summary>Record what a peer event leaves pressed (down adds, up removes).</summary>
    public void Track(string sessionId, RemoteInputEvent e)
    {
        var state = State(_sessions, sessionId);
        lock (state.Lock)
        {
            // Other event types, such as moves and scroll, leave the pad unchanged.
            switch (e.Type)
            {
                case RemoteInputEventType.KeyDown:
                    // A repeated down overwrites the stored event, so each key gets one release
                    // built from its latest down.
                    state.KeysDown[KeyIdentity(e, "vk")] = e;
                    state.ModifierMask |= e.Modifiers;
                    break;
                case RemoteInputEventType.ScanCodeDown:
                    state.KeysDown[KeyIdentity(e, "scan")] = e;
                    state.ModifierMask |= e.Modifiers;
                    break;
                case RemoteInputEventType.KeyUp:
                    // An up for a key that is not tracked is a no-op.
                    state.KeysDown.Remove(KeyIdentity(e, "vk"));
                    break;
                case RemoteInputEventType.ScanCodeUp:
                    state.KeysDown.Remove(KeyIdentity(e, "scan"));
                    break;
                case RemoteInputEventType.MouseDown:
                    // A set, so a repeated down of one button yields a single release.
                    state.ButtonsDown.Add(e.Button);
                    break;
                case RemoteInputEventType.MouseUp:
                    state.ButtonsDown.Remove(e.Button);
                    break;
            }
        }
    }

    /// <summary>
    /// Remove the session's pad and return synthetic release events (up only) for everything
    /// still down. The snapshot and clear happen under the pad's lock, so a concurrent Track
    /// that fetched the pad first either lands before the snapshot or mutates an unreachable pad.
    /// </summary>
    public IReadOnlyList<RemoteInputEvent> ReleaseAll(string sessionId)
    {
        // The pad is detached first, so a later Track starts a new pad. An unknown session yields
        // an empty list.
        if (!_sessions.TryRemove(sessionId, out var state)) return Array.Empty<RemoteInputEvent>();
        List<RemoteInputEvent> releases;
        lock (state.Lock)
        {
            // The extra 4 covers at most one release per modifier bit.
            releases = new List<RemoteInputEvent>(state.KeysDown.Count + state.ButtonsDown.Count + 4);
            var now = DateTime.UtcNow.Ticks;
            // Synthetic sequences count down from -1, e.g. two keys and a button get -1, -2, -3.
            // RemoteInputGate skips its stale check for sequences of 0 or less.
            long seq = 0;
            foreach (var down in state.KeysDown.Values)
            {
                bool native = down.Type == RemoteInputEventType.ScanCodeDown;
                // The copy keeps the down event's SessionId and key fields, so its identity
                // matches the tracked key.
                releases.Add(down with
                {
                    Type = native ? RemoteInputEventType.ScanCodeUp : RemoteInputEventType.KeyUp,
                    EventId = Guid.NewGuid(),
                    Sequence = --seq,
                    TimestampUtcTicks = now,
                    // Modifiers are released separately from the accumulated mask below.
                    Modifiers = 0
                });
            }
            // Button releases carry no position: coordinates and capture size are zero.
            foreach (var button in state.ButtonsDown)
                releases.Add(new RemoteInputEvent
                {
                    Type = RemoteInputEventType.MouseUp, Button = button,
                    EventId = Guid.NewGuid(), Sequence = --seq, SessionId = sessionId,
                    TimestampUtcTicks = now, X = 0, Y = 0, CaptureWidth = 0, CaptureHeight = 0
                });
            // Modifiers can be pressed without a tracked keydown event (e.g. a peer's modifier-only
            // chord), synthesize explicit Control/Shift/Alt/Meta KeyUp from the accumulated mask.
            if ((state.ModifierMask & 1) != 0)
                releases.Add(ModifierRelease(sessionId, "Control", ref seq, now));
            if ((state.ModifierMask & 2) != 0)
                releases.Add(ModifierRelease(sessionId, "Shift", ref seq, now));
            if ((state.ModifierMask & 4) != 0)
                releases.Add(ModifierRelease(sessionId, "Alt", ref seq, now));
            if ((state.ModifierMask & 8) != 0)
                releases.Add(ModifierRelease(sessionId, "Meta", ref seq, now));
            state.KeysDown.Clear();
            state.ButtonsDown.Clear();
            state.ModifierMask = 0;
        }
        return releases;
    }

    /// <summary>Release synthetics for every session (process shutdown / reload).</summary>
    public IReadOnlyList<RemoteInputEvent> ReleaseAllSessions()
    {
        var all = new List<RemoteInputEvent>();
        // Only ids present at this snapshot are released; an id removed concurrently yields
        // nothing.
        foreach (var id in _sessions.Keys.ToArray()) all.AddRange(ReleaseAll(id));
        return all;
    }

    /// <summary>Build a synthetic KeyUp for a named modifier key.</summary>
    private static RemoteInputEvent ModifierRelease(string sessionId, string key, ref long seq, long now)
        => new()
        {
            Type = RemoteInputEventType.KeyUp, KeyName = key, KeyCode = "", EventId = Guid.NewGuid(),
            Sequence = --seq, SessionId = sessionId, TimestampUtcTicks = now
        };

    // Stable tracked-key identity: a key that went down as a native scan code is keyed
    // "scan:" + ScanCode:VirtualKey and is only released by a scan-code up; other keys use
    // "vk:" + KeyCode, falling back to "vk:" + KeyName when no KeyCode is given.
    private static string KeyIdentity(RemoteInputEvent e, string kind) => kind switch
    {
        "scan" => $"scan:{e.ScanCode}:{e.VirtualKey}",
        _ when !string.IsNullOrEmpty(e.KeyCode) => "vk:" + e.KeyCode,
        _ => "vk:" + e.KeyName,
    };

    /// <summary>Snapshot counts for diagnostics/UI.</summary>
    public (int keys, int buttons, int modifierMask) Snapshot(string sessionId)
    {
        // Reads without creating a pad, unlike Track.
        if (!_sessions.TryGetValue(sessionId, out var state)) return (0, 0, 0);
        lock (state.Lock) return (state.KeysDown.Count, state.ButtonsDown.Count, state.ModifierMask);
    }
}
