/*
 * Tracks one path move at a time through the Idle, MoveStarted and Attached phases, all under one
 * lock. Begin starts a move and returns a generation number. MarkAttached with that number moves
 * it to Attached, and TryRequestKeyframe admits a keyframe request only for the current generation
 * once it is attached. A newer Begin makes older generations stale, so late callbacks from a
 * superseded move are refused. Format renders the timings and counters for logs.
 */
using System;

namespace Priretec.RD.Client.Core.Network
{
    /// <summary>
    /// The transaction that moves the viewer endpoint to a new network path, and the
    /// admission for the keyframe that comes with it.
    ///
    /// <para>Move first, keyframe second — in that order, always. An IDR requested while the
    /// old network path is still attached leaves over the path being abandoned.</para>
    /// </summary>
    public sealed class PathSwitchSequence
    {
        readonly object _gate = new();
        Phase _phase = Phase.Idle;
        /// <summary>
        /// Incremented by every Begin. Callers quote it back, so only the latest move can attach or
        /// request a keyframe.
        /// </summary>
        long _generation;
        long _requestedTotal;
        long _refusedTotal;
        /// <summary>
        /// Timestamps of the latest move's steps, read only by Format.
        /// </summary>
        long _lastMovedTick;
        long _lastAttachedTick;
        long _lastRequestedTick;

        /// <summary>The sink has been switched to a new endpoint. Returns the generation to quote.</summary>
        public long Begin(long tick)
        {
            lock (_gate)
            {
                // A switch that never attached cost a keyframe that never left.
                if (_phase == Phase.MoveStarted) _refusedTotal++;
                _generation++;
                _phase = Phase.MoveStarted;
                _lastMovedTick = tick;
                return _generation;
            }
        }

        /// <summary>
        /// The new sinks carry frames. The IDR request is admissible from here exactly once per
        /// move (phase resets to <see cref="Phase.MoveStarted"/> on the next <see cref="Begin"/>).
        /// </summary>
        public bool MarkAttached(long generation, long tick)
        {
            lock (_gate)
            {
                // A move that was superseded before it attached leaves the later move pending.
                if (generation != _generation || _phase != Phase.MoveStarted) return false;
                _phase = Phase.Attached;
                _lastAttachedTick = tick;
                return true;
            }
        }

        /// <summary>
        /// Single admission for "ask the source for an IDR".
        /// <para>Must be called after <see cref="MarkAttached"/>.</para>
        /// </summary>
        public bool TryRequestKeyframe(long generation, long tick, out PathSwitchRefusal refusal)
        {
            lock (_gate)
            {
                // Generation is checked before phase, so a superseded move counts as
                // StaleGeneration even while the current move is attached.
                if (generation != _generation)
                {
                    _refusedTotal++;
                    refusal = PathSwitchRefusal.StaleGeneration;
                    return false;
                }
                if (_phase != Phase.Attached)
                {
                    _refusedTotal++;
                    refusal = PathSwitchRefusal.NotAttached;
                    return false;
                }
                refusal = PathSwitchRefusal.None;
                _requestedTotal++;
                _lastRequestedTick = tick;
                return true;
            }
        }

        public bool IsMoving { get { lock (_gate) return _phase == Phase.MoveStarted; } }
        /// <summary>Lifetime IDR requests admitted.</summary>
        public long RequestedTotal { get { lock (_gate) return _requestedTotal; } }
        public long RefusedTotal { get { lock (_gate) return _refusedTotal; } }

        /// <summary>e.g. <c>attach=137ms idr=42ms requested=1 refused=0</c> or idr=none+N ms.</summary>
        public string Format(long nowTick)
        {
            lock (_gate)
            {
                // Idle holds only before the first Begin, since no method returns the phase to
                // Idle.
                if (_phase == Phase.Idle) return "attach=x idr=x requested=0 refused=0";
                string att = _phase == Phase.Attached
                    ? $"{Math.Max(0, _lastAttachedTick - _lastMovedTick)}ms"
                    : "pending";
                // Example: moved at 1000, attached at 1137 and keyframe admitted at 1179 prints
                // attach=137ms idr=42ms. Attached with no request yet at tick 1500 prints
                // idr=none+363ms.
                string idr = _lastRequestedTick > 0
                    ? $"{Math.Max(0, _lastRequestedTick - _lastAttachedTick)}ms"
                    : _phase == Phase.Attached
                        ? $"none+{Math.Max(0, nowTick - _lastAttachedTick)}ms"
                        : "before-attach";
                return $"attach={att} idr={idr} requested={_requestedTotal} refused={_refusedTotal} " +
                       $"phase={_phase.ToString().ToLowerInvariant()}";
            }
        }

        enum Phase { Idle, MoveStarted, Attached }
    }
}
