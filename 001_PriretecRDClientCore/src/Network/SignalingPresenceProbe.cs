using System.Net.Http;
using System.Net.Http.Json;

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

    /// <summary>
    /// Online or not per ID, from the server the client dials (<c>GET /api/presence?ids=a,b</c>).
    /// An ID the server did not answer for, or any failure, is null: unknown.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool?>> CheckAsync(IEnumerable<string> peerIds, CancellationToken ct = default)
    {
        var ids = peerIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        var result = ids.ToDictionary(id => id, _ => (bool?)null);
        var origin = SignalingHttpOrigin.FromWebSocketUrl(_signaling.ServerUrl);
        if (ids.Count == 0 || origin.Length == 0)
            return result;

        try
        {
            var url = origin + "/api/presence?ids=" + string.Join(",", ids.Select(Uri.EscapeDataString));
            var online = await _http.GetFromJsonAsync<Dictionary<string, bool>>(url, ct).ConfigureAwait(false);
            foreach (var (id, isOnline) in online ?? [])
                if (result.ContainsKey(id))
                    result[id] = isOnline;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
        }

        return result;
    }
}
