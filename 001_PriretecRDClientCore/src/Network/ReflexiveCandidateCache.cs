using System;
using System.Collections.Generic;
using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// A reflexive binding remembered for the local socket that won it.
///
/// Provisional entries exist so a restart can re-offer last session's address
/// at once instead of waiting out a fresh probe round; they must never be
/// advertised as verified (<see cref="ReflexiveCandidatePolicy.IsAdvertisable"/>).
/// </summary>
public readonly record struct CachedReflexiveCandidate(
    IPEndPoint Endpoint, bool Provisional, long RecordedTickMs);

/// <summary>
/// Per-local-port reflexive candidate memory.
/// </summary>
public static class ReflexiveCandidateCache
{
    /// <summary>How long the base address stays readmissible.</summary>
    public const int DefaultTtlMs = 600_000;

    /// <summary>
    /// Entries is static and shared across the process; every read and write goes through Gate.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<int, CachedReflexiveCandidate> Entries = new();

    public static void Remember(int localPort, IPEndPoint endpoint,
        bool provisional, long tickMs = 0)
    {
        if (localPort <= 0 || endpoint == null)
            return;
        // A tickMs of zero or less means "now", so no entry is ever recorded at tick 0.
        var now = tickMs > 0 ? tickMs : Environment.TickCount64;
        // A later call for the same port replaces the entry, so a provisional reading can
        // overwrite a verified one.
        lock (Gate)
            Entries[localPort] = new CachedReflexiveCandidate(
                endpoint, provisional, now);
    }

    /// <summary>The remembered binding for a port, or none once
    /// <see cref="DefaultTtlMs"/> has elapsed since it was recorded.</summary>
    public static bool TryGet(int localPort, long nowTickMs,
        out CachedReflexiveCandidate entry)
        => TryGet(localPort, nowTickMs, DefaultTtlMs, out entry);

    public static bool TryGet(int localPort, long nowTickMs, int ttlMs,
        out CachedReflexiveCandidate entry)
    {
        entry = default;
        if (localPort <= 0)
            return false;
        lock (Gate)
        {
            if (!Entries.TryGetValue(localPort, out var found))
                return false;
            var age = nowTickMs - found.RecordedTickMs;
            // A negative age (recorded after nowTickMs) or an age past the TTL removes the entry,
            // not just hides it. A negative TTL acts as 0, so only an entry recorded at the very
            // same tick is returned.
            if (age < 0 || age > Math.Max(0, ttlMs))
            {
                Entries.Remove(localPort);
                return false;
            }
            entry = found;
            return true;
        }
    }

    public static void Forget(int localPort)
    {
        // Ports of zero or less are never stored, so there is nothing to remove.
        if (localPort <= 0)
            return;
        lock (Gate)
            Entries.Remove(localPort);
    }

    /// <summary>Empties the cache.</summary>
    public static void Clear()
    {
        lock (Gate)
            Entries.Clear();
    }

    public static int Count
    {
        get
        {
            lock (Gate) return Entries.Count;
        }
    }
}
