namespace Priretec.RD.Client.Core.Session;

public sealed class SessionConfig
{
    /// <summary>
    /// Marked required, so every initializer must set it; there is no default.
    /// </summary>
    public required string SignalingServerUrl { get; set; }

	public bool Verbose { get; set; }

    /// <summary>Google, Cloudflare, Nextcloud, then Google's second public STUN as a fallback.</summary>
    public List<string> StunServers { get; set; } =
	[
		"stun:stun.l.google.com:19302",
		"stun:stun.cloudflare.com:3478",
		"stun:stun.nextcloud.com:443",
		"stun:stun1.l.google.com:19302"
	];

	public int TargetFps { get; set; } = 30;

	public int VideoBitrate { get; set; } = 4000000;
}
