using System.Net.Sockets;
using Priretec.RD.Common;

namespace Priretec.RD.Client.Core.Network;

/// <summary>Pure policy deciding the sender's media fragment payload size.
/// Kept free of socket/IO dependencies so it is unit-testable and platform-neutral.</summary>
public static class FragmentSizePolicy
{
    /// Smallest fragment payload size; remediation stops here.
    public const int MinPayloadBytes = 256;

    /// The highest fragment payload size that may be selected.
    public const int MaxPayloadBytes = 1300;

    /// Percentage cut applied per severity step by <see cref="ReduceForFailures"/>.
    public const int ReductionStepPercent = 25;

    /// Bound on the number of reduction steps applied.
    public const int MaxReductionSteps = 4;

    /// Number of fragments of one media frame the receive buffer must be able to hold at once.
    public const int MinFragmentsInReceiveBuffer = 32;

    /// Number of independent reassembly-expiry events that buy one deepening step. Spacing
    /// the steps keeps a single transient burst from ratcheting the size to the floor.
    public const int FailuresPerStep = 2;

    /// Apply <see cref="MinFragmentsInReceiveBuffer"/> against a concrete receive buffer.
    /// The returned value never exceeds the clamped <paramref name="payload"/>: this only ever
    /// lowers an already-configured size.
    public static int CapForReceiveBuffer(int payload, int receiveBufferBytes)
    {
        var configured = Math.Clamp(payload, MinPayloadBytes, MaxPayloadBytes);
        // A non-positive buffer size sets no bound, so the clamped configured size stands.
        if (receiveBufferBytes <= 0) return configured;

        // For example, 32768 / 32 = 1024, which is below 1300, so 1024 is returned. With 4096 / 32
        // = 128, the result is raised to the 256 floor.
        var allowed = receiveBufferBytes / MinFragmentsInReceiveBuffer;
        if (allowed >= configured) return configured;

        // Floor at the true minimum: a pathological buffer must not push below 256.
        return Math.Clamp(allowed, MinPayloadBytes, configured);
    }

    /// <summary>The size of the receive buffer for a given media-fragment size.
    ///
    /// Large enough for <see cref="MinFragmentsInReceiveBuffer"/> of the largest media packets
    /// at that size, never below <paramref name="configuredBytes"/>, and kept between 64 KB
    /// and 16 MB.</summary>
    public static int ReceiveBufferFor(int payload, int configuredBytes)
    {
        // The per-packet size comes from UdpWireProtocol for the clamped payload, times 32. It is
        // not the bare payload times 32.
        var needed = UdpWireProtocol.LargestMediaPacketBytes(Math.Clamp(payload, MinPayloadBytes, MaxPayloadBytes)) * MinFragmentsInReceiveBuffer;
        var requested = Math.Max(configuredBytes, needed);
        const int Ceiling = 16 * 1024 * 1024;
        // The 64 KB floor applies even when both computed and configured sizes are smaller. The 16
        // MB ceiling can return less than configuredBytes.
        return Math.Clamp(requested, 64 * 1024, Ceiling);
    }

    /// Fragment size to switch to after <paramref name="steps"/> reduction steps,
    /// measured from <paramref name="basePayload"/>. Each step cuts the size by
    /// <see cref="ReductionStepPercent"/> percent. Pure and clamped, so it can never
    /// leave [<see cref="MinPayloadBytes"/>, <see cref="MaxPayloadBytes"/>].
    public static int ReduceForFailures(int basePayload, int steps)
    {
        var size = Math.Clamp(basePayload, MinPayloadBytes, MaxPayloadBytes);
        var bounded = Math.Clamp(steps, 0, MaxReductionSteps);

        // From 1300, integer steps give 975, 732, 549, then 412 at the 4-step bound. The loop
        // stops early once the size reaches 256.
        for (var i = 0; i < bounded && size > MinPayloadBytes; i++)
        {
            var cut = size - (size * ReductionStepPercent / 100);
            // This keeps every step strictly decreasing even if the integer cut came out as zero.
            if (cut >= size) cut = size - 1;
            size = Math.Max(MinPayloadBytes, cut);
        }

        return size;
    }

    /// Convert a count of independent reassembly-expiry events into ratchet steps. Spacing
    /// the boundary keeps counts 0..1 on the configured size and earns a deeper step every
    /// <see cref="FailuresPerStep"/> events, up to the bound.
    public static int AdditionalSteps(long observedReassemblyFailures)
    {
        if (observedReassemblyFailures <= 0) return 0;
        // Integer division gives: 1 failure is 0 steps, 2 or 3 failures are 1 step, and 8 or more
        // reach the 4-step bound.
        return (int)Math.Clamp(observedReassemblyFailures / FailuresPerStep, 0, MaxReductionSteps);
    }

    /// <summary>The fragment size to offer after <paramref name="steps"/> reductions.
    ///
    /// Returns <paramref name="configured"/> unchanged when no reduction is given, there is
    /// no base to measure it from, or the reduced size is not below the configured one;
    /// otherwise the reduced size.</summary>
    public static int WithRetainedReduction(int configured, int basePayload, int steps)
    {
        if (basePayload <= 0 || steps <= 0) return configured;
        var reduced = ReduceForFailures(basePayload, steps);
        // The result never rises above configured, even when configured is below the clamped base.
        return reduced < configured ? reduced : configured;
    }

    /// <summary>The largest fragment size this device may climb back to.
    ///
    /// The climb never exceeds the clamped configured size or the clamped
    /// <paramref name="provenPayload"/>, and never returns a value below
    /// <paramref name="currentPayload"/>.</summary>
    public static int ClimbTarget(int configured, int provenPayload, int currentPayload)
    {
        var ceiling = Math.Min(Math.Clamp(configured, MinPayloadBytes, MaxPayloadBytes),
                               Math.Clamp(provenPayload, MinPayloadBytes, MaxPayloadBytes));
        // The target never goes down, so a current size above the ceiling is kept. For example,
        // configured 1300, proven 900 and current 700 give 900.
        return ceiling > currentPayload ? ceiling : currentPayload;
    }

    /// Number of fragments a frame of <paramref name="frameBytes"/> splits into, using
    /// <paramref name="payloadBytes"/> per fragment (at least <see cref="MinPayloadBytes"/>).
    public static int FragmentsFor(int frameBytes, int payloadBytes)
    {
        // This is ceiling division, with payloads below 256 treated as 256. A 1000-byte frame at
        // 300 bytes gives 4 fragments.
        var perFrame = Math.Max(MinPayloadBytes, payloadBytes);
        return frameBytes <= 0 ? 0 : (frameBytes + perFrame - 1) / perFrame;
    }

    /// On-wire size of one media datagram for a given fragment size, including the IP and
    /// UDP headers of the address family.
    public static int WireBytes(int payloadBytes, AddressFamily family) =>
        UdpWireProtocol.LargestMediaPacketBytes(payloadBytes) + (family == AddressFamily.InterNetworkV6 ? 48 : 28);
}
