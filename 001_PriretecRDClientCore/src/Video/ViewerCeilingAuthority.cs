namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Idempotency state for the hardware ceiling the <em>client</em> reports.
///
/// What must survive a rebuild of the backend that holds the value is whether
/// the value in force is one the user chose: seeding a newly created backend
/// with an automatic value should not count as a manual pick.
/// </summary>
public sealed class ViewerCeilingAuthority
{
    /// <summary>True once <see cref="UserPickedCeiling"/> has run, until <see cref="AutoApplied"/>.</summary>
    public bool ManualOnWire { get; private set; }

    /// <summary>
    /// The user explicitly chose this ceiling. Sticky across backend rebuilds,
    /// so a later automatic application cannot silently undo the pick.
    /// </summary>
    public void UserPickedCeiling() => ManualOnWire = true;

    /// <summary>
    /// An automatic ceiling was adopted. Clears the manual mark, so the caller
    /// must check <see cref="ManualOnWire"/> before calling here.
    /// </summary>
    public void AutoApplied() => ManualOnWire = false;
}
