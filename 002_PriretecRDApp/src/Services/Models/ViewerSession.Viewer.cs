using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services.Models;

/// <summary>What the viewer window shows of a session beyond the picture: host notices and link state.</summary>
public sealed partial class ViewerSession
{
    /// <summary>The host's screen went to or left the secure desktop (UAC, lock screen).</summary>
    public event Action<bool>? OnSecureDesktopStateChanged;
    /// <summary>The host's description of what it captures (JSON).</summary>
    public event Action<string>? OnCaptureInfoReceived;
    /// <summary>The host's automatic quality changed; the text for the quality button.</summary>
    public event Action<string>? OnAutoQualityChanged;
    public event Action<MediaTransition>? OnMediaStateChanged;

    /// <summary>A TURN relay is set up, so a server relay means TURN failed rather than was missing.</summary>
    public bool IsTurnConfigured => _config.Effective.Turn.Servers.Count > 0;

    /// <summary>Null until the host reports its integrity level.</summary>
    public bool? IsHostElevated { get; private set; }
    public bool? IsHostSystemLevel { get; private set; }

    /// <summary>The hash the session was asked for with; null when the host's user approved it instead.</summary>
    internal string? PasswordHashHex => _secretHex.Length > 0 ? _secretHex : null;
}
