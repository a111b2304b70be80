using System.Net;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Races direct UDP candidates using bounded parallelism and returns the first
/// endpoint that passes the probe. Also usable for sequential
/// (max-parallel = 1) probing.
/// </summary>
public static class UdpCandidateRace
{
    /// <summary>
    /// Races candidates by dispatching up to <paramref name="maxParallel"/> probes.
    /// Winner is the first probe result that completes validation; losers are cancelled.
    /// </summary>
    /// <param name="candidates">Ordered endpoint candidates.</param>
    /// <param name="maxParallel">Maximum number of concurrent probes (minimum 1).</param>
    /// <param name="candidateTimeout">Per-probe timeout.</param>
    /// <param name="probe">
    /// Probes a single endpoint and returns an endpoint on success, or null/throw
    /// on timeout or invalid response.
    /// </param>
    /// <param name="cancellationToken">Caller cancellation.</param>
    /// <returns>The winning endpoint, or null if none of the candidates responded validly.</returns>
    public static async Task<IPEndPoint?> RaceAsync(
        IReadOnlyList<IPEndPoint> candidates,
        int maxParallel,
        TimeSpan candidateTimeout,
        Func<IPEndPoint, TimeSpan, CancellationToken, Task<IPEndPoint?>> probe,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(probe);
        // maxParallel 1 gives strictly sequential probing in list order.
        if (maxParallel < 1) throw new ArgumentOutOfRangeException(nameof(maxParallel));
        if (candidateTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(candidateTimeout));

        // IPEndPoint compares by value. Duplicates keep their first position, e.g. [A, B, A] → [A,
        // B].
        var unique = candidates.Distinct().ToArray();
        // With no candidates no probe starts and the result is null.
        if (unique.Length == 0) return null;

        // Linked so that caller cancellation and a found winner both reach every probe through one
        // token.
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Losers are stopped explicitly by cancelling the race token; every probe
        // failure or cancellation is turned into a null result.
        async Task<IPEndPoint?> RunOneAsync(IPEndPoint endpoint)
        {
            try
            {
                return await probe(endpoint, candidateTimeout, raceCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (raceCts.IsCancellationRequested)
            {
                // Race already over (winner found or caller cancelled) — not an error.
                return null;
            }
            catch (Exception)
            {
                // Any probe failure counts as "no answer" for that candidate. RunOneAsync
                // therefore never faults.
                return null;
            }
        }

        int next = 0;
        var active = new Dictionary<Task<IPEndPoint?>, IPEndPoint>();
        Exception? outcomeFailure = null;
        var outcomeCompleted = false;
        IPEndPoint? winner = null;

        try
        {
            void FillActive()
            {
                // Dispatch follows list order with at most maxParallel in flight. Example: 5
                // candidates, maxParallel 2 → the first two start, and the third starts as soon as
                // either finishes.
                while (next < unique.Length && active.Count < maxParallel)
                {
                    var endpoint = unique[next++];
                    // CancellationToken.None lets every queued task start and end through
                    // RunOneAsync, so draining below never meets a task cancelled before it ran.
                    active.Add(Task.Run(() => RunOneAsync(endpoint), CancellationToken.None), endpoint);
                }
            }

            // Once a worker exits, immediately use that freed slot to dispatch
            // another candidate.
            FillActive();
            while (active.Count > 0)
            {
                // Caller cancellation surfaces here and is rethrown only after the remaining
                // workers are drained.
                cancellationToken.ThrowIfCancellationRequested();

                var completed = await Task.WhenAny(active.Keys).ConfigureAwait(false);
                active.Remove(completed);

                // Already completed and never faulted, so this only reads the result.
                var result = await completed.ConfigureAwait(false);
                if (result != null)
                {
                    // Cancel before leaving so the losers stop probing.
                    raceCts.Cancel();
                    winner = result;
                    break;
                }
                FillActive();
            }
            outcomeCompleted = true;
        }
        catch (Exception ex)
        {
            outcomeFailure = ex;
        }

        // Stop and drain every remaining worker before reporting an outcome, so
        // no worker outlives the race.
        if (active.Count > 0)
        {
            raceCts.Cancel();
            try
            {
                await Task.WhenAll(active.Keys).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelled workers are expected here.
            }
        }

        if (outcomeFailure != null)
        {
            // Rethrows with the original stack trace preserved.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcomeFailure).Throw();
        }

        if (outcomeCompleted)
        {
            return winner;
        }

        return null;
    }
}
