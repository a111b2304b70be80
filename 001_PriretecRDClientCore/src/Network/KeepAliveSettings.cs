using Microsoft.Extensions.Configuration;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Settings of the traffic keepalive loop.
/// </summary>
public sealed record KeepAliveSettings
{
    /// <summary>Milliseconds between keepalive sends.</summary>
    public int IntervalMs { get; set; } = 2_000;

    /// <summary>
    /// How long to wait for a sequenced ack before counting a miss.
    /// </summary>
    public int ResponseTimeoutMs { get; set; } = 8_000;

    /// <summary>
    /// Floor the automatic tuner never adjusts <see cref="ResponseTimeoutMs"/> below.
    /// </summary>
    public int MinResponseTimeoutMs { get; set; } = 1_500;

    /// <summary>Timeout is considered unsafe when it is smaller than this multiple of measured RTT.</summary>
    public int ResponseTimeoutRttFactor { get; set; } = 4;

    /// <summary>
    /// Consecutive send failures tolerated before the path is declared dead.
    /// </summary>
    public int MaxConsecutiveSendFailures { get; set; } = 3;

    /// <summary>
    /// Consecutive unanswered sequenced keepalives before the session is abandoned.
    ///
    /// Independent of <see cref="MaxConsecutiveSendFailures"/> on purpose: a send failure
    /// proves the socket is broken, but an unanswered keepalive may be nothing more than a
    /// timeout undershooting a slow RTT — the condition the automatic tuner repairs.
    /// </summary>
    public int MaxConsecutiveMissedResponses { get; set; } = 3;
}
