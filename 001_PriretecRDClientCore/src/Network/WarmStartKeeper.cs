using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Tiny longer-term keeper for the punch port. This object is shared by the
/// current and next client instance inside one process, so a resumed/relaunched
/// session can try direct addresses that NAT or CGNAT has not yet forgotten.
///
/// The payload is only a UDP mapping refresh. It is not a WinTun packet and the
/// receiver ignores it as user traffic.
/// </summary>
public static class WarmStartKeeper
{
    private static readonly byte[] Payload = UdpWireProtocol.BuildWarmStart();
    private static readonly object Gate = new();
    private static System.Net.Sockets.UdpClient? _socket;
    private static CancellationTokenSource? _cancellation;
    private static int _port;
    private static ILogger? _logger;

    public static bool IsRunning
    {
        get { lock (Gate) return _socket != null; }
    }

    /// <summary>
    /// Relinquishes the port before a new client attempts its idle handshake.
    /// Without this explicit handoff, immediate reconnect can observe our own
    /// warm keeper as an "already live" WinTun owner and incorrectly suppress
    /// the fresh challenge.
    /// </summary>
    public static bool Suspend()
    {
        lock (Gate)
        {
            return SuspendUnderLock();
        }
    }

    public static void Resume(int port, int intervalSeconds, ILogger? logger = null)
    {
        // An out-of-range port or a non-positive interval stops any running keeper rather than
        // leaving an earlier port held.
        if (port is < 1 or > 65535 || intervalSeconds <= 0)
        {
            Suspend();
            return;
        }

        lock (Gate)
        {
            // The same port is already held, so the running loop is kept. Its interval is not
            // changed, and the first non-null logger stays.
            if (_socket != null && _port == port)
            {
                _logger = _logger ?? logger;
                return;
            }
            // Release any other port first, so only one socket and one send loop exist at a time.
            SuspendUnderLock();

            UdpClient socket;
            // If the port cannot be bound, for example because another socket holds it, the keeper
            // stays stopped and IsRunning reports false.
            try { socket = new UdpClient(port); }
            catch (SocketException) { return; }

            _socket = socket;
            _port = port;
            _logger = _logger ?? logger;
            _cancellation = new CancellationTokenSource();
            _ = Task.Run(() => RunAsync(socket, _cancellation.Token, intervalSeconds));
            _logger?.LogInformation(
                "[WARM] Holding punch port {Port} open for the next session — " +
                "one datagram per known peer every {Interval}s",
                port, intervalSeconds);
        }
    }

    public static void Shutdown() => Suspend();

    private static bool SuspendUnderLock()
    {
        if (_socket == null) return false;
        // Cancel before disposing so the loop stops at its next check. Errors are ignored so the
        // fields are always cleared.
        try { _cancellation?.Cancel(); } catch { /* ignore */ }
        try { _socket.Dispose(); } catch { /* ignore */ }
        _socket = null;
        _cancellation = null;
        return true;
    }

    private static async Task RunAsync(UdpClient socket, CancellationToken ct, int intervalSeconds)
    {
        while (!ct.IsCancellationRequested)
        {
            // Targets are re-read every round, so newly remembered peers are picked up. An empty
            // list just waits for the next round.
            foreach (var target in P2PRouteMemory.KeepAliveTargets())
            {
                if (ct.IsCancellationRequested) break;
                // Each send failure is swallowed so that one unreachable peer does not stop
                // datagrams to the rest.
                try { await socket.SendAsync(Payload, Payload.Length, target).ConfigureAwait(false); }
                catch { /* the destination may be offline or firewalled */ }
            }

            // Cancellation throws out of the delay, so the loop ends at once instead of after a
            // full interval.
            try { await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct).ConfigureAwait(false); }
            catch { break; }
        }
    }
}
