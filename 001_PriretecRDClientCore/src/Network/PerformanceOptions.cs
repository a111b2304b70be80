/*
 * Exposes three opt-in switches, each tied to one environment variable, plus a one-line summary
 * for logs.
 */
using System;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Guard flags for performance experiments, read from environment variables.
///
/// <para>Off by default: none of these may change behaviour for anyone who has not asked.</para>
/// <list type="bullet">
///   <item><description><b>Queue-aware RTO.</b></description></item>
///   <item><description><b>Punch back-off.</b></description></item>
///   <item><description><b>Diagnostics.</b></description></item>
/// </list>
/// </summary>
public static class PerformanceOptions
{
    /// <summary>
    /// The Flag names appear only in the output of Describe; the Variable names are what is
    /// actually read.
    /// </summary>
    public const string QueueAwareRtoFlag = "Perf.QueueAwareRto";
    public const string QueueAwareRtoVariable = "Priretec.RD_PERF_QUEUE_AWARE_RTO";

    public const string PunchBackoffFlag = "Perf.PunchBackoff";
    public const string PunchBackoffVariable = "Priretec.RD_PERF_PUNCH_BACKOFF";

    public const string DiagnosticsFlag = "Perf.Diagnostics";
    public const string DiagnosticsVariable = "Priretec.RD_PERF_DIAGNOSTICS";

    /// <summary>
    /// Each property reads the environment on every access, so a variable changed at run time is
    /// seen on the next read.
    /// </summary>
    public static bool QueueAwareRtoEnabled => Read(QueueAwareRtoVariable);
    public static bool PunchBackoffEnabled => Read(PunchBackoffVariable);
    public static bool DiagnosticsEnabled => Read(DiagnosticsVariable);

    /// <summary>
    /// Example: when only the back-off variable is 1, this gives Perf.QueueAwareRto=False,
    /// Perf.PunchBackoff=True, Perf.Diagnostics=False, with bool formatting supplying the
    /// capitalized True and False.
    /// </summary>
    public static string Describe() =>
        $"{QueueAwareRtoFlag}={QueueAwareRtoEnabled}, {PunchBackoffFlag}={PunchBackoffEnabled}, {DiagnosticsFlag}={DiagnosticsEnabled}";

    /// <summary>Only the exact <c>1</c> activates.</summary>
    static bool Read(string variable) =>
        string.Equals(Environment.GetEnvironmentVariable(variable), "1", StringComparison.Ordinal);
}
