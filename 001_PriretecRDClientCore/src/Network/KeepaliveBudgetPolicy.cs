/*
 * Turns a measured round trip plus jitter into a probe answer timeout, scaled by a configured
 * factor and clamped between a floor and a ceiling taken from the keepalive settings.
 */
namespace Priretec.RD.Client.Core.Network;

/// <summary>Derives probe answer budgets without canonical-transport or platform policy.</summary>
public static class KeepaliveBudgetPolicy
{
	public const int DefaultRttFactor = 4;
	public static int CeilingMs(KeepAliveSettings settings) => Math.Max(1, settings.ResponseTimeoutMs);
	/// <summary>
	/// The floor is clamped so it never exceeds the ceiling; IsFloorAboveCeiling reports when that
	/// clamp applied.
	/// </summary>
	public static int FloorMs(KeepAliveSettings settings) => Math.Clamp(settings.MinResponseTimeoutMs, 1, CeilingMs(settings));
	public static bool IsFloorAboveCeiling(KeepAliveSettings settings) => settings.MinResponseTimeoutMs > CeilingMs(settings);
	public static int TimeoutMs(KeepAliveSettings settings, double rttMs, double jitterMs)
	{
		int cap = CeilingMs(settings), floor = FloorMs(settings);
		// With no usable round-trip sample, the full ceiling is used.
		if (double.IsNaN(rttMs) || rttMs <= 0) return cap;
		int factor = Math.Clamp(settings.ResponseTimeoutRttFactor <= 0 ? DefaultRttFactor : settings.ResponseTimeoutRttFactor, 1, 20);
		double jitter = double.IsNaN(jitterMs) || jitterMs < 0 ? 0 : jitterMs;
		// Example: rtt 30, jitter 5, factor 4 gives ceil(35 × 4) = 140, then clamped into [floor,
		// cap].
		long budget = (long)Math.Ceiling((rttMs + jitter) * factor);
		return (int)Math.Clamp(budget, floor, cap);
	}
}
