/*
 * Holds signaling connection, keep-alive and reconnect settings with their defaults. The record
 * itself applies no range checks, and the connect-timeout bounds are constants only, left for
 * callers to apply.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>Client-side signaling settings.</summary>
public sealed record SignalingSettings
{
    public const int MinConnectTimeoutMs = 1_000;
    public const int MaxConnectTimeoutMs = 60_000;

    public SignalingMode Mode { get; set; } = SignalingMode.Required;

    public string ServerUrl { get; set; } = string.Empty;

    public int ConnectTimeoutMs { get; set; } = 20_000;

    public int PingIntervalMs { get; set; } = 25_000;

    public int HealthTimeoutMs { get; set; } = 75_000;

    public int ReconnectBaseMs { get; set; } = 2_000;

    public int ReconnectMaxMs { get; set; } = 30_000;

    public int ReconnectMaxAttempts { get; set; } = 6;
}
