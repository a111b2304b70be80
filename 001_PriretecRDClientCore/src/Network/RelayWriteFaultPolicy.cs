using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Tells a relay socket that has gone away from one that is merely full.
/// </summary>
/// <remarks>
/// A terminal socket is one that cannot accept a write because it has closed.
/// Those are detected directly first (SocketException, ObjectDisposedException,
/// WebSocketException); the string checks remain as fallbacks for paths that
/// hand the raw exception through.
/// </remarks>
public static class RelayWriteFaultPolicy
{
    /// <summary>
    /// Faults that mean the socket is closed: not recoverable, and the writer
    /// must survive rather than rethrow.
    /// </summary>
    public static bool IsTerminal(Exception exception)
        => exception is InvalidOperationException { Message: { } message } &&
                message.Contains("Not connected", StringComparison.OrdinalIgnoreCase) ||
           exception is ObjectDisposedException ||
           exception is WebSocketException ||
           exception is SocketException ||
           (exception is IOException io &&
            (io.InnerException is SocketException ||
             io.Message.Contains("broken pipe", StringComparison.OrdinalIgnoreCase) ||
             io.Message.Contains("closed", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A terminal fault is swallowed so the writer outlives a closed socket. Every other exception,
    /// including an IOException whose message and inner exception match none of the checks, is
    /// rethrown.
    /// </summary>
    public static bool ShouldPropagate(Exception exception)
        => !IsTerminal(exception);
}
