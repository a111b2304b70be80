/*
 * Immutable value that pairs a switch verdict with three millisecond timings.
 */
namespace Priretec.RD.Client.Core.Network;

public readonly record struct PathSwitchDecision(PathSwitchVerdict Verdict, int WaitMs, int ConfirmedForMs, int SinceSwitchMs);
