/*
 * Computes a millisecond interval: the configured value clamped to 1000–30000, then, when a
 * positive RTT is known, RTT times a factor clamped between 1000 and that configured value.
 */
using System;

namespace Priretec.RD.Client.Core.Network;

public static class AckCadence
{
    public const int MinIntervalMs = 1000;
    public const int MaxIntervalMs = 30000;
    public const int DefaultRttFactor = 8;

    public static int IntervalMs(int configuredMs, double rttMs, int rttFactor)
    {
        var configured = Math.Clamp(configuredMs, MinIntervalMs, MaxIntervalMs);
        if (rttMs <= 0)
        {
            return configured;
        }

        var factor = Math.Clamp(rttFactor <= 0 ? DefaultRttFactor : rttFactor, 1, 32);
        var rttBased = (int)Math.Round(rttMs * factor);
        // E.g. RTT 50 with factor 8 gives 400, which rises to 1000.
        return Math.Clamp(rttBased, MinIntervalMs, configured);
    }
}
