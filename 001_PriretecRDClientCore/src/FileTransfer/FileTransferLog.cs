/*
 * Writes each transfer event as one log line with a fixed layout, using named placeholders so
 * structured-logging sinks keep the fields separate.
 */
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>One structured <c>[FILE-XFER]</c> line per lifecycle event, so a transfer can be followed in the log.</summary>
public static class FileTransferLog
{
    /// <summary>
    /// The caller picks the level; detail is appended last as free text after the bytes/total and
    /// elapsed-milliseconds fields.
    /// </summary>
    public static void Lifecycle(ILogger log, LogLevel level, string evt, Guid id, FileTransferPhase phase,
        long bytes, long total, long ms, string detail) =>
        log.Log(level, "[FILE-XFER] event={Event} id={TransferId} phase={Phase} bytes={Bytes}/{Total} ms={Ms} {Detail}",
            evt, id, phase, bytes, total, ms, detail);

    /// <summary>
    /// Always logged as a warning, with any exception attached to the log entry rather than folded
    /// into the message.
    /// </summary>
    public static void Failed(ILogger log, Guid id, FileTransferPhase phase, long bytes, long total, long idleMs,
        string reason, Exception? error = null) =>
        log.LogWarning(error, "[FILE-XFER] event=failed id={TransferId} phase={Phase} bytes={Bytes}/{Total} idleMs={IdleMs} reason={Reason}",
            id, phase, bytes, total, idleMs, reason);

    /// <summary>
    /// Logged only at debug level; the pacing factor is formatted to two decimals.
    /// </summary>
    public static void Pacing(ILogger log, Guid id, FileTransferPhase phase, int windowBytes, int inFlightBytes,
        double pacingFactor, int activeSenders) =>
        log.LogDebug("[FILE-XFER] event=pacing id={TransferId} phase={Phase} window={Window} inFlight={InFlight} pacing={Pacing:F2} senders={Senders}",
            id, phase, windowBytes, inFlightBytes, pacingFactor, activeSenders);
}
