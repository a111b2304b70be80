using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Regrow discovery cadence: WHEN to remeasure a demoted path and HOW large a
/// probe payload may be, kept pure so the arithmetic is unit-testable.
/// </summary>
public static class PathCapacityRegrow
{
    /// <summary>
    /// Hold after the remeasure becomes due before the first probe.
    /// </summary>
    public const int NarrowHoldMs = 10_000;

    /// <summary>Cadence between remeasure attempts.</summary>
    public const int ProbeIntervalMs = 60_000;

    /// <summary>
    /// Ceiling on remeasure attempts.
    /// </summary>
    public const int MaxAttempts = 6;

    /// <summary>
    /// Send-loop gate: a remeasure must be due, attempts must remain, the hold
    /// must have passed, and the last probe must be at least ProbeIntervalMs old.
    /// </summary>
    public static bool ShouldRemeasure(long nowTick, long dueTick, long lastProbeTick, int attempts)
    {
        // A dueTick of zero or less means no remeasure is scheduled.
        if (dueTick <= 0) return false;
        if (attempts >= MaxAttempts) return false;
        // E.g. due at 50 000: nothing happens before 60 000. After a probe at 60 000, the next is
        // allowed at 120 000, up to six attempts in all.
        if (nowTick - dueTick < NarrowHoldMs) return false;
        // A lastProbeTick of 0 means no probe has been sent yet, so only the hold applies.
        if (lastProbeTick > 0 && nowTick - lastProbeTick < ProbeIntervalMs) return false;
        return true;
    }

    /// <summary>
    /// Fragment payloads for the previous and the measured capacity; a
    /// non-positive capacity yields 0.
    /// </summary>
    public static (int Std, int V4Probe) FragmentPayload(
        int previousCapacityBytes,
        int measuredCapacityBytes,
        int relayFramingBytes,
        AddressFamily family)
    {
        static int Payload(int capacity, AddressFamily family, int relayFramingBytes)
        {
            if (capacity <= 0) return 0;
            // The path capacity excludes the IP/UDP headers: 48 bytes on IPv6, 28 on IPv4.
            var headers = family == AddressFamily.InterNetworkV6 ? UdpWireProtocol.Ipv6UdpHeaderBytes : UdpWireProtocol.Ipv4UdpHeaderBytes;
            return UdpWireProtocol.FragmentPayloadForPath(capacity + headers, relayFramingBytes, family);
        }
        return (Payload(previousCapacityBytes, family, relayFramingBytes),
            Payload(measuredCapacityBytes, family, relayFramingBytes));
    }
}
