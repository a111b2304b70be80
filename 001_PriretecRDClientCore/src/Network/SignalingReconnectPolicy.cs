namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The reconnect policy built from <c>SignalingSettings</c>
/// (<c>ReconnectBaseMs</c> / <c>ReconnectMaxMs</c> / <c>ReconnectMaxAttempts</c>).
///
/// The delay roughly doubles per attempt from <see cref="FirstDelayMs"/>, capped at
/// <see cref="MaxDelayMs"/>, with jitter layered on so a fleet of clients that lost the
/// service together does not retry in lockstep.
///
/// <see cref="MaxAttempts"/> is deliberately signed: <c>0</c> or less means NO attempt budget at all.
/// </summary>
public sealed record SignalingReconnectPolicy(
    int FirstDelayMs = 2000,
    int MaxDelayMs = 30000,
    int MaxAttempts = 6)
{
    public static SignalingReconnectPolicy Default { get; } =
        new SignalingReconnectPolicy(FirstDelayMs: 2000, MaxDelayMs: 30000, MaxAttempts: 6);

    /// <summary>
    /// Settings pass through unchanged; a ReconnectMaxAttempts of 0 or less yields Unlimited.
    /// </summary>
    public static SignalingReconnectPolicy From(SignalingSettings settings) =>
        new SignalingReconnectPolicy(
            FirstDelayMs: settings.ReconnectBaseMs,
            MaxDelayMs: settings.ReconnectMaxMs,
            MaxAttempts: settings.ReconnectMaxAttempts);

    /// <summary>True when <see cref="MaxAttempts"/> is <c>0</c> or less — no attempt budget at all.</summary>
    public bool Unlimited => MaxAttempts <= 0;

    /// <summary>
    /// The delay before attempt number <c>attemptsMade + 1</c>, where <c>attemptsMade</c>
    /// counts the connection failures that have already happened (0 for the first retry).
    ///
    /// The exponential term uses a shift clamped to a small exponent so a large
    /// <c>attemptsMade</c> can neither overflow nor wrap: the result saturates at
    /// <see cref="MaxDelayMs"/>. Jitter keeps the delay inside [ceiling/2, ceiling] rather
    /// than spanning the full ceiling — every retry still feels like growing delay, while a
    /// herd of clients spreads across it instead of stampeding on identical timers.
    /// </summary>
    public long NextDelayMs(int attemptsMade, Func<double>? random = null)
    {
        Func<double> source = random ?? Random.Shared.NextDouble;
        // Exponent is held to 0..20: a negative count acts as 0, and even int.MaxValue shifted by
        // 20 fits in a long. With 2000 ms, attempts 0, 1, 2, 3 give 2000, 4000, 8000, 16000.
        long raw = (long)FirstDelayMs << Math.Min(Math.Max(attemptsMade, 0), 20);
        // Caps the delay at MaxDelayMs: at attempt 4 the raw 32000 becomes 30000.
        long ceiling = Math.Min(Math.Max(raw, 1L), MaxDelayMs);
        long half = ceiling / 2;
        double sample = source();
        // NaN, infinities and negatives count as 0, which gives the shortest delay, half.
        if (!double.IsFinite(sample) || sample < 0d)
        {
            sample = 0d;
        }
        // Kept below 1 so the result stays under 2 × half and never exceeds the ceiling.
        if (sample >= 1d)
        {
            sample = 0.999999;
        }
        // Ceiling 30000 gives half 15000 and a result of 15000..29999. A ceiling of 1 gives half
        // 0, so the delay is 0.
        return half + (long)(sample * half);
    }

    /// <summary>
    /// True once the policy is spent — <see cref="Unlimited"/> never is.
    /// </summary>
    public bool IsExhausted(int attemptsMade) => !Unlimited && attemptsMade >= MaxAttempts;

    public override string ToString() =>
        $"first={FirstDelayMs}ms max={MaxDelayMs}ms attempts={(Unlimited ? "uncapped" : MaxAttempts.ToString())}";
}

/// <summary>
/// Startup recovery decisions, factored out so they can be tested on their own.
/// </summary>
public static class SignalingStartupRecovery
{
    /// <summary>
    /// Whether a failed initial discovery may silently repair itself (reconnect, keep going).
    /// A genuine server refusal always surfaces.
    /// </summary>
    public static bool ShouldSelfHeal(bool registered, bool serverRefused)
    {
        // A refusal surfaces even when unregistered, and a registered startup never self-heals.
        return !registered && !serverRefused;
    }

    /// <summary>
    /// The policy the reconnect loop runs under. When startup failed, the attempt budget is
    /// waived entirely (<see cref="SignalingReconnectPolicy.MaxAttempts"/> <c>= 0</c>, unlimited).
    /// Every other delay/ceiling stays exactly as configured.
    /// </summary>
    public static SignalingReconnectPolicy PolicyFor(SignalingReconnectPolicy configured, bool startupFailed)
    {
        // The with-copy leaves the passed policy untouched and keeps both delays as configured.
        return startupFailed ? configured with { MaxAttempts = 0 } : configured;
    }

    /// <summary>
    /// The reason the initial discovery could not complete.
    ///
    /// Walks the inner exceptions, de-duplicates repeated messages across levels, and caps
    /// the result so a deep exception chain cannot produce a line-long message.
    /// </summary>
    public static string FailureDetail(Exception error, int maxLength = 240)
    {
        List<string> parts = [];

        // Stops after four distinct non-empty messages. Empty or repeated messages don't count
        // toward that, so deeper levels may still be read.
        for (Exception? e = error; e is not null && parts.Count < 4; e = e.InnerException)
        {
            string message = e.Message?.Trim() ?? "";
            if (message.Length == 0) continue;
            // Ordinal match against every collected message, not only the previous level.
            if (parts.Exists(existing => string.Equals(existing, message, StringComparison.Ordinal))) continue;
            parts.Add(message);
        }

        // When every message is empty, falls back to the outer exception's type name.
        if (parts.Count == 0) return error.GetType().Name;

        string detail = string.Join(" | ", parts);
        // The ellipsis makes the result one character longer than maxLength.
        return detail.Length <= maxLength ? detail : detail[..maxLength] + "…";
    }
}
