using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Routes datagrams of the single client socket to their consumers (decision 21).
///
/// The transport has exactly one UdpClient. STUN "consumers" are not consumers of
/// the socket — there is no PunchProbeSocket anymore. This router sits on the one
/// receive loop, recognises STUN by its magic cookie, and hands each response to the
/// single caller waiting on that transaction id. Everything that is not STUN is
/// ignored here; relay data keeps its own path.
/// </summary>
public sealed class StunTransactionRouter
{
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly ConcurrentDictionary<string, Pending> _pending = new();
    private readonly CancellationTokenSource _closed = new();

    private sealed record Pending(
        TaskCompletionSource<StunResponse?> Completion,
        System.Net.IPEndPoint? ExpectedFrom,
        string Name,
        bool AcceptUnexpectedSource);

    private long _delivered;
    private long _unknownTransaction;
    private long _wrongSource;
    private long _unexpectedSourceAccepted;
    private long _timedOut;

    public StunTransactionRouter(Microsoft.Extensions.Logging.ILogger? logger = null) => _logger = logger;

    public int PendingCount => _pending.Count;
    public long DeliveredCount => Interlocked.Read(ref _delivered);
    public long UnknownTransactionCount => Interlocked.Read(ref _unknownTransaction);
    public long WrongSourceCount => Interlocked.Read(ref _wrongSource);
    public long UnexpectedSourceAcceptedCount => Interlocked.Read(ref _unexpectedSourceAccepted);
    public long TimedOutCount => Interlocked.Read(ref _timedOut);

    /// <summary>
    /// Subscriber for STUN indications. A sender with ICE
    /// consent on may indicate on the candidate pair; without a hook there the
    /// message is unmatched and dropped, and RFC 7675's 30 s presumption then
    /// lets the path die for an unrelated reason.
    /// </summary>
    public Func<StunResponse, Task>? OnIndication { get; set; }

    public async Task<StunResponse?> WaitForAsync(
        byte[] transactionId,
        TimeSpan timeout,
        System.Net.IPEndPoint? expectedFrom = null,
        string what = "transaction",
        CancellationToken ct = default,
        bool acceptUnexpectedSource = false)
    {
        // Pending entries are keyed by the uppercase hex of the id, and TryDeliver looks them up
        // with UdpWireProtocol.TransactionKey, so both must yield the same string for an answer to
        // match. A second wait on an id already pending gets null at once and leaves the first
        // waiter in place.
        var key = Convert.ToHexString(transactionId);
        // Continuations run asynchronously, so completing this from TryDeliver never runs the
        // caller's code inline on the receive loop.
        var completion = new TaskCompletionSource<StunResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var entry = new Pending(completion, expectedFrom, what, acceptUnexpectedSource);
        // After Close no new transaction is registered and the caller gets null.
        if (_closed.IsCancellationRequested || !_pending.TryAdd(key, entry))
            return null;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        // One token covers caller cancellation, Close and the timeout. All three end in the same
        // callback, and the wait returns null instead of throwing.
        linked.CancelAfter(timeout);
        using var registration = linked.Token.Register(() =>
        {
            // Whoever removes the entry first owns its completion, so a delivered answer makes
            // this a no-op. Close and caller cancellation also end here, so TimedOutCount includes
            // them.
            if (_pending.TryRemove(key, out var expired))
            {
                Interlocked.Increment(ref _timedOut);
                _logger?.LogDebug(
                    "[STUN-ROUTER] {What} transaction {Transaction} got no answer within {Timeout}ms",
                    expired.Name, key[..Math.Min(12, key.Length)] + "...", timeout.TotalMilliseconds);
                expired.Completion.TrySetResult(null);
            }
        });

        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Offers a datagram that arrived on the shared socket. Returns false when the
    /// datagram is not STUN, so the owner keeps its full oracle-drop accounting
    /// (relay data, STUN from anything that is not a stack). A STUN input that
    /// answers no one is reported and dropped.
    /// </summary>
    public bool TryDeliver(byte[] data, int length, System.Net.IPEndPoint source)
    {
        if (!UdpWireProtocol.IsStun(data, length))
            return false;

        var type = UdpWireProtocol.ReadUInt16(data, 0);
        var response = new StunResponse(data, length, source);

        // RFC 5389 sec. 11: indications ride the same transaction id as requests
        // but carry no answer. Hand them to the subscriber instead of answering
        // them as strays.
        if ((type & 0x0110) == 0x0010)
        {
            // Read once so the subscriber cannot turn null between the check and the call.
            var onIndication = OnIndication;
            if (onIndication is null)
            {
                _logger?.LogDebug("[STUN-ROUTER] STUN indication 0x{Type:X4} from {Source} has no subscriber", type, source);
                return true;
            }
            // The handler runs off the receive loop. Its failures are only logged and never reach
            // the caller of TryDeliver.
            _ = Task.Run(async () =>
            {
                try { await onIndication(response).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "[STUN-ROUTER] STUN indication handler threw for 0x{Type:X4}", type);
                }
            });
            return true;
        }

        var key = UdpWireProtocol.TransactionKey(data);
        // Look up without removing, so an answer from the wrong source leaves the transaction open
        // for the real one.
        if (!_pending.TryGetValue(key, out var pending))
        {
            Interlocked.Increment(ref _unknownTransaction);
            _logger?.LogDebug("[STUN-ROUTER] STUN message 0x{Type:X4} from {Source} is not the answer to any outstanding request (transaction {Transaction}; late or unsolicited) (reason=STUN_UNEXPECTED_TRANSACTION)",
                type, source, key[..Math.Min(12, key.Length)] + "...");
            return true;
        }

        // Source matching: any response from somewhere the transaction did not
        // expect is a reflection attempt, not the answer.
        if (pending.ExpectedFrom is not null && !pending.ExpectedFrom.Equals(source)
            && !pending.AcceptUnexpectedSource)
        {
            Interlocked.Increment(ref _wrongSource);
            _logger?.LogWarning("[STUN-ROUTER] Answer to {What} came from {Source}, expected {Expected} — ignored (reason=STUN_UNEXPECTED_SOURCE)",
                pending.Name, source, pending.ExpectedFrom);
            return true;
        }

        // The entry can vanish between lookup and removal when the timeout or a duplicate datagram
        // wins. That late copy counts as unknown.
        if (!_pending.TryRemove(key, out pending))
        {
            Interlocked.Increment(ref _unknownTransaction);
            return true;
        }

        // Reached only with AcceptUnexpectedSource set, since the check above dropped every other
        // mismatch.
        if (pending.ExpectedFrom is not null && !pending.ExpectedFrom.Equals(source))
        {
            // Multi-homed STUN servers legitimately load-balance one transaction
            // across source addresses (RFC 5780). The transaction id authenticates
            // the answer, so it is accepted and reported instead of dropped.
            Interlocked.Increment(ref _unexpectedSourceAccepted);
            _logger?.LogInformation(
                "[STUN-ROUTER] Answer to {What} came from {Source} instead of {Expected} and was accepted on its transaction id (reason=STUN_SOURCE_LOAD_BALANCED)",
                pending.Name, source, pending.ExpectedFrom);
        }
        Interlocked.Increment(ref _delivered);
        pending.Completion.TrySetResult(response);
        return true;
    }

    public void Close()
    {
        if (_closed.IsCancellationRequested) return;
        _closed.Cancel();
        // Keys is a snapshot. Entries the cancellation callbacks already removed are skipped by
        // TryRemove.
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var pending))
                pending.Completion.TrySetResult(null);
        }
    }
}
