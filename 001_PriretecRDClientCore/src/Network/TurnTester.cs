namespace Priretec.RD.Client.Core.Network;

/// <summary>The stages of the TURN test in the order the panel numbers them (its row is the value plus one).</summary>
public enum TurnTestStage
{
    UriValidation,
    DnsResolution,
    TransportOpen,
    StunBinding,
    Allocate,
    RelayedAddress,
    CreatePermission,
    ChannelBind,
    MediaRoundTrip,
    Latency,
}

/// Success/Failed are results. NotExecuted and Skipped are not, and
/// must never be counted as a pass — a test that stopped early would
/// otherwise look like it had succeeded. Skipped is distinct from
/// NotExecuted: nothing is wrong, there is simply nothing to test.
public enum TurnTestOutcome { Success, Failed, NotExecuted, Skipped }

public sealed record TurnTestStep(
    TurnTestStage Stage,
    TurnTestOutcome Outcome,
    string Detail,
    string? Code = null,
    long ElapsedMs = 0,
    long? ValueMs = null)
{
    /// A stage its predecessor's failure made unreachable.
    public static TurnTestStep NotExecuted(TurnTestStage stage) =>
        new(stage, TurnTestOutcome.NotExecuted, "not reached: an earlier step stopped the test");
}

/// The whole test as data: a caller renders it, an agent reads it.
public sealed record TurnTestReport(
    string ServerId,
    string Name,
    DateTimeOffset CompletedAt,
    IReadOnlyList<TurnTestStep> Steps)
{
    /// <summary>
    /// Returns the first step for the stage, or null if it was never recorded; the properties below
    /// then yield false or null.
    /// </summary>
    public TurnTestStep? Step(TurnTestStage stage) => Steps.FirstOrDefault(s => s.Stage == stage);

    /// Whether the relay carried the client's own traffic out and back.
    /// Everything below this point is diagnosis, not the answer.
    public bool CarriesMedia => Step(TurnTestStage.MediaRoundTrip)?.Outcome == TurnTestOutcome.Success;

    /// The stages that actually ran and failed — the agent's starting
    /// point, without re-reading every step.
    public IReadOnlyList<TurnTestStep> Failures =>
        Steps.Where(s => s.Outcome == TurnTestOutcome.Failed).ToList();

    /// The address the relay handed out, for the console and the UI.
    public string? RelayAddress =>
        Step(TurnTestStage.RelayedAddress)?.Outcome == TurnTestOutcome.Success
            ? Step(TurnTestStage.RelayedAddress)!.Detail : null;

    /// <summary>
    /// Null when the stage is missing or recorded no ValueMs.
    /// </summary>
    public long? RoundTripMs => Step(TurnTestStage.Latency)?.ValueMs;

    public string Summary()
    {
        // Failures keeps step order, so this is the earliest stage that failed.
        var failed = Failures.FirstOrDefault();
        // With no Failed step, NotExecuted and Skipped steps still count in the total, e.g. 8/10
        // when two stages were skipped.
        return failed is null
            ? $"'{Name}': {Steps.Count(s => s.Outcome == TurnTestOutcome.Success)}/{Steps.Count} steps passed, " +
              (CarriesMedia ? "relay carries media" : "relay round trip not confirmed")
            : $"'{Name}': stopped at {failed.Stage} ({failed.Code ?? "no code"}) — {failed.Detail}";
    }
}
