/*
 * Decides whether a path switch may happen now or must wait, using two clocks it keeps itself:
 * when both paths were first seen ready, and when the last switch happened. Callers pass the
 * current tick into Evaluate and arm at most one timer through TryBeginDeferral, clearing it with
 * EndDeferral. After switching they call NoteSwitched, which restarts the settle clock.
 */
using System;

namespace Priretec.RD.Client.Core.Network
{
    /// <summary>
    /// Anti-ping-pong policy for switching between network paths: <b>no switch without a
    /// minimum dwell</b>. A switch is deferred while the configured settle or dwell has not
    /// elapsed, and every deferral is capped at <see cref="MaxDwellMs"/>.
    /// Pure and deterministic: time is passed in, never read.
    /// </summary>
    public sealed class PathSwitchPlanner
    {
        /// <summary>Hard ceilings on the configured settle and dwell times.</summary>
        public const int MaxSettleMs = 2_000;
        public const int MaxDwellMs = 30_000;

        /// <summary>
        /// Zero means unset, which is why a real tick of 0 is stored as 1 here and in NoteSwitched.
        /// </summary>
        long _bothReadyTick;
        long _lastSwitchTick;
        bool _deferralPending;

        public bool DeferralPending => _deferralPending;

        public static int SettleMs(int configured) => Math.Clamp(configured, 0, MaxSettleMs);
        public static int DwellMs(int configured) => Math.Clamp(configured, 0, MaxDwellMs);

        public PathSwitchDecision Evaluate(long nowTick, int settleMs, int dwellMs)
        {
            // The first Evaluate after construction, Reset or a switch starts the settle clock.
            if (_bothReadyTick == 0) _bothReadyTick = nowTick == 0 ? 1 : nowTick;

            int settled = (int)Math.Clamp(nowTick - _bothReadyTick, 0, int.MaxValue);
            int dwelled = _lastSwitchTick == 0 ? int.MaxValue : (int)Math.Clamp(nowTick - _lastSwitchTick, 0, int.MaxValue);

            int settleRemaining = SettleMs(settleMs) - settled;
            // Before any switch there is no dwell to wait out. Example: settle 500, dwell 5000,
            // 1200 ms since ready and 3000 ms since the last switch gives max(-700, 2000), so the
            // switch is deferred 2000 ms.
            int dwellRemaining = dwelled == int.MaxValue ? 0 : DwellMs(dwellMs) - dwelled;
            int deferMs = Math.Clamp(Math.Max(settleRemaining, dwellRemaining), 0, MaxDwellMs);

            if (deferMs <= 0)
            {
                // A SwitchNow verdict also clears any pending deferral; a Defer verdict leaves the
                // flag as it was.
                _deferralPending = false;
                return new PathSwitchDecision(PathSwitchVerdict.SwitchNow, 0, settled, dwelled);
            }
            return new PathSwitchDecision(PathSwitchVerdict.Defer, deferMs, settled, dwelled);
        }

        /// <summary>
        /// One deferral timer per planner, never one per candidate. Callers that arm a timer
        /// must gate on this; otherwise each observed sample starts its own timer and switching
        /// is never actually deferred.
        /// </summary>
        public bool TryBeginDeferral()
        {
            if (_deferralPending) return false;
            _deferralPending = true;
            return true;
        }

        public void EndDeferral() => _deferralPending = false;

        /// <summary>A switch happened: remember when, so the next one has a dwell to wait out.</summary>
        public void NoteSwitched(long nowTick)
        {
            _lastSwitchTick = nowTick == 0 ? 1 : nowTick;
            _bothReadyTick = 0;
            _deferralPending = false;
        }

        public void Reset()
        {
            _bothReadyTick = 0;
            _lastSwitchTick = 0;
            _deferralPending = false;
        }
    }
}
