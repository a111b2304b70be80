/*
 * Holds TURN relay configuration: a selection mode and a mutable list of relay server entries.
 */
namespace Priretec.RD.Client.Core.Network;

public sealed record TurnSettings
{
    public TurnMode Mode { get; set; } = TurnMode.Automatic;
    public List<TurnServerSettings> Servers { get; set; } = new();

    /// <summary>
    /// Skips disabled entries and sorts by ascending Priority; OrderBy is stable, so equal
    /// priorities keep their list order.
    /// </summary>
    public IEnumerable<TurnServerSettings> Candidates() =>
        Servers.Where(static s => s.Enabled).OrderBy(static s => s.Priority);
}
