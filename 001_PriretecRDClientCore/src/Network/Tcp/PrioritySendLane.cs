/*
 * Serializes senders onto one lane with a single holder at a time, and lets control senders
 * overtake queued data senders. EnterAsync either takes the lane at once or reserves one of a
 * bounded number of queue slots from the semaphore, then joins the control or data FIFO and waits.
 * Disposing the returned lease calls Release, which hands the lane directly to the next
 * uncancelled waiter, control first, or marks the lane idle. _gate guards _busy and both queues.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Priretec.RD.Client.Core.Network.Tcp;

internal sealed class PrioritySendLane
{
    // Hard bound on total queued waiters (control + data combined).
    public const int MaxQueuedWaiters = 256;

    /// <summary>
    /// Counts free queue slots. A slot is held from queuing until the waiter is granted or
    /// cancelled, so at most maxQueuedWaiters senders wait at once, and never fewer than 1.
    /// </summary>
    private readonly SemaphoreSlim _capacity;
    private readonly object _gate = new();
    private readonly LinkedList<Waiter> _control = new();
    private readonly LinkedList<Waiter> _data = new();
    /// <summary>
    /// True while a lease is outstanding. Release keeps it true when passing the lane on, so a
    /// newcomer cannot slip in between.
    /// </summary>
    private bool _busy;

    public PrioritySendLane(int maxQueuedWaiters = MaxQueuedWaiters)
    {
        var capacity = Math.Max(1, maxQueuedWaiters);
        _capacity = new SemaphoreSlim(capacity, capacity);
    }

    public bool IsBusy
    {
        get
        {
            lock (_gate)
            {
                return _busy;
            }
        }
    }

    public int ControlWaiting
    {
        get
        {
            lock (_gate)
            {
                return _control.Count;
            }
        }
    }

    public int DataWaiting
    {
        get
        {
            lock (_gate)
            {
                return _data.Count;
            }
        }
    }

    // Total queued waiters (control + data combined).
    public int QueuedWaiters
    {
        get
        {
            lock (_gate)
            {
                return _control.Count + _data.Count;
            }
        }
    }

    // 1 while the waiter queue is at capacity and producers must wait, otherwise 0.
    public int WaitingForCapacity =>
        _capacity.CurrentCount == 0 ? 1 : 0;

    public Task<IDisposable> EnterAsync(bool control, CancellationToken ct)
    {
        return EnterCoreAsync(control, ct);
        async Task<IDisposable> EnterCoreAsync(
            bool control,
            CancellationToken ct)
        {
            var queued = default(Waiter)!;
            var queuedNode = default(LinkedListNode<Waiter>);
            lock (_gate)
            {
                // Takes the lane without a slot only if it is idle and no control waiter is
                // queued; a data sender also defers to queued data, so queued senders are not
                // overtaken.
                if (!_busy && _control.Count == 0 && (control || _data.Count == 0))
                {
                    _busy = true;
                    return new Lease(this);
                }
            }

            // When the queue is full this waits for a slot; cancellation here throws before
            // anything is queued.
            await _capacity.WaitAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // Rechecked because the lane may have freed while this sender waited for the slot;
                // the slot is returned because this sender never queues.
                if (!_busy && _control.Count == 0 && (control || _data.Count == 0))
                {
                    _busy = true;
                    _capacity.Release();
                    return new Lease(this);
                }

                queued = new Waiter(control);
                queuedNode = control ? _control.AddLast(queued) : _data.AddLast(queued);
            }

            // Registered only after the node is queued. If ct is already cancelled, the callback
            // runs at once and removes the node.
            var registration = ct.Register(CancelWaiter);
            try
            {
                // Completes with the grant from Release or throws on cancellation. A grant that
                // wins the race still yields a lease, because CancelWaiter's TrySetCanceled then
                // has no effect.
                await queued.Completion.Task.ConfigureAwait(false);
                return new Lease(this);
            }
            finally
            {
                registration.Dispose();
            }

            void CancelWaiter()
            {
                lock (_gate)
                {
                    if (queued.Cancelled)
                    {
                        return;
                    }

                    queued.Cancelled = true;
                    // A node already taken by Release belongs to no list and its slot was released
                    // there, so the slot is not released twice.
                    if (queuedNode!.List is not null)
                    {
                        queuedNode.List.Remove(queuedNode);
                        _capacity.Release();
                    }

                    queued.Completion.TrySetCanceled();
                }
            }
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            // Control waiters are served before any data waiter. The handed-over waiter's slot is
            // freed and _busy stays true.
            while (_control.Count > 0)
            {
                var node = _control.First!;
                _control.RemoveFirst();
                var next = node.Value;
                if (next.Cancelled)
                {
                    continue;
                }

                _capacity.Release();
                next.Completion.TrySetResult(true);
                return;
            }

            while (_data.Count > 0)
            {
                var node = _data.First!;
                _data.RemoveFirst();
                var next = node.Value;
                if (next.Cancelled)
                {
                    continue;
                }

                _capacity.Release();
                next.Completion.TrySetResult(true);
                return;
            }

            // Reached only when neither queue holds a waiter.
            _busy = false;
        }
    }

    private sealed class Waiter
    {
        public readonly bool Control;
        public readonly TaskCompletionSource<bool> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Cancelled;

        public Waiter(bool control)
        {
            Control = control;
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly PrioritySendLane _lane;
        private int _released;

        public Lease(PrioritySendLane lane)
        {
            _lane = lane;
        }

        public void Dispose()
        {
            // The exchange makes any later Dispose do nothing, so one lease releases the lane
            // once.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _lane.Release();
        }
    }
}
