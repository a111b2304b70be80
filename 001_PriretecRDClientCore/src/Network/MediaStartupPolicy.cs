namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// When the relay media negotiation runs relative to connection bootstrap.
/// </summary>
public enum MediaStartupOrder
{
    /// <summary>
    /// The relay cannot serve media, so no relay attempt is started up front.
    /// </summary>
    DirectFirst,

    /// <summary>
    /// The relay attempt starts up front and bootstrap waits for it to settle.
    /// </summary>
    RelayFirst,

    /// <summary>
    /// The relay attempt runs alongside bootstrap, so the picture never waits
    /// on it. With <see cref="MediaStartupPolicy.ConcurrentOverrideVariable"/>
    /// set to <c>0</c> this becomes <see cref="RelayFirst"/>.
    /// </summary>
    RelayConcurrent,
}

/// <summary>
/// Decides the media startup order and drives a relay attempt accordingly.
/// </summary>
public static class MediaStartupPolicy
{
    /// <summary>
    /// <c>"0"</c> restores <see cref="MediaStartupOrder.RelayFirst"/>. There
    /// is no other value to misspell.
    /// </summary>
    public const string ConcurrentOverrideVariable = "Priretec.RD_BOOTSTRAP_CONCURRENT";

    /// <summary>
    /// Only the exact string "0" turns concurrency off. An unset variable, an empty value, "false"
    /// or " 0" all leave it on.
    /// </summary>
    public static bool ConcurrentStartupEnabled =>
        !string.Equals(Environment.GetEnvironmentVariable(ConcurrentOverrideVariable), "0",
            StringComparison.Ordinal);

    /// <summary>
    /// A disabled bootstrap gives RelayFirst before relay possibility is checked. DirectFirst
    /// applies only with bootstrap enabled.
    /// </summary>
    public static MediaStartupOrder Resolve(bool bootstrapEnabled, bool concurrentEnabled,
        bool relayMediaPossible)
    {
        if (!bootstrapEnabled) return MediaStartupOrder.RelayFirst;
        if (!relayMediaPossible) return MediaStartupOrder.DirectFirst;
        return concurrentEnabled
            ? MediaStartupOrder.RelayConcurrent
            : MediaStartupOrder.RelayFirst;
    }

    /// <summary>
    /// Reads the environment variable on every call, so a change takes effect on the next resolve.
    /// </summary>
    public static MediaStartupOrder Resolve(bool bootstrapEnabled, bool relayMediaPossible) =>
        Resolve(bootstrapEnabled, ConcurrentStartupEnabled, relayMediaPossible);

    /// <summary>Does the relay attempt start up front?</summary>
    public static bool StartsRelayUpFront(MediaStartupOrder order) =>
        order is MediaStartupOrder.RelayFirst or MediaStartupOrder.RelayConcurrent;

    /// <summary>
    /// Does the relay attempt run alongside the rest of bootstrap?
    /// </summary>
    public static bool AttemptRunsAlongsidePicture(MediaStartupOrder order) =>
        order == MediaStartupOrder.RelayConcurrent;

    /// <summary>
    /// Drive a negotiation to completion. The caller awaits this only when the
    /// attempt is ordered up front — beside the picture otherwise, so a peer
    /// that has already painted is never stalled or destroyed behind it.
    ///
    /// <para>A faulted attempt is observed — never unhandled, never rethrown
    /// — because a peer that is still painting must not die behind a
    /// transport that has given up on it.</para>
    /// </summary>
    public static async Task RunAlongsidePictureAsync<T>(MediaStartupOrder order, Task<T> attempt,
        Func<T, Task>? onSettled = null, Action<Exception>? onFault = null)
    {
        // The monitor starts before the branch so the attempt is always observed, including when
        // the caller does not wait for it.
        Task monitor = MonitorAsync(attempt, onSettled, onFault);
        // With RelayConcurrent the method returns at once while the monitor keeps running. Faults
        // reach only onFault.
        if (AttemptRunsAlongsidePicture(order)) return;
        await monitor.ConfigureAwait(false);
    }

    private static async Task MonitorAsync<T>(Task<T> attempt, Func<T, Task>? onSettled,
        Action<Exception>? onFault)
    {
        try
        {
            // Exceptions thrown by onSettled are caught below as well and reported through
            // onFault.
            T result = await attempt.ConfigureAwait(false);
            if (onSettled is not null) await onSettled(result).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // OperationCanceledException lands here too: observed even when
            // the cancelled outcome is the one being waited for, so the task
            // is never left unobserved.
            onFault?.Invoke(exception);
        }
    }
}
