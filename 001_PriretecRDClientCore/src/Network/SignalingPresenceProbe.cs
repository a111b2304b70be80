using System.Net.Http;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Looks up peer presence through the signalling server.
/// </summary>
public sealed class SignalingPresenceProbe
{
    private readonly SignalingClient _signaling;
    private readonly HttpClient _http;

    public SignalingPresenceProbe(SignalingClient signaling, HttpClient? http = null)
    {
        _signaling = signaling;
        // Without a supplied client, a private one is created with a five-second overall timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }
}
