using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// A port mapping the gateway itself granted over NAT-PMP (RFC 6886).
///
/// Placed by the protocol rather than hoped for. It is still only a candidate, because a granted
/// port number is not yet a reachable one.
/// </summary>
public sealed record NatPmpMapping(
    IPAddress Gateway,
    IPAddress ExternalAddress,
    int ExternalPort,
    int InternalPort,
    int LifetimeSeconds);

/// <summary>
/// Decisions NAT-PMP needs, kept apart from the socket so a build without a gateway exercises every
/// one of them.
/// </summary>
public static class NatPmpPolicy
{
    /// <summary>The NAT-PMP server port (RFC 6886 §3).</summary>
    public const int Port = 5351;

    /// <summary>Each exchange waits three seconds for an answer; a router that has not answered in
    /// time is treated as absent. Retries wait 250 ms doubling up to 2 s.</summary>
    public const int TimeoutMs = 3000;
    public const int Attempts = 3;
    public const int FirstRetryMs = 250;
    public const int MaxRetryMs = 2000;

    /// <summary>Requested mapping lifetime. RFC 6886 recommends two hours and leaves the rest to the
    /// gateway, which may answer a shorter lifetime.</summary>
    public const int RequestedLifetimeSeconds = 7200;
    public const int MinLifetimeSeconds = 60;
    public const int MaxLifetimeSeconds = 86400;

    /// <summary>True unless the isolation switch is explicitly set to 0. NAT-PMP is default-on, so
    /// this is the only way to prove an order without it.</summary>
    public static bool Enabled => !string.Equals(
        Environment.GetEnvironmentVariable("Priretec.RD_NATMAPPING"),
        "0",
        StringComparison.Ordinal);

    /// <summary>
    /// The wait before attempt N (1-based): none before the first, then 250 ms doubling up to a
    /// 2 s ceiling, the shape of RFC 6886's retransmission schedule.
    /// </summary>
    public static int RetryDelayMs(int attempt)
    {
        if (attempt <= 1)
        {
            return 0;
        }
        // Attempt 2 waits 250, 3 waits 500, 4 waits 1000, and 5 and later wait 2000. Capping the
        // shift at 10 keeps the value within int (at most 256000) for any large attempt number.
        // With Attempts = 3, the schedule actually used is 0, 250, 500.
        int steps = Math.Min(attempt - 2, 10);
        return Math.Min(MaxRetryMs, FirstRetryMs << steps);
    }

    public static int LifetimeSeconds(int requested)
    {
        // Zero or negative maps to 0, the deletion lifetime, so a release is never clamped up to
        // 60. Worked values: 30 becomes 60, 7200 stays 7200, and 100000 becomes 86400.
        if (requested <= 0)
        {
            return 0;
        }
        return Math.Clamp(requested, MinLifetimeSeconds, MaxLifetimeSeconds);
    }

    /// <summary>
    /// The default gateway: the first interface that is up, has an IPv4 address and reports a
    /// gateway that parses as an IPv4 address.
    /// </summary>
    public static IPAddress? Gateway(IReadOnlyList<NetworkInterfaceCatalog.LocalInterfaceInfo> interfaces)
    {
        // List order decides, so the first qualifying interface wins even if later ones also have
        // gateways. An interface whose gateway string is IPv6 or unparsable is skipped.
        foreach (var record in interfaces)
        {
            if (!record.IsUp || record.Ipv4.Count == 0 || string.IsNullOrEmpty(record.Gateway))
            {
                continue;
            }
            if (IPAddress.TryParse(record.Gateway, out var address)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return address;
            }
        }
        return null;
    }
}
