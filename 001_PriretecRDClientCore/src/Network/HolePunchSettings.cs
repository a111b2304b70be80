namespace Priretec.RD.Client.Core.Network;

public sealed record HolePunchSettings
{
    public bool Enabled { get; set; } = true;
    public bool SimultaneousPunch { get; set; } = true;
    /// <summary>
    /// Defaults send 3 packets 15 ms apart, so a round spans about 30 ms from first to last.
    /// </summary>
    public int PacketsPerRound { get; set; } = 3;
    public int PacketSpacingMs { get; set; } = 15;
    /// <summary>
    /// Has no initializer, so it defaults to 0.
    /// </summary>
    public int LocalPortBase { get; set; }

    /// <summary>
    /// Fixed UDP port the client binds for warm-start retry. Kept alive between sessions
    /// so the NAT mapping survives across connect/disconnect cycles.
    /// </summary>
    public int WarmStartPort { get; set; } = 47811;

    /// <summary>
    /// How often (seconds) to send keep-alive packets through the warm-start port.
    /// Default 25s stays under typical 30-60s NAT UDP binding timeout (RFC 4787).
    /// </summary>
    public int WarmStartKeepAliveSeconds { get; set; } = 25;

    /// <summary>Whether the warm-start + keep-alive feature is active at all.</summary>
    public bool WarmStartEnabled { get; init; } = true;
}
