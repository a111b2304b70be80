using Priretec.RD.Common.Protocol;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The ordered trail of one P2P upgrade attempt, on BOTH machines.
///
/// Every line carries the same prefix and a step name, so the two logs of one session can
/// be laid side by side and the chain read end to end.
/// </summary>
public static class P2PRetryChain
{
    /// <summary>
    /// Both machines' lines are matched by this prefix and the step names, so renaming one splits
    /// the chain across the two logs.
    /// </summary>
    public const string Prefix = "[P2P-CHAIN]";

    public static class Steps
    {
        public const string RequestSent = "request-sent";
        public const string RequestReceived = "request-received";
        public const string Candidates = "candidates";
        public const string Probe = "probe";
        public const string Switch = "switch";
        public const string FirstFrame = "first-frame";
        public const string Result = "result";
    }

    public const string Viewer = "viewer";
    public const string Host = "host";

    /// <summary>
    /// Detail is passed as a template argument, so braces inside it are never parsed as
    /// placeholders.
    /// </summary>
    public static void Log(ILogger logger, string step, string side, string detail) =>
        logger.LogInformation("{Prefix} step={Step} side={Side} {Detail}", Prefix, step, side, detail);

    /// <summary>
    /// Always tagged as the viewer side, since only the viewer sends the request.
    /// </summary>
    public static void RequestSent(ILogger logger, string sessionId, TransportLayer layer) =>
        Log(logger, Steps.RequestSent, Viewer,
            $"session={sessionId} type={P2PRetryPolicy.MessageType} layer={layer}");

    /// <summary>
    /// Always tagged as the host side. A null session id logs as an empty value.
    /// </summary>
    public static void RequestReceived(ILogger logger, string? sessionId, TransportLayer layer) =>
        Log(logger, Steps.RequestReceived, Host,
            $"session={sessionId} layer={layer} — rebuilding this side's candidates");

    /// <summary>
    /// All candidates go on one line. An empty list still logs, as a count of 0 with nothing after
    /// the colon.
    /// </summary>
    public static void Candidates(ILogger logger, string side, IReadOnlyList<TransportCandidate> candidates) =>
        Log(logger, Steps.Candidates, side,
            $"{candidates.Count} peer candidate(s) to probe: " +
            string.Join(", ", candidates.Select(c => $"{c.Type}={c.IP}:{c.Port}")));

    /// <summary>
    /// Automatic retries log as background and the rest as manual. When restored is false the
    /// session stays on the relay.
    /// </summary>
    public static void Probe(ILogger logger, string side, bool automatic, bool restored, TransportLayer layer) =>
        Log(logger, Steps.Probe, side,
            $"{(automatic ? "background" : "manual")} retry: " +
            $"{(restored ? "direct path proven" : "no direct path — staying on the relay")} (layer={layer})");

    public static void Switch(ILogger logger, string side, TransportLayer from, TransportLayer to, string backend) =>
        Log(logger, Steps.Switch, side, $"layer {from} -> {to} (backend={backend})");

    /// <summary>The decisive line: did any frame actually arrive on the new path.</summary>
    public static void FirstFrame(ILogger logger, string side, int length, TransportLayer layer, bool active) =>
        Log(logger, Steps.FirstFrame, side,
            $"{length} bytes on {layer} (active={active})");
}
