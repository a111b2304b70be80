namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Ensures a one-way direction failure is announced at most once between resets.
/// </summary>
public sealed class OneWayVerdictEpisode
{
    /// <summary>
    /// 0 means not yet announced and 1 means announced. The Interlocked exchange lets concurrent
    /// detectors race so that only one wins.
    /// </summary>
    private int _announced;

    /// <summary>True exactly once per episode: claim the failure signal.</summary>
    public bool TryAnnounce()
        => Interlocked.Exchange(ref _announced, 1) == 0;

    public void Reset()
        => Interlocked.Exchange(ref _announced, 0);
}
