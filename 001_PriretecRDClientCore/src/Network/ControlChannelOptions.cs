/*
 * Holds two immutable records: a snapshot of control-channel counters with a one-line text form
 * for logs, and the channel's timing and size settings with their defaults, shared through one
 * static instance.
 */
using System.Collections.Concurrent;
using System.Text.Json;


using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

public sealed record ControlChannelReport(
    long Submitted,
    long Sent,
    long SendFailures,
    long SendStalled,
    long Superseded,
    long Rejected,
    long Confirmed,
    long Retried,
    long Unconfirmed,
    long ReceivedInbound,
    long Gaps,
    long MissingMessages,
    long Duplicates,
    int  Pending,
    double? SecondsSinceLastAck,
    double? SecondsSincePeerActivity,
    double? ControlRttMs = null,
    long RetryTimeoutMs = 0)
{
    /// <summary>
    /// True once anything was submitted or received, so an idle channel whose counters are all zero
    /// reports no evidence.
    /// </summary>
    public bool HasEvidence => Submitted > 0 || ReceivedInbound > 0;

    public bool HasStalledSend => SendStalled > 0;

    /// <summary>
    /// Null readings print as "unmeasured" or "never" rather than zero; RTT has no decimals, the
    /// ages one, so 2.345 seconds prints as 2.3s.
    /// </summary>
    public override string ToString()
        => $"submitted={Submitted} sent={Sent} confirmed={Confirmed} pending={Pending} retried={Retried} " +
           $"unconfirmed={Unconfirmed} sendFailures={SendFailures} stalled={SendStalled} " +
           $"superseded={Superseded} rejected={Rejected} inbound={ReceivedInbound} gaps={Gaps} " +
           $"missing={MissingMessages} duplicates={Duplicates} " +
           $"rtt={(ControlRttMs is double rtt ? $"{rtt:F0}ms" : "unmeasured")} rto={RetryTimeoutMs}ms " +
           $"sinceAck={(SecondsSinceLastAck is double ack ? $"{ack:F1}s" : "never")} " +
           $"sincePeer={(SecondsSincePeerActivity is double peer ? $"{peer:F1}s" : "never")}";
}

/// <summary>
/// Callers can override single values by name, e.g. new ControlChannelOptions(MaxAttempts: 3), and
/// keep every other default.
/// </summary>
public sealed record ControlChannelOptions(
    long FirstRetryMs = 400,
    long MaxRetryMs = 4_000,
    int MaxAttempts = 6,
    long TotalBudgetMs = 20_000,
    int SweepIntervalMs = 100,
    int QueueDepth = 256,
    int SendBudgetMs = 3_000,
    int SeenIdWindow = 4_096,
    int AckIntervalMs = 1_000)
{
    /// <summary>
    /// Built from the parameter defaults; the record's properties are init-only, so one shared
    /// instance can serve every caller.
    /// </summary>
    public static ControlChannelOptions Default { get; } = new();
}
