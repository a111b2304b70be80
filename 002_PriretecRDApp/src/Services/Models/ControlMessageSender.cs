/*
 * Serializes a payload to JSON and hands it to a stream transport's control channel, logging
 * warnings instead of throwing when delivery fails. Send checks for a missing or disconnected
 * transport before submitting with a tier, and SendAsync wraps it. SendRawAsync skips the tier and
 * logging, and awaits the transport's own send.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Priretec.RD.Client.Core.Network;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Services.Models;

internal static class ControlMessageSender
{
    public const ControlTier DefaultTier = ControlTier.Disposable;

    /// <summary>
    /// Every failure path returns normally, so callers learn of a refusal only from the log.
    /// </summary>
    public static void Send<T>(
        StreamTransport? transport,
        ILogger logger,
        string sessionId,
        T payload,
        string logLabel,
        ControlTier tier = DefaultTier)
    {
        if (transport is null)
        {
            Refused(logger, sessionId, logLabel, tier, "the session has no transport yet");
            return;
        }

        if (!transport.IsConnected)
        {
            Refused(logger, sessionId, logLabel, tier, "the transport is not connected");
            return;
        }

        var json = JsonSerializer.Serialize(payload);
        // A false result is logged with code CONTROL_QUEUE_FULL, and the payload is not retried.
        if (!transport.SubmitControl(json, tier))
        {
            logger.LogWarning(
                "Session {SessionId}: {Label} was refused by the control channel (tier={Tier}, reason={Code})",
                sessionId, logLabel, tier, "CONTROL_QUEUE_FULL");
        }
    }

    public static Task SendAsync<T>(
        StreamTransport? transport,
        ILogger logger,
        string sessionId,
        T payload,
        string logLabel,
        ControlTier tier = DefaultTier)
    {
        // The work runs synchronously here, so the returned task is already complete.
        Send(transport, logger, sessionId, payload, logLabel, tier);
        return Task.CompletedTask;
    }

    public static async Task SendRawAsync<T>(StreamTransport? transport, T payload)
    {
        // A missing or disconnected transport drops the payload without any log entry.
        if (transport is null || !transport.IsConnected) return;
        var json = JsonSerializer.Serialize(payload);
        await transport.SendControlAsync(json);
    }

    /// <summary>
    /// Used for both the null and the disconnected case, which differ only in the detail text.
    /// </summary>
    private static void Refused(
        ILogger logger, string sessionId, string label, ControlTier tier, string detail)
    {
        logger.LogWarning(
            "Session {SessionId}: {Label} was not sent — {Detail} (tier={Tier}, reason={Code})",
            sessionId, label, detail, tier, "CONTROL_NOT_DELIVERED");
    }
}
