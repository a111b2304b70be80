/*
 * Turns a measured signaling round trip into a wait deadline for the preferred mode, and supplies
 * the fixed deadline for the required mode.
 */
using System;

namespace Priretec.RD.Client.Core.Network
{
    /// <summary>
    /// How long a session waits for the key exchange.
    ///
    /// <para>The required deadline is fixed; the <b>preferred deadline is selective</b>:
    /// short, and scaled from the signaling round trip that just succeeded.</para>
    /// </summary>
    public static class KeyExchangeWaitPolicy
    {
        /// <summary>Floor: one re-send has to fit inside the window.</summary>
        public const int FloorMs = 400;
        public const int CeilingMs = 3000;

        /// <summary>
        /// Preferred-policy wait: three signaling round trips plus a fixed keying allowance —
        /// clamped to [400, 3000 ms]. A non-positive round trip yields the floor.
        /// </summary>
        public static int PreferredDeadlineMs(int signalingRttMs)
        {
            if (signalingRttMs <= 0) return FloorMs;
            // Example: an 80 ms round trip gives 80*3+150 = 390, raised to the 400 floor. 500 ms
            // gives 1650. Any round trip of 950 ms or more gives the 3000 cap.
            return Math.Clamp(signalingRttMs * 3 + 150, FloorMs, CeilingMs);
        }

        /// <summary>The required-policy deadline (3000 ms).</summary>
        public static int RequiredDeadlineMs => CeilingMs;
    }
}
