using Microsoft.Extensions.Logging;
using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Relays the ENCRYPTED datagram stream through a TURN TCP/TLS allocation
/// (RFC 6062), for networks where no UDP path exists at all — UDP fails,
/// TCP 443 works.
///
/// <para><b>Placement</b>: this is a ciphertext relay inside the program's own
/// protocol, exactly like TURN-UDP (<see cref="TurnRelayBackend"/>). Every byte it
/// carries was already sealed end-to-end by the layer above. The relay server
/// sees only an opaque allocation.</para>
///
/// <para><b>Datagram semantics over a stream.</b> Each <see cref="SendAsync"/> is
/// sent as one datagram to the peer's relay address, and each datagram received
/// from the peer's relay address is delivered whole to the layer above, with no
/// reassembly evidence attached.</para>
///
/// <para>Concurrency: writes are serialized (<c>_writeGate</c>) and the permission/
/// allocation renewal runs on its own task; received data is delivered through
/// <see cref="OnDataReceived"/> from the client's data callback exactly as
/// <see cref="TurnRelayBackend"/> does, so the rest of the stack cannot tell the
/// transports apart.</para>
/// </summary>
public sealed class TurnStreamRelayBackend : ITransportBackend, IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly TurnStreamClient _client;
    private readonly IPEndPoint _peerRelay;
    /// <summary>The running renewal loop, started once.</summary>
    private Task? _renewal;

    private bool _active;
    private bool _disposed;
    private long _bytesSent;
    private long _bytesReceived;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _lifecycle = new();

    public TurnStreamRelayBackend(ILogger logger, TurnStreamClient client, IPEndPoint peerRelay)
    {
        _logger = logger;
        _client = client;
        _peerRelay = peerRelay;
    }

    /// <summary>One complete datagram received from the peer's relay address
    /// (no reassembly evidence is attached).</summary>
    public event Action<byte[], int, ReassemblyEvidence?>? OnDataReceived;

    /// <summary>Raised when the relay channel is gone (the permission can no
    /// longer be renewed / a write failed): the session moves off this backend.</summary>
    public event Action? OnDisconnected;

    /// <summary>
    /// All four must hold: started and not yet disconnected, not disposed, and the client still
    /// reports both an allocation and a connection.
    /// </summary>
    public bool IsActive => _active && !_disposed && _client.IsAllocated && _client.IsConnected;

    /// <inheritdoc />
    public IPEndPoint PeerRelayEndPoint => _peerRelay;

    /// <inheritdoc />
    public IPEndPoint RelayEndPoint => _client.RelayEndPoint;

    /// <inheritdoc />
    public string TransportName => _client.IsSecure ? "tls" : "tcp";

    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>Wires the data callback to delivery and starts permission renewal.</summary>
    public void Start()
    {
        if (_disposed) return;
        // Detach before attaching, so calling Start again never delivers each datagram twice.
        _client.OnData -= HandleData;
        _client.OnData += HandleData;
        _active = true;
        // ??= keeps a single renewal loop however many times Start is called.
        _renewal ??= Task.Run(() => RenewalLoopAsync(_lifecycle.Token));
        _logger.LogDebug("[TURN] Stream relay backend started over {Transport} (relay={Relay}, peer={Peer})",
            TransportName, _client.RelayEndPoint, _peerRelay);
    }

    /// <summary>Sends one datagram to the peer's relay address. Fail-closed: if the
    /// control connection is gone the datagram is DROPPED — exactly like an
    /// unreachable UDP destination — never deferred.</summary>
    public async Task SendAsync(byte[] data, int offset, int length, CancellationToken ct = default)
    {
        if (_disposed || !IsActive)
        {
            if (!_disposed) _logger.LogDebug("[TURN] Stream relay dropped {Length} bytes — the layer is not active", length);
            return;
        }

        // Copies only when the caller passes a slice. A whole buffer (offset 0, length ==
        // data.Length) is sent as is.
        var payload = offset == 0 && length == data.Length ? data : data.AsSpan(offset, length).ToArray();
        // One write at a time, so two datagrams never interleave on the one stream.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _client.SendAsync(_peerRelay, payload, ct).ConfigureAwait(false);
            // Counted only after the client accepted the datagram.
            Interlocked.Add(ref _bytesSent, length);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller has not cancelled. A cancelled send propagates without
            // marking the relay dead; any other failure marks it dead and still rethrows.
            _logger.LogWarning("[TURN] Stream relay write failed ({Error}) — reporting the layer dead (reason={Code})",
                ex.Message, "TURN_DATA_FAILED");
            RaiseDisconnected();
            throw;
        }
        finally
        {
            // Released on every path, including cancellation and the rethrow above.
            _writeGate.Release();
        }
    }

    /// <summary>Delivers a received datagram, accepting only the expected relay
    /// peer (the server reports the source — we check it ourselves).</summary>
    private void HandleData(IPEndPoint peer, byte[] payload)
    {
        // After disposal or a reported disconnect, incoming data is ignored.
        if (_disposed || !_active) return;
        // Compare values, not the reference: a genuine delivery's peer equals our
        // permission but might be a different instance.
        if (!peer.Equals(_peerRelay))
        {
            _logger.LogDebug("[TURN] Dropped {Length} bytes relayed from an unexpected peer {Peer}", payload.Length, peer);
            return;
        }
        // Counted before delivery, so bytes still count if the handler throws.
        Interlocked.Add(ref _bytesReceived, payload.Length);
        try
        {
            OnDataReceived?.Invoke(payload, payload.Length, null);
        }
        catch (Exception ex)
        {
            // A throwing handler must not escape into the client's data callback. The datagram is
            // lost and the relay stays up.
            _logger.LogWarning(ex, "[TURN] Stream relay data handler threw — relay kept alive");
        }
    }

    /// <summary>Keeps the allocation and the peer permission alive: refresh at
    /// half the granted lifetime (between 30 and 300 seconds), and if either can
    /// no longer be renewed the channel is reported dead.</summary>
    private async Task RenewalLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_disposed)
        {
            // A lifetime of 0 is treated as 600 s. Examples: 600 → due 300 s, 40 → 20 clamped to
            // 30 s, 1200 → 600 clamped to 300 s.
            var lifetime = _client.LifetimeSeconds == 0 ? 600u : _client.LifetimeSeconds;
            var due = TimeSpan.FromSeconds(Math.Clamp(lifetime / 2, 30u, 300u));
            try
            {
                await Task.Delay(due, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // An inactive backend skips renewing but keeps looping until cancelled or disposed.
            if (_disposed || !_active) continue;
            try
            {
                // The permission is only renewed if the allocation refresh succeeded.
                var refreshed = await _client.RefreshAsync(lifetime, ct).ConfigureAwait(false);
                var permitted = refreshed && await _client.CreatePermissionAsync(_peerRelay, ct).ConfigureAwait(false);
                if (!permitted)
                {
                    _logger.LogWarning("[TURN] The stream relay stopped renewing (error={Error}) — reporting it dead so the session moves off it (reason={Code})",
                        _client.LastFailure ?? "no answer", "TURN_ALLOCATION_FAILED");
                    RaiseDisconnected();
                    break;
                }
                _logger.LogDebug("[TURN] Stream relay renewed: lifetime={Lifetime}s, permission for {Peer}",
                    _client.LifetimeSeconds, _peerRelay);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[TURN] Stream relay renewal threw ({Error}) — reporting the layer dead (reason={Code})",
                    ex.Message, "TURN_ALLOCATION_FAILED");
                RaiseDisconnected();
                break;
            }
        }
    }

    private void RaiseDisconnected()
    {
        // No disconnect is raised after disposal. _active is cleared first, so sends already drop
        // while handlers run.
        if (_disposed) return;
        _active = false;
        try
        {
            OnDisconnected?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TURN] Stream relay disconnect handler threw");
        }
    }

    public ValueTask DisposeAsync()
    {
        // A second dispose does nothing.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        _active = false;
        // Stop the renewal loop first. Deliberately NOT awaited: waiting on the
        // loop here would hold up disposal by up to a full renewal round-trip.
        try { _lifecycle.Cancel(); } catch { }
        // Detached so no datagram reaches HandleData after disposal.
        _client.OnData -= HandleData;
        _writeGate.Dispose();
        _lifecycle.Dispose();
        // Integer division: anything under 1024 bytes logs as 0KB.
        _logger.LogDebug("[TURN] Stream relay backend disposed (sent={Sent}KB, received={Received}KB)",
            _bytesSent / 1024, _bytesReceived / 1024);
        return ValueTask.CompletedTask;
    }
}
