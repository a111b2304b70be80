using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// EWMA of per-probe RTT plus jitter. Pure, and testable without a running engine.
///
/// Beta=0.25 for both, and jitter is a separate mean-absolute-deviation EWMA
/// of the difference between each sample and the smoothed RTT, not a naive
/// running mean or max.
/// </summary>
public sealed class ProbeLatencyTracker
{
    public const double RttWeight = 0.25;
    public const double JitterWeight = 0.25;

    private double _rttMs = double.NaN;
    private double _jitterMs = double.NaN;
    private double _jitterSampleMs = double.NaN;

    public double RttMs => _rttMs;
    public double JitterMs => _jitterMs;
    public double JitterSampleMs => _jitterSampleMs;
    public bool HasSample => !double.IsNaN(_rttMs);
    public bool HasJitter => !double.IsNaN(_jitterMs);

    public void Observe(double rttMs)
    {
        // Non-finite, zero or negative samples are dropped and leave every field unchanged.
        if (!double.IsFinite(rttMs) || rttMs <= 0) return;
        if (double.IsNaN(_rttMs))
        {
            _rttMs = rttMs;
            // First sample: no prior to diff against, so no real deviation exists yet.
            _jitterMs = 0d;
            _jitterSampleMs = 0d;
            return;
        }

        // Deviation is measured against the smoothed RTT before this sample is folded in, so this
        // line must stay ahead of the RTT update below.
        var sampleJitter = Math.Abs(rttMs - _rttMs);
        _jitterSampleMs = sampleJitter;
        _jitterMs = double.IsNaN(_jitterMs)
            ? sampleJitter
            : (_jitterMs * (1 - JitterWeight)) + (sampleJitter * JitterWeight);
        // Example: smoothed 100 ms, jitter 0, sample 140 ms gives a jitter sample of 40, jitter 10
        // and RTT 110.
        _rttMs = (_rttMs * (1 - RttWeight)) + (rttMs * RttWeight);
    }

    public void Reset()
    {
        _rttMs = double.NaN;
        _jitterMs = double.NaN;
        _jitterSampleMs = double.NaN;
    }
}

/// <summary>
/// Authoritative path-quality source selection. Redundant instruments are
/// never summed or blended: a real probe RTT owns the estimate, and the
/// keepalive RTT is used only when no probe sample exists.
/// Zero and non-finite values mean no evidence.
/// </summary>
public static class PathLatencyPolicy
{
    public static PathLatencyEvidence Resolve(
        double probeRttMs,
        double probeJitterMs,
        double probeJitterSampleMs,
        double keepaliveRttMs,
        double keepaliveJitterMs,
        double keepaliveJitterSampleMs)
    {
        if (Real(probeRttMs))
            return new(probeRttMs, Finite(probeJitterMs), Finite(probeJitterSampleMs), true);
        if (Real(keepaliveRttMs))
            return new(keepaliveRttMs, Finite(keepaliveJitterMs), Finite(keepaliveJitterSampleMs), false);
        return PathLatencyEvidence.None;
    }

    private static bool Real(double value) => double.IsFinite(value) && value > 0;
    private static double? Finite(double value) => double.IsFinite(value) ? value : null;
}

/// <summary>
/// Tracks the current probe pass and the candidates already probed in this session,
/// so a newer pass does not re-probe endpoints an older one has covered.
/// </summary>
public sealed class ProbePassTracker
{
    private CancellationTokenSource? _pass;
    private readonly HashSet<string> _probed = new(StringComparer.OrdinalIgnoreCase);

    public CancellationToken Current => _pass?.Token ?? CancellationToken.None;

    /// Starts a new pass and returns its token. With supersede, the previous pass is
    /// cancelled and disposed; otherwise it is left to run.
    public CancellationToken Begin(bool supersede = true)
    {
        // The new source is installed before the old one is cancelled, so Current already returns
        // the new token when cancellation callbacks on the old one run.
        var previous = _pass;
        var next = new CancellationTokenSource();
        _pass = next;
        // The previous pass is no longer tracked, so neither a later Begin nor Reset cancels it.
        if (!supersede) return next.Token;
        try
        {
            // Cancel can run registered callbacks synchronously, and their exceptions are
            // swallowed so that disposal and the return still happen.
            previous?.Cancel();
        }
        catch
        {
        }
        previous?.Dispose();
        return next.Token;
    }

    /// Claims the candidates no pass in this session has probed yet and remembers them.
    /// Only a reset forgets them.
    public List<TransportCandidate> TakeUnprobed(IEnumerable<TransportCandidate> candidates)
    {
        var unprobed = new List<TransportCandidate>();
        foreach (var candidate in candidates)
            if (_probed.Add($"{candidate.IP}:{candidate.Port}")) unprobed.Add(candidate);
        return unprobed;
    }

    public void Reset()
    {
        var previous = _pass;
        // Cleared before cancelling, so Current reads None while callbacks run.
        _pass = null;
        _probed.Clear();
        try
        {
            previous?.Cancel();
        }
        catch
        {
        }
        previous?.Dispose();
    }
}

/// <summary>
/// Probe resends wait a jittered interval around a fixed nominal 180 ms rather than
/// backing off. Probing stops after two consecutive send failures.
/// </summary>
public static class ProbeRetryPolicy
{
    public const int NominalRetryWaitMs = 180;
    public const int MaxConsecutiveSendFailures = 2;

    public static int NextRetryWaitMs(Random? random = null, int nominalMs = NominalRetryWaitMs)
    {
        if (nominalMs <= 0) return 1;
        // With the default 180 ms nominal, amplitude is 60 and jitter is 0 to 119, so waits fall
        // in 120 to 239 ms. Any nominal below 3 still gets an amplitude of 1.
        var amplitude = Math.Max(1, nominalMs / 3);
        var jitter = random is null
            ? System.Security.Cryptography.RandomNumberGenerator.GetInt32(2 * amplitude)
            : random.Next(2 * amplitude);
        return Math.Max(1, nominalMs - amplitude + jitter);
    }

    /// <summary>
    /// With a limit of 2, probing continues after the first failure and stops at the second.
    /// </summary>
    public static bool ShouldContinueAfterSendFailure(int consecutiveFailures) =>
        consecutiveFailures < MaxConsecutiveSendFailures;
}

/// <summary>
/// One burst of a doorstep validation: how many packets are sent to the peer endpoint,
/// how many echoes must return, their spacing and how long to wait for the echoes.
/// </summary>
public readonly record struct ValidationSample(
    int Index,
    int PacketCount,
    int RequiredEchoes,
    int SpacingMs,
    int WindowMs,
    bool Confirmation);

public readonly record struct ValidationSampleResult(
    int Index, int Sent, int Arrived, int Required)
{
    public bool Passed => Sent > 0 && Arrived >= Required;
}

public readonly record struct ValidationEvidence(
    bool Accepted,
    string Reason,
    IReadOnlyList<ValidationSampleResult> Samples,
    int RequiredSamples,
    int ConsecutivePasses)
{
    public string DescribeSamples() => Samples.Count == 0
        ? "none"
        : string.Join(" ", Samples.Select(s =>
            $"#{s.Index}:{s.Arrived}/{s.Sent}>={s.Required}{(s.Passed ? "" : "!")}"));
}

/// <summary>
/// The doorstep validation plan. A candidate must pass several consecutive samples
/// before it is accepted; the first sample is the full burst, and later confirmation
/// samples run on a deliberately thinner cadence.
/// </summary>
public static class ProbeValidationPlan
{
    public const int MaxSamples = 10;
    public const int TotalBudgetMs = 5000;
    /// Upper bound on the first burst's wait window: its packets at 60 ms spacing plus a
    /// 350 ms tail and the measured round trip and jitter.
    public const int BurstMaxWindowMs = 2000;
    public const int ConfirmationSpacingMs = 40;
    public const int ConfirmationTailMs = 220;
    public const int ConfirmationMaxWindowMs = 2000;
    public const string ReasonInsufficientEchoes = "insufficient-echoes";
    public const string ReasonSampleStopped = "burst-stopped";
    public const string ReasonSendRefused = "send-refused";
    public const string ReasonBudgetExhausted = "validation-budget";

    public static IReadOnlyList<ValidationSample> For(
        int samples,
        int packetCount,
        int requiredEchoes,
        double rttMs = 0,
        double jitterMs = 0)
    {
        var sampleCount = Math.Clamp(samples, 1, MaxSamples);
        var burstPackets = Math.Max(1, packetCount);
        var burstRequired = Math.Clamp(requiredEchoes, 1, burstPackets);
        var list = new List<ValidationSample>(sampleCount)
        {
            new(
                Index: 0,
                PacketCount: burstPackets,
                RequiredEchoes: burstRequired,
                SpacingMs: 60,
                WindowMs: (int)Math.Ceiling(Math.Min(
                    BurstMaxWindowMs,
                    (burstPackets * 60d) + 350d + Measured(rttMs) + Measured(jitterMs))),
                Confirmation: false),
        };

        // Half the burst, clamped to 2..4, so a one-packet burst still gets two-packet
        // confirmations.
        var confirmationPackets = Math.Clamp(burstPackets / 2, 2, 4);
        // The burst's pass ratio is kept, rounded up: a burst of 6 needing 4 gives 3 packets
        // needing 2.
        var confirmationRequired = Math.Max(1, (int)Math.Ceiling(
            confirmationPackets * (double)burstRequired / burstPackets));
        // With 4 packets and the same RTT and jitter: 160 + 220 + 80 + 10 = 470 ms.
        var confirmationWindow = Math.Min(
            ConfirmationMaxWindowMs,
            (confirmationPackets * ConfirmationSpacingMs) + ConfirmationTailMs + Measured(rttMs) + Measured(jitterMs));
        for (var index = 1; index < sampleCount; index++)
        {
            list.Add(new ValidationSample(
                Index: index,
                PacketCount: confirmationPackets,
                RequiredEchoes: confirmationRequired,
                SpacingMs: ConfirmationSpacingMs,
                WindowMs: (int)Math.Ceiling(confirmationWindow),
                Confirmation: true));
        }

        return list;
    }

    /// <summary>
    /// The largest whole-sample count of the configured plan whose windows fit the
    /// budget left after the probe reserve. The first sample always counts.
    /// </summary>
    public static int SamplesThatFit(
        int requested, int packetCount, int requiredEchoes,
        double rttMs, double jitterMs, int budgetMs, int probeReserveMs = 0)
    {
        var count = Math.Clamp(requested, 1, MaxSamples);
        var allowance = budgetMs - Math.Max(0, probeReserveMs);
        // With no allowance left the first sample is still granted.
        if (allowance <= 0) return 1;
        var plan = For(count, packetCount, requiredEchoes, rttMs, jitterMs);
        long total = 0;
        var fit = 0;
        foreach (var sample in plan)
        {
            total += sample.WindowMs;
            // Stops at the first window that overruns. For the example above, 1040 + 8 × 470 =
            // 4800 fits 9 of 10 samples in 5000 ms.
            if (total > allowance) break;
            fit++;
        }

        return Math.Max(1, fit);
    }

    /// <summary>
    /// One line stating how the configured samples fit the validation budget: how many
    /// fit next to how many were configured, what was spent, and the round trip used.
    /// </summary>
    public static string DescribeBudget(
        int samples, int packetCount, int requiredEchoes,
        double rttMs, double jitterMs, int spentMs)
    {
        // Uses the whole budget with no probe reserve, and spentMs does not affect the count.
        var samplesThatFit = SamplesThatFit(
            samples, packetCount, requiredEchoes, rttMs, jitterMs, TotalBudgetMs);
        var rtt = double.IsFinite(rttMs) ? rttMs : 0d;
        return $"samplesThatFit={samplesThatFit}/{samples} budget={TotalBudgetMs}ms " +
               $"spent={spentMs}ms rtt={rtt:F0}ms";
    }

    private static double Measured(double value) =>
        double.IsFinite(value) ? Math.Max(0, value) : 0d;

    public static ValidationEvidence Judge(
        IReadOnlyList<ValidationSampleResult> results,
        int requiredSamples)
    {
        var required = Math.Clamp(requiredSamples, 1, MaxSamples);
        var passes = 0;
        var reason = "";
        // Only the leading run of passes counts; results after the first failure are kept in
        // Samples but not counted.
        foreach (var sample in results)
        {
            if (!sample.Passed)
            {
                // A sample that sent nothing reads as a refused send at any index, ahead of the
                // echo checks.
                reason = sample.Sent == 0
                    ? ReasonSendRefused
                    : sample.Index == 0
                        ? ReasonInsufficientEchoes
                        : ReasonSampleStopped;
                break;
            }

            passes++;
        }

        // Empty results, or all passes but too few of them, end here.
        if (reason.Length == 0 && passes < required)
            reason = ReasonBudgetExhausted;

        return new ValidationEvidence(
            Accepted: reason.Length == 0,
            Reason: reason,
            Samples: results.ToArray(),
            RequiredSamples: required,
            ConsecutivePasses: passes);
    }
}

/// <summary>
/// The adaptive burst success gate. Each sample round that sent packets feeds an EWMA of
/// the observed return ratio. The first attempt uses the configured bar unless the learned
/// ratio marks the path as lossy; otherwise, and on every later attempt, the bar relaxes to
/// half the burst, never lower.
/// </summary>
public sealed class AdaptiveEchoGate
{
    private const double EwmaWeight = 0.3d;
    /// The learned return ratio below which the path counts as lossy.
    private const double LossyRatio = 0.75d;

    public const int MaxAttempts = 3;
    public const double RelaxedRatio = 0.5d;

    private double _ratio = double.NaN;
    public double SmoothedRatio => _ratio;
    /// <summary>
    /// Before any round is observed the ratio is NaN and the path is not lossy.
    /// </summary>
    public bool IsLossy => double.IsFinite(_ratio) && _ratio < LossyRatio;

    /// Attempt 0 is the configured bar unless the path is lossy; otherwise the bar is
    /// half the burst.
    public int RequiredEchoes(int attempt, int packetCount, int configuredRequired)
    {
        var total = Math.Max(1, packetCount);
        var configured = Math.Clamp(configuredRequired, 1, total);
        if (attempt <= 0 && !IsLossy) return configured;

        // Ignores configuredRequired: 5 packets need 3 whatever bar was configured.
        return Math.Max(1, (int)Math.Ceiling(total * RelaxedRatio));
    }

    /// A fresh pass starts from the configured bar.
    public void Reset() => _ratio = double.NaN;

    /// Folds one sample round's outcome into the learned ratio. A round that sent nothing
    /// proves nothing about the path, so it leaves the ratio untouched.
    public void Observe(int sent, int arrived)
    {
        if (sent <= 0) return;
        // Extra echoes are clamped to a ratio of 1. Example: from 1.0, a 2-of-4 round gives 0.85
        // and a second gives 0.745, which is lossy.
        var outcome = Math.Clamp((double)arrived / sent, 0d, 1d);
        _ratio = double.IsFinite(_ratio)
            ? (_ratio * (1d - EwmaWeight)) + (outcome * EwmaWeight)
            : outcome;
    }
}

/// <summary>
/// Provisional reflexive candidates ("srflx-p"): unannounced candidates carrying an
/// observed endpoint, probed like an announced srflx. A rejected candidate becomes
/// unusable unless it was already proven; proof lasts for the session. A provisional
/// endpoint is covered when an announced srflx or upnp candidate names the same address.
/// </summary>
public sealed class ProvisionalReflexiveCandidates
{
    public const string CandidateType = "srflx-p";

    /// <summary>
    /// Keys compare ordinally, unlike the case-insensitive keys of ProbePassTracker.
    /// </summary>
    private readonly HashSet<string> _rejected = new(StringComparer.Ordinal);
    private readonly HashSet<string> _proven = new(StringComparer.Ordinal);

    public static bool IsProvisional(TransportCandidate candidate) =>
        string.Equals(candidate.Type, CandidateType, StringComparison.OrdinalIgnoreCase);

    public bool IsUsable(TransportCandidate candidate) => !_rejected.Contains(Key(candidate));

    public bool Reject(TransportCandidate candidate)
    {
        var key = Key(candidate);
        // Proof is permanent for the session: a candidate that already answered is not
        // rejected by a later failure.
        if (_proven.Contains(key)) return false;
        return _rejected.Add(key);
    }

    public bool Accept(TransportCandidate candidate)
    {
        var key = Key(candidate);
        // Acceptance clears an earlier rejection before recording the proof.
        _rejected.Remove(key);
        return _proven.Add(key);
    }

    public static bool NamesSameAddress(TransportCandidate candidate, System.Net.IPEndPoint endpoint)
    {
        // Ports are ignored and an IP that does not parse never matches. IPAddress.Equals also
        // compares address family, so an IPv4 address and its IPv4-mapped IPv6 form do not match.
        return System.Net.IPAddress.TryParse(candidate.IP, out var ip)
               && ip.Equals(endpoint.Address);
    }

    /// An endpoint an announced candidate already names as mapped (srflx or upnp)
    /// is covered, whatever its source port.
    public static bool IsCovered(IEnumerable<TransportCandidate>? announced, System.Net.IPEndPoint provisional)
    {
        if (announced is null) return false;
        foreach (var candidate in announced)
        {
            // Null entries and every type other than srflx and upnp are skipped.
            if (candidate is null || !IsStrongerMapping(candidate.Type)) continue;
            if (NamesSameAddress(candidate, provisional)) return true;
        }

        return false;
    }

    private static bool IsStrongerMapping(string type) =>
        string.Equals(type, "srflx", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "upnp", StringComparison.OrdinalIgnoreCase);

    private static string Key(TransportCandidate candidate) => $"{candidate.IP}/{candidate.Port}";
}

/// <summary>
/// Bounded backoff for hole-punch attempts. The first two consecutive failures are free;
/// after that the wait budget halves per failure, bounded below by 1 s, and a cooldown of
/// 5 s, 15 s, 30 s and then 60 s suppresses new attempts. A success clears both the
/// failure count and any cooldown. The state is process-global.
/// </summary>
public static class PunchBackoffPolicy
{
    public const int FreeFailures = 2;
    public const int MinBudgetMs = 1000;
    public const int MaxCooldownMs = 60_000;
    private static readonly object Gate = new();
    private static int _consecutiveFailures;
    private static long _cooldownUntilTick;

    /// <summary>
    /// None of the methods here read this flag; callers decide whether to apply the backoff.
    /// </summary>
    public static bool Enabled => PerformanceOptions.PunchBackoffEnabled;

    public static int ConsecutiveFailures
    {
        get
        {
            lock (Gate) return _consecutiveFailures;
        }
    }

    public static int BudgetMs(int baseBudgetMs, int consecutiveFailures)
    {
        // Example with a base of 8000 ms: failures 3, 4 and 5 give 4000, 2000 and 1000, and 6
        // gives 500, which is raised to the 1000 floor. A base below 1000 is raised to 1000 once
        // backoff starts.
        var steps = Math.Max(0, consecutiveFailures - FreeFailures);
        if (steps == 0) return baseBudgetMs;
        // Capping the shift lets huge failure counts reach zero and fall to the floor.
        var halved = baseBudgetMs >> Math.Min(steps, 16);
        return Math.Max(MinBudgetMs, halved);
    }

    public static int CooldownMs(int consecutiveFailures)
    {
        var steps = Math.Max(0, consecutiveFailures - FreeFailures);
        return steps switch
        {
            0 => 0,
            1 => 5_000,
            2 => 15_000,
            3 => 30_000,
            _ => MaxCooldownMs,
        };
    }

    public static bool TryBeginAttempt(int baseBudgetMs, out int budgetMs, out int suppressedForMs)
    {
        lock (Gate)
        {
            // TickCount64 is monotonic and does not wrap, so wall-clock changes cannot shorten a
            // cooldown.
            var now = Environment.TickCount64;
            if (_cooldownUntilTick > now)
            {
                budgetMs = 0;
                suppressedForMs = (int)Math.Min(int.MaxValue, _cooldownUntilTick - now);
                return false;
            }

            // Starting an attempt does not count as a failure; only RecordFailure advances the
            // count.
            budgetMs = BudgetMs(baseBudgetMs, _consecutiveFailures);
            suppressedForMs = 0;
            return true;
        }
    }

    public static void RecordSuccess()
    {
        lock (Gate)
        {
            _consecutiveFailures = 0;
            _cooldownUntilTick = 0;
        }
    }

    public static void RecordFailure()
    {
        lock (Gate)
        {
            // Saturates rather than wrapping negative, which would drop steps to 0 and clear the
            // cooldown.
            if (_consecutiveFailures < int.MaxValue) _consecutiveFailures++;
            var cooldownMs = CooldownMs(_consecutiveFailures);
            // Each failure restarts the cooldown from now instead of extending the remaining time.
            _cooldownUntilTick = cooldownMs <= 0
                ? 0
                : Environment.TickCount64 + cooldownMs;
        }
    }

    public static void ResetForTests()
    {
        lock (Gate)
        {
            _consecutiveFailures = 0;
            _cooldownUntilTick = 0;
        }
    }
}
