using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The outcome of one look at the signalling server.
/// </summary>
/// <param name="Answered">Whether the address accepted a TCP connection.</param>
/// <param name="StatusCode">The HTTP status of the origin's <c>/health</c> answer; <c>0</c> when
/// the port opened but nothing answered as HTTP, or when the port was not reachable at all.</param>
/// <param name="Detail">What actually happened, so a failure names its cause.</param>
/// <param name="Elapsed">How long the observation took.</param>
public readonly record struct SignalingReachability(bool Answered, int StatusCode, string Detail, TimeSpan Elapsed);

/// <summary>
/// A bounded look at the signalling server the client would dial: one TCP connect with a hard
/// deadline and, when the port answers, a second short request to <c>/health</c> for detail.
/// </summary>
public static class SignalingHealthCheck
{
    /// <summary>
    /// One shared client for all checks; bypassing the proxy makes the check reach the server
    /// directly, and the pooled lifetime lets a changed DNS answer take effect.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(3),
    })
    {
        // Per request deadlines via the token instead.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>The deadline used when the caller gives none.</summary>
    public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long the follow-up HTTP request gets after the port has already answered.
    /// </summary>
    private static readonly TimeSpan DetailBudget = TimeSpan.FromSeconds(1);

    /// <summary>
    /// One check against whatever <c>ws://…/ws</c> (or <c>wss://…/ws</c>) the client would dial,
    /// bounded end to end by <paramref name="timeout"/>.
    /// </summary>
    /// <param name="webSocketUrl">A dialable signalling address; anything else yields an
    /// unanswered observation.</param>
    /// <param name="timeout">The hard bound; <c>null</c> or a non-positive value uses
    /// <see cref="DefaultTimeout"/>.</param>
    /// <param name="cancellationToken">An outer cancellation; a caller-abandoned check throws rather
    /// than reporting.</param>
    public static async Task<SignalingReachability> CheckAsync(
        string webSocketUrl,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Taken before parsing, so every result, even for a rejected address, reports its elapsed
        // time.
        var started = Stopwatch.GetTimestamp();
        if (!TryParse(webSocketUrl, out var host, out var port, out var origin))
            return new SignalingReachability(false, 0, "no valid signaling address is configured", Elapsed(started));

        // Null, zero or negative all fall back: TimeSpan.Zero gives a 3-second budget.
        var requested = timeout ?? DefaultTimeout;
        var budget = requested > TimeSpan.Zero ? requested : DefaultTimeout;

        // Linked, so either the caller or the budget cancels; the first catch filter tells them
        // apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(budget);

        try
        {
            // The socket is closed straight after connecting; it only proves the port accepts.
            using (var socket = new TcpClient())
            {
                await socket.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            }

            var connected = Elapsed(started);

            // The detail request shares the budget token, so it cannot outlast the overall bound.
            var status = await TryStatusAsync(origin, cts.Token).ConfigureAwait(false);
            return status > 0
                ? new SignalingReachability(true, status, $"HTTP {status}", Elapsed(started))
                : new SignalingReachability(true, 0, $"port {port} accepted in {connected.TotalMilliseconds:0}ms", Elapsed(started));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The budget ran out.
            return new SignalingReachability(false, 0, $"no answer within {budget.TotalSeconds:0.#}s", Elapsed(started));
        }
        catch (Exception exception) when (exception is SocketException or HttpRequestException)
        {
            // Reports the innermost exception's message, e.g. the socket error inside an
            // HttpRequestException.
            return new SignalingReachability(false, 0, Innermost(exception), Elapsed(started));
        }
    }

    /// <summary>
    /// Splits a signalling address into the host/port to connect to and the HTTP origin the
    /// <c>/health</c> request goes to.
    /// </summary>
    private static bool TryParse(string webSocketUrl, out string host, out int port, out string origin)
    {
        host = string.Empty;
        port = 0;
        origin = SignalingHttpOrigin.FromWebSocketUrl(webSocketUrl);

        if (origin.Length == 0 || !Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;

        host = uri.IdnHost;
        port = uri.Port;
        return host.Length > 0;
    }

    /// <summary>
    /// The origin's own <c>/health</c> status code, bounded by its own short deadline so a port
    /// that accepted and then went silent still reports the open port.
    /// </summary>
    private static async Task<int> TryStatusAsync(string origin, CancellationToken cancellationToken)
    {
        using var detailCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // At most one second, and never past what remains of the outer budget.
        detailCts.CancelAfter(DetailBudget);

        try
        {
            // Only headers are awaited; the body is never read. Any status, 5xx included, counts
            // as an HTTP answer.
            using var response = await Http.GetAsync(
                    origin + "/health",
                    HttpCompletionOption.ResponseHeadersRead,
                    detailCts.Token)
                .ConfigureAwait(false);
            return (int)response.StatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // The port answered and the detail request did not.
            return 0;
        }
    }

    private static string Innermost(Exception exception)
    {
        var cause = exception;
        while (cause.InnerException is not null)
            cause = cause.InnerException;

        // An exception with a blank message is named by its type instead.
        return string.IsNullOrWhiteSpace(cause.Message) ? cause.GetType().Name : cause.Message;
    }

    private static TimeSpan Elapsed(long started) => Stopwatch.GetElapsedTime(started);
}

/// <summary>
/// Derives the HTTP origin of a signalling endpoint, so <c>/health</c> can be asked of the same
/// server the <c>/ws</c> URL points at.
/// </summary>
public static class SignalingHttpOrigin
{
    public static string FromWebSocketUrl(string webSocketUrl)
    {
        if (string.IsNullOrWhiteSpace(webSocketUrl))
            return string.Empty;

        if (!Uri.TryCreate(webSocketUrl, UriKind.Absolute, out var uri))
            return string.Empty;

        // `ws://` and `http://` map to HTTP, `wss://` and `https://` to HTTPS.
        var scheme = uri.Scheme.ToLowerInvariant() switch
        {
            "ws" or "http" => Uri.UriSchemeHttp,
            "wss" or "https" => Uri.UriSchemeHttps,
            _ => string.Empty,
        };
        if (scheme.Length == 0)
            return string.Empty;

        // A default port is left out rather than written explicitly.
        var builder = new UriBuilder(scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port);
        return builder.Uri.GetLeftPart(UriPartial.Authority);
    }
}
