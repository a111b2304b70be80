namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Owns the range policy for the endpoint keepalive interval itself. It is independent of any one
/// isolation port, so its bounds can be compared directly against the measured mapping lifetime.
/// </summary>
public static class NatMappingLifetimePolicy
{
    /// <summary>The shortest mapping timeout the graduated probe is allowed to declare trusted.
    /// Every lower value is indistinguishable from a single broken sample.</summary>
    public const int ShortestTrustedMappingTimeoutSeconds = 30;

    /// <summary>The longest idle gap the keepalive lets develop. It stays strictly under the
    /// shortest trusted timeout: at 25 the margin is 5s, which an arming or scheduling delay can
    /// eat; 20 keeps 10s.</summary>
    public const int MaxIdleKeepAliveSeconds = 20;

    /// <summary>The floor. Below this a tick is pure radio cost, and the configuration uses it as
    /// the "off" state.</summary>
    public const int MinIdleKeepAliveSeconds = 5;

    /// <summary>
    /// Clamps the configured value into the meaningful range. Values outside it have no traffic
    /// cost to weigh and no distinct result to record, so the defined bounds are used and the
    /// clamping is reported rather than silent.
    /// </summary>
    public static int Resolve(int configuredSeconds, out string reason)
    {
        // Worked values: 0 or 3 becomes 5 (RAISED), 25 becomes 20 (LOWERED), and 5 through 20 pass
        // unchanged. Every branch sets reason, so callers can always report it.
        if (configuredSeconds < MinIdleKeepAliveSeconds)
        {
            reason = "NAT_MAPPING_KEEPALIVE_RAISED";
            return MinIdleKeepAliveSeconds;
        }

        // The ceiling keeps the idle gap below ShortestTrustedMappingTimeoutSeconds (20 < 30).
        if (configuredSeconds > MaxIdleKeepAliveSeconds)
        {
            reason = "NAT_MAPPING_KEEPALIVE_LOWERED";
            return MaxIdleKeepAliveSeconds;
        }

        reason = "NAT_MAPPING_KEEPALIVE_CONFIGURED";
        return configuredSeconds;
    }
}
