/*
 * Holds a snapshot of signaling-link health that does not depend on any socket API.
 */
namespace Priretec.RD.Client.Core.Network
{
    // Snapshot of signaling liveness, independent of any WebSocket API.
    public sealed record SignalingHealth(
        bool IsConnected,
        double? SecondsSinceLastInbound,
        int ConnectTimeouts,
        int HealthLosses,
        int DuplicateConnectsRefused,
        bool WasRegistered,
        string RegisteredId)
    {
        /// <summary>
        /// Counts as half-open when connected but silent for at least the timeout; null silence
        /// never counts.
        /// </summary>
        public bool IsHalfOpen(double healthTimeoutMs)
            => IsConnected && SecondsSinceLastInbound is { } s && s * 1000 >= healthTimeoutMs;
    }
}
