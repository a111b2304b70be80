namespace Priretec.RD.Client.Core.Network;

public sealed record HolePunchSettings
{
    public bool Enabled { get; init; } = true;
    public bool SimultaneousPunch { get; init; } = true;
    /// <summary>
    /// Defaults send 3 packets 15 ms apart, so a round spans about 30 ms from first to last.
    /// </summary>
    public int PacketsPerRound { get; init; } = 3;
    public int PacketSpacingMs { get; init; } = 15;
    /// <summary>
    /// Has no initializer, so it defaults to 0.
    /// </summary>
    public int LocalPortBase { get; init; }

    /// <summary>
    /// Fixed UDP port the client binds for warm-start retry. Kept alive between sessions
    /// so the NAT mapping survives across connect/disconnect cycles.
    /// </summary>
    public int WarmStartPort { get; init; } = 47811;

    /// <summary>
    /// How often (seconds) to send keep-alive packets through the warm-start port.
    /// Default 25s stays under typical 30-60s NAT UDP binding timeout (RFC 4787).
    /// </summary>
    public int WarmStartKeepAliveSeconds { get; init; } = 25;

    /// <summary>Whether the warm-start + keep-alive feature is active at all.</summary>
    public bool WarmStartEnabled { get; init; } = true;
}
