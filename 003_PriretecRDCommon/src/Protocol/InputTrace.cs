using Microsoft.Extensions.Logging;

namespace Priretec.RD.Common.Protocol;

/// <summary>
/// Lightweight, structured input-pipeline tracing interface.
///
/// <para>
/// The structured <see cref="InputTraceEntry"/> record carries every declared
/// field (stage, eventId, sequence, sessionId, eventType, timestamp, backend,
/// direction, queueDepth, retryCount, errorCode, result) so regression tests
/// can walk the full <see cref="InputStage"/> path and assert ordering
/// invariants.
/// </para>
///
/// <para>
/// Counters and sink-based assertions are <b>always</b> active.
/// Only the verbose log line is gated by the
/// <see cref="VerboseVariable"/> environment variable.
/// </para>
/// </summary>
public static class InputPipelineTrace
{
    /// <summary>
    /// Gate guards only the logger, sink and verbose fields; the counters use Interlocked instead.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Logger used for detailed traces (null disables logging).</summary>
    private static ILogger? _logger;

    /// <summary>Structured sink, always called for assertions regardless of log gating.</summary>
    private static Action<InputTraceEntry>? _sink;

    /// <summary>Controls whether the structured log line is emitted.</summary>
    private static bool _verbose;

    // -- Stage counters: incremented on every Record() call -------------------

    private static long _captured;
    /// <summary>
    /// The counters are static and shared by every session in the process. Only ResetCounters
    /// brings them back to zero.
    /// </summary>
    private static long _sent;
    private static long _received;
    private static long _injected;
    private static long _failed;

    /// <summary>
    /// Environment variable gate. Must equal the literal string "1".
    /// </summary>
    public const string VerboseVariable = "Priretec.RD_PERF_DIAGNOSTICS";

    /// <summary>Whether log-line emission (but never counters or assertions) is active.</summary>
    public static bool Verbose => _verbose;

    /// <summary>
    /// Configures the tracing sink.
    /// </summary>
    /// <param name="logger">
    /// When non-null, detailed <see cref="InputTraceEntry"/> lines are emitted
    /// at debug level when <see cref="Verbose"/> is true. Pass null to silence logging.
    /// </param>
    /// <param name="sink">
    /// Always invoked for every recorded stage, even when verbose logging is
    /// off. Pass null to disable sink-based assertions.
    /// </param>
    /// <param name="verbose">
    /// Optional explicit override. When null, the value of
    /// <see cref="VerboseVariable"/> governs (value must equal "1").
    /// </param>
    public static void Configure(
        ILogger? logger,
        Action<InputTraceEntry>? sink = null,
        bool? verbose = null)
    {
        lock (Gate)
        {
            // Every call replaces both logger and sink, so passing null here clears whatever was
            // configured before.
            _logger = logger;
            _sink = sink;
            // With no explicit override, the environment variable is read on each Configure call.
            // Only the exact string "1" enables verbose output, so "true", " 1" or an unset
            // variable leave it off.
            _verbose = verbose ?? IsVerboseRequested();
        }
    }

    /// <summary>Evaluates the environment gate.</summary>
    private static bool IsVerboseRequested() =>
        string.Equals(Environment.GetEnvironmentVariable(VerboseVariable), "1", StringComparison.Ordinal);

    /// <summary>
    /// Records a pipeline stage with canonical field values.
    ///
    /// <para>
    /// The log line is only formatted and written when <see cref="Verbose"/>
    /// is true and a logger is configured.
    /// </para>
    /// </summary>
    /// <param name="stage">Tracked stage (see <see cref="InputStage"/>).</param>
    /// <param name="e">Canonical input event (eventId/sessionId/sequence/type).</param>
    /// <param name="backend">Backend label.</param>
    /// <param name="direction">Logical direction, e.g. "viewer->host".</param>
    /// <param name="queueDepth">Depth of the current input queue.</param>
    /// <param name="retryCount">Send retry counter (0 for non-resend stages).</param>
    /// <param name="errorCode">Reason/failure label or empty.</param>
    /// <param name="result">Stage outcome ("ok"/"pending"/"failed"/&lt;detail&gt;).</param>
    public static void Record(
        InputStage stage,
        RemoteInputEvent e,
        string backend,
        string direction,
        int queueDepth = 0,
        int retryCount = 0,
        string errorCode = "",
        string result = "ok")
    {
        // The timestamp is taken when Record starts, before the lock and before any counter is
        // touched.
        var entry = new InputTraceEntry(
            stage, e.EventId, e.Sequence, e.SessionId, e.Type,
            TimestampUtc: DateTime.UtcNow, backend, direction,
            queueDepth, retryCount, errorCode, result);

        // Logger and sink are copied under Gate so a concurrent Configure cannot swap them halfway
        // through this call. The sink then runs outside the lock, so a slow callback does not hold
        // Gate while other threads record.
        ILogger? logger;
        Action<InputTraceEntry>? sink;
        lock (Gate)
        {
            logger = _logger;
            sink = _sink;
        }

        // Atomic counter on every stage regardless of _verbose/_sink.
        switch (stage)
        {
            // Only these five stages are counted; any other stage, including InputPacketValidated
            // used by RecordFailure, reaches the log and sink but leaves every counter unchanged.
            case InputStage.InputCaptured:
                Interlocked.Increment(ref _captured);
                break;
            case InputStage.InputSendCompleted:
                Interlocked.Increment(ref _sent);
                break;
            case InputStage.InputPacketReceived:
                Interlocked.Increment(ref _received);
                break;
            case InputStage.HostInputInjectionCompleted:
                Interlocked.Increment(ref _injected);
                break;
            case InputStage.HostInputInjectionFailed:
                Interlocked.Increment(ref _failed);
                break;
        }

        // The log line is formatted only in this branch, so nothing is built for the log unless
        // verbose is on and a logger was configured.
        if (_verbose && logger is not null)
        {
            logger.LogDebug("{Line}", entry.ToLogLine());
        }

        // Counters and the log line are already done by this point, so a throwing sink cannot skip
        // them. Its exception is swallowed here and never reaches the caller.
        try
        {
            sink?.Invoke(entry);
        }
        catch
        {
            // Observability must never break the product path.
        }
    }

    /// <summary>
    /// Convenience wrapper for intake rejection events.
    ///
    /// Always forwards to <see cref="Record"/>, so the sink, counters, and
    /// optional structured log line are all populated in one call.
    /// </summary>
    public static void RecordFailure(
        RemoteInputEvent e,
        string backend,
        InputRejectReason reason,
        string detail)
    {
        // Rejections always use the InputPacketValidated stage and the viewer->host direction.
        // errorCode is the reason's enum name upper-cased, and result is "rejected: " followed by
        // the detail.
        Record(
            InputStage.InputPacketValidated,
            e,
            backend,
            direction: "viewer->host",
            queueDepth: 0,
            retryCount: 0,
            errorCode: reason.ToString().ToUpperInvariant(),
            result: $"rejected: {detail}");
    }

    /// <summary>
    /// Reads every stage counter for dashboards and tests, in the order
    /// captured, sent, received, injected, failed.
    /// </summary>
    public static (long Captured, long Sent, long Received, long Injected, long Failed) Counters =>
        (Interlocked.Read(ref _captured),
         Interlocked.Read(ref _sent),
         Interlocked.Read(ref _received),
         Interlocked.Read(ref _injected),
         Interlocked.Read(ref _failed));

    /// <summary>
    /// Resets every counter to zero.
    /// </summary>
    public static void ResetCounters()
    {
        // Each counter is zeroed separately, so a concurrent read of Counters can see some values
        // reset and others not.
        Interlocked.Exchange(ref _captured, 0);
        Interlocked.Exchange(ref _sent, 0);
        Interlocked.Exchange(ref _received, 0);
        Interlocked.Exchange(ref _injected, 0);
        Interlocked.Exchange(ref _failed, 0);
    }
}

/// <summary>
/// Structured record emitted at every pipeline stage.
/// Immutable so instances can be captured by assertion lambdas safely.
///
/// <para>
/// <list type="bullet">
///   <item><description>
///     <see cref="Stage"/> uses the declared <see cref="InputStage"/>
///     values so assertions can address individual pipeline steps.
///   </description></item>
///   <item><description>
///     <see cref="Sequence"/> is copied from the input event rather than
///     recomputed.
///   </description></item>
///   <item><description>
///     <see cref="ErrorCode"/> and <see cref="Result"/> are both traced.
///   </description></item>
/// </list>
/// </para>
/// </summary>
public sealed record InputTraceEntry(
    InputStage Stage,
    Guid EventId,
    long Sequence,
    string SessionId,
    RemoteInputEventType EventType,
    DateTime TimestampUtc,
    string Backend,
    string Direction,
    int QueueDepth,
    int RetryCount,
    string ErrorCode,
    string Result)
{
    /// <summary>
    /// Human-readable single-line representation for log files:
    ///
    /// <code>[INPUT-TRACE] stage=... eid=&lt;32 hex&gt; seq=N sid=&lt;id&gt; type=KeyDown utc=... backend=... dir=... queue=N retry=N err=- result=ok</code>
    /// </summary>
    public string ToLogLine() =>
        $"[INPUT-TRACE] stage={Stage} eid={EventId:N} seq={Sequence} sid={SessionId} " +
        $"type={EventType} utc={TimestampUtc:O} backend={Backend} dir={Direction} " +
        $"queue={QueueDepth} retry={RetryCount} err={(ErrorCode.Length == 0 ? "-" : ErrorCode)} " +
        $"result={Result}";
}
