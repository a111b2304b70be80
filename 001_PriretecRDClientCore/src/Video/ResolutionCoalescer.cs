using System;

namespace Priretec.RD.Client.Core.Video;

/// <summary>Telemetry counters of a <see cref="ResolutionCoalescer"/>.</summary>
public readonly record struct ResolutionCoalescerStats(
    long Deferred,
    long Merged,
    long Superseded,
    long Cleared);

/// <summary>
/// Pending-resolution coalescer for resolution changes.
///
/// The gate, the pending write and the defer are atomic: a forced send reached while
/// a pending change is still waiting to be drained supersedes it and clears it. An
/// unguarded drain could otherwise fire after a manual send and silently undo
/// the user's choice.
/// </summary>
public sealed class ResolutionCoalescer
{
    private readonly object _gate = new();
    private int _pendingW;
    private int _pendingH;
    private long _deferred;
    private long _merged;
    private long _superseded;
    private long _cleared;

    /// <summary>A snapshot of the counters at read time.</summary>
    public ResolutionCoalescerStats Stats
    {
        get
        {
            lock (_gate)
            {
                return new ResolutionCoalescerStats(_deferred, _merged, _superseded, _cleared);
            }
        }
    }

    /// <summary>The change that would be sent next, if one is waiting.</summary>
    public (int Width, int Height) Pending
    {
        get
        {
            lock (_gate)
            {
                return (_pendingW, _pendingH);
            }
        }
    }

    /// <summary>Whether <paramref name="targetW"/>×<paramref name="targetH"/> stays within
    /// the ignore fraction of the applied dimensions and so is not worth a send.</summary>
    private static bool IsImperceptible(
        int targetW, int targetH, int appliedW, int appliedH, double ignoreFraction)
    {
        // With nothing applied yet, every change is perceptible.
        if (appliedW <= 0)
        {
            return false;
        }

        // The ignore fraction of each dimension, but never less than 16 px.
        var threshX = Math.Max(16, (int)(appliedW * ignoreFraction));
        // Example: applied 1920×1080 with fraction 0.05 gives thresholds 96 and 54, so 1900×1070
        // is ignored. At 200 px wide, 10 is raised to 16.
        var threshY = Math.Max(16, (int)(appliedH * ignoreFraction));
        return Math.Abs(targetW - appliedW) < threshX &&
               Math.Abs(targetH - appliedH) < threshY;
    }

    /// <summary>
    /// Decide what to do with a change.
    /// </summary>
    /// <param name="targetW">Target width in pixels.</param>
    /// <param name="targetH">Target height in pixels.</param>
    /// <param name="force">Bypass the ignore threshold and the window.</param>
    /// <param name="transportReady">Whether the data channel is open.</param>
    /// <param name="appliedW">Currently applied width.</param>
    /// <param name="appliedH">Currently applied height.</param>
    /// <param name="sinceLastMs">Milliseconds since the previous send, or large
    /// when there has been none.</param>
    /// <param name="ignoreFraction">Fraction under which a change is ignored.</param>
    /// <param name="coalesceWindowMs">Window inside which non-forced sends coalesce.</param>
    /// <param name="delayMs">Returned when the caller should retry after the window:
    /// milliseconds left, clamped to at least 1.</param>
    public ResolutionSendDecision Decide(
        int targetW,
        int targetH,
        bool force,
        bool transportReady,
        int appliedW,
        int appliedH,
        double sinceLastMs,
        double ignoreFraction,
        int coalesceWindowMs,
        out int delayMs)
    {
        delayMs = 0;
        lock (_gate)
        {
            // Compare against the *applied* dimensions, not the last request: jitter
            // that stays close to what we are actually emitting should not retrigger.
            if (!force && IsImperceptible(targetW, targetH, appliedW, appliedH, ignoreFraction))
            {
                // The newest size matches what is applied, so an older waiting change is stale.
                if (_pendingW != 0 || _pendingH != 0)
                {
                    _superseded++;
                }

                _pendingW = 0;
                _pendingH = 0;
                return ResolutionSendDecision.Ignore;
            }

            // Nothing is sent or queued until the transport is ready.
            if (!transportReady)
            {
                // Any pending change is left as it is.
                return ResolutionSendDecision.AwaitTransport;
            }

            // appliedW > 0 means the first change after nothing was applied is never deferred.
            if (!force && appliedW > 0 && sinceLastMs < coalesceWindowMs)
            {
                // Defer: remember the newest change per dimension.
                _deferred++;
                // Deferred counts every defer. Merged counts only defers that overwrote a change
                // still waiting.
                if (_pendingW != 0 || _pendingH != 0)
                {
                    _merged++;
                }

                _pendingW = targetW;
                _pendingH = targetH;
                // Example: window 500 ms, 320.4 ms since the last send, gives Ceiling(179.6) =
                // 180.
                delayMs = Math.Max(1, (int)Math.Ceiling(coalesceWindowMs - sinceLastMs));
                return ResolutionSendDecision.Defer;
            }

            // Send now. Clearing the pending here is what stops a stale drain later.
            if (_pendingW != 0 || _pendingH != 0)
            {
                _superseded++;
            }

            _pendingW = 0;
            _pendingH = 0;
            return ResolutionSendDecision.Send;
        }
    }

    /// <summary>Take and clear the pending change for the deferred drain.</summary>
    public (int Width, int Height) TakePending()
    {
        lock (_gate)
        {
            // (0, 0) is the "nothing pending" value, so the caller must check for it before
            // sending.
            var taken = (_pendingW, _pendingH);
            _pendingW = 0;
            _pendingH = 0;
            return taken;
        }
    }

    /// <summary>Abandon any pending change.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Cleared counts only changes actually dropped, not calls on an empty state.
            if (_pendingW != 0 || _pendingH != 0)
            {
                _cleared++;
            }

            _pendingW = 0;
            _pendingH = 0;
        }
    }
}

/// <summary>What the coalescer does with a resolution request now.</summary>
public enum ResolutionSendDecision { Ignore, AwaitTransport, Defer, Send }
