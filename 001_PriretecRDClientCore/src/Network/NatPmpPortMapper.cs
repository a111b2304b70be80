/*
 * Places and releases a NAT-PMP UDP mapping on the default gateway, and gives up quietly when the
 * gateway does not answer. MapAsync first asks for the gateway's public address, then asks the
 * gateway to map the internal port. Each phase makes up to NatPmpPolicy.Attempts tries, waiting
 * RetryDelayMs between them. A grant becomes a NatPmpMapping; any refusal, bad answer or silence
 * gives null. ReleaseAsync sends one deletion request and only logs the outcome. Both use
 * ExchangeAsync on a socket they create and dispose per call; caller cancellation is not swallowed
 * and surfaces as an exception.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Places and releases a gateway UDP mapping over NAT-PMP.
/// </summary>
public sealed class NatPmpPortMapper : INatPmpPortMapper
{
    /// <summary>
    /// Optional: every log call is null-conditional, so without a logger the mapper runs silently.
    /// </summary>
    private readonly ILogger? _logger;

    public NatPmpPortMapper(ILogger? logger = null)
    {
        _logger = logger;
    }

    public async Task<NatPmpMapping?> MapAsync(int internalPort, IPAddress gateway, CancellationToken ct = default)
    {
        // The isolation switch is checked before any socket exists, so a disabled build sends
        // nothing to the gateway.
        if (!NatPmpPolicy.Enabled)
        {
            return null;
        }
        // BuildMapRequest throws on ports outside 1..65535, so this guard turns that into a plain
        // null.
        if (internalPort <= 0 || internalPort > 65535)
        {
            return null;
        }
        if (gateway.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        // The address exchange and the map exchange share this one socket.
        using var client = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            // A connected socket makes ICMP port-unreachable surface as ConnectionReset rather than
            // a silent timeout, and sends to the right peer without changing the local port.
            client.Connect(new IPEndPoint(gateway, NatPmpPolicy.Port));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[NAT-PMP] the gateway {Gateway} could not be addressed", gateway);
            return null;
        }

        // failure always holds the reason from the latest attempt, for the final log line.
        IPAddress? externalAddress = null;
        string failure = "no answer";
        for (int attempt = 1; attempt <= NatPmpPolicy.Attempts; attempt++)
        {
            // Attempt 1 waits 0 ms, attempt 2 waits 250 ms and attempt 3 waits 500 ms, so the 2 s
            // ceiling is never reached with three attempts.
            var delay = NatPmpPolicy.RetryDelayMs(attempt);
            if (delay > 0)
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            var request = NatPmpWire.BuildAddressRequest();
            var answer = await ExchangeAsync(client, request, NatPmpWire.AddressResponseBytes, ct).ConfigureAwait(false);
            if (answer == null)
            {
                failure = "the public-address request got no answer";
                continue;
            }
            // An answer that arrives but is rejected, such as a wrong opcode, a nonzero result or
            // an unusable address, also leads to another attempt.
            if (NatPmpWire.TryParseAddressResponse(answer, out var parsed, out failure))
            {
                externalAddress = parsed;
                break;
            }
        }
        if (externalAddress == null)
        {
            _logger?.LogDebug(
                "[NAT-PMP] no public address from {Gateway}: {Reason}",
                gateway,
                failure);
            return null;
        }

        // Let the gateway choose the external port; the chosen port is what gets mapped.
        byte[] mapAnswer = Array.Empty<byte>();
        for (int attempt = 1; attempt <= NatPmpPolicy.Attempts; attempt++)
        {
            var delay = NatPmpPolicy.RetryDelayMs(attempt);
            if (delay > 0)
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            var request = NatPmpWire.BuildMapRequest(
                NatPmpWire.MapUdpOpcode,
                internalPort,
                suggestedExternalPort: 0,
                NatPmpPolicy.RequestedLifetimeSeconds);
            // Silence becomes an empty array, so the parser fails on its length check and failure
            // reads "the answer is 0 bytes, 16 are required".
            mapAnswer = await ExchangeAsync(client, request, NatPmpWire.MapResponseBytes, ct).ConfigureAwait(false)
                ?? Array.Empty<byte>();
            // A zero external port or zero lifetime has the shape of a deletion rather than a
            // grant, so it is retried like a refusal.
            if (NatPmpWire.TryParseMapResponse(mapAnswer, NatPmpWire.MapUdpOpcode, out var mapping, out failure)
                && mapping.ExternalPort > 0
                && mapping.LifetimeSeconds > 0)
            {
                // The lifetime is the gateway's answer, which may be shorter than the 7200 s
                // requested; the internal port is the caller's own value, not the one echoed back.
                var lease = new NatPmpMapping(
                    gateway,
                    externalAddress,
                    mapping.ExternalPort,
                    internalPort,
                    mapping.LifetimeSeconds);
                _logger?.LogInformation(
                    "[NAT-PMP] gateway {Gateway} mapped {Internal} → {External} on {Address} for {Lifetime}s",
                    gateway,
                    internalPort,
                    mapping.ExternalPort,
                    externalAddress,
                    mapping.LifetimeSeconds);
                return lease;
            }
        }
        _logger?.LogDebug("[NAT-PMP] the map request was refused: {Reason}", failure);
        return null;
    }

    /// <summary>
    /// One attempt with no retry; a failed release is only logged, never thrown, unless the caller
    /// cancels.
    /// </summary>
    public async Task ReleaseAsync(NatPmpMapping mapping, CancellationToken ct = default)
    {
        if (mapping.InternalPort <= 0 || mapping.InternalPort > 65535)
        {
            return;
        }
        using var client = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            client.Connect(new IPEndPoint(mapping.Gateway, NatPmpPolicy.Port));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[NAT-PMP] the gateway {Gateway} could not be addressed for release", mapping.Gateway);
            return;
        }
        // Internal port with lifetime 0 deletes the mapping (RFC 6886 §3.4).
        var request = NatPmpWire.BuildMapRequest(
            NatPmpWire.MapUdpOpcode,
            mapping.InternalPort,
            suggestedExternalPort: 0,
            lifetimeSeconds: 0);
        var answer = await ExchangeAsync(client, request, NatPmpWire.MapResponseBytes, ct).ConfigureAwait(false);
        string failure = "no answer to the deletion request";
        // Short-circuit: failure is overwritten by the parser only when an answer came back.
        bool parsed = answer != null
            && NatPmpWire.TryParseMapResponse(answer, NatPmpWire.MapUdpOpcode, out _, out failure);
        if (parsed)
        {
            _logger?.LogDebug(
                "[NAT-PMP] released the lease on external port {Port}",
                mapping.ExternalPort);
            return;
        }
        _logger?.LogDebug(
            "[NAT-PMP] the lease on external port {Port} could not be released: {Reason}",
            mapping.ExternalPort,
            answer == null ? "no answer to the deletion request" : failure);
    }

    /// <summary>
    /// One exchange. A timeout yields null rather than an exception because an absent gateway is the
    /// common case and the caller must keep going.
    /// </summary>
    private async Task<byte[]?> ExchangeAsync(UdpClient client, byte[] request, int expectedBytes, CancellationToken ct)
    {
        // The linked source ends the exchange on caller cancellation or after 3000 ms, and that
        // one deadline covers the send and the receive together.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(NatPmpPolicy.TimeoutMs);
        try
        {
            await client.SendAsync(request, deadline.Token).ConfigureAwait(false);
            var received = await client.ReceiveAsync(deadline.Token).ConfigureAwait(false);
            // A short datagram is dropped here, before parsing, and the caller sees it as no
            // answer.
            if (received.Buffer.Length < expectedBytes)
            {
                _logger?.LogDebug(
                    "[NAT-PMP] the answer is {Length} bytes, {Expected} are required",
                    received.Buffer.Length,
                    expectedBytes);
                return null;
            }
            return received.Buffer;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (SocketException ex)
        {
            // This also covers the ConnectionReset a connected socket reports after an ICMP
            // port-unreachable.
            _logger?.LogDebug(ex, "[NAT-PMP] the exchange failed at the socket");
            return null;
        }
    }
}
