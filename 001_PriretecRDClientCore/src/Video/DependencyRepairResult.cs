/*
 * Carries a dependency repair outcome: success, restart need, detail, optional hint and probe.
 */
namespace Priretec.RD.Client.Core.Video;

/// <summary>
/// Hint and Probe may be null, and nothing ties Ok to NeedsRestart.
/// </summary>
public sealed record DependencyRepairResult(bool Ok, bool NeedsRestart, string Detail, string? Hint, FFmpegProbe? Probe);
