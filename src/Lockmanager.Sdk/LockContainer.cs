/*
 * Keeps the shared list of active locks that a refresh loop polls. It hands out locks whose lease
 * is running out, drops locks that are no longer successful, and lets the loop sleep while nothing
 * is held. All list access is serialised by locking on the list itself. RegisterLock cancels the
 * current idle wait, so a sleeping loop wakes as soon as a lock appears. It also keeps a map of
 * lock names that LockManager consults first when naming a request, and reports counts to optional
 * metrics.
 */
using System.Collections.Concurrent;

using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Services.Metrics;

namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// The lock container
    /// </summary>
    public class LockContainer : ILockContainer, IDisposable
    {
        private readonly ConcurrentDictionary<Guid, string?> _lockNames;
        private readonly LinkedList<Lock> _locks;
        private readonly IGauge? _activeLocks;
        private readonly ICounter? _expiredLockCount;

        /// <summary>
        /// Created anew by each Idle call and cancelled by RegisterLock; it is null before the
        /// first Idle and again after dispose.
        /// </summary>
        private CancellationTokenSource? _idleCancellationTokenSource;
        private volatile bool _disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="LockContainer"/> class.
        /// </summary>
        /// <param name="metricsManager">The metrics manager.</param>
        public LockContainer(IMetricsManager? metricsManager)
        {
            _lockNames = new ConcurrentDictionary<Guid, string?>();
            _locks = new LinkedList<Lock>();
            _idleCancellationTokenSource = null;
            _disposedValue = false;

            _activeLocks = metricsManager?.GetGauge("lockmanager_container_locks_count");
            _expiredLockCount = metricsManager?.GetCounter("lockmanager_container_locks_expired");
        }

        /// <inheritdoc />
        ~LockContainer()
        {
            Dispose(false);
        }

        /// <inheritdoc />
        public void RegisterLock(Lock? lockObject)
        {
            // Locks without an id, meaning no session, are not tracked, and nothing is added once
            // the container is disposed.
            if (lockObject is null || lockObject.Id is null || _disposedValue)
            {
                return;
            }

            lock (_locks)
            {
                _locks.AddFirst(lockObject);
                if (_idleCancellationTokenSource != null && !_idleCancellationTokenSource.IsCancellationRequested)
                {
                    // Wakes an Idle call that is in its one-hour wait; that Task.Delay then ends
                    // with a cancellation exception.
                    _idleCancellationTokenSource.Cancel();
                }
            }
            _activeLocks?.Increase();
        }

        /// <inheritdoc />
        public void DeregisterLock(Lock? lockObject)
        {
            lock (_locks)
            {
                _locks.Remove(lockObject);
            }
            _activeLocks?.Decrease();
        }

        /// <inheritdoc />
        public void RemoveDeadLocks()
        {
            lock (_locks)
            {
                // A lock counts as dead when it has no session, was released or was disposed.
                if (_locks.Any(i => !i.Successful))
                {
                    // Matches are collected first because a LinkedList cannot be changed while it
                    // is being enumerated.
                    List<Lock> removeLocks = new();
                    foreach (var item in _locks)
                    {
                        if (!item.Successful)
                        {
                            removeLocks.Add(item);
                        }
                    }

                    foreach (var item in removeLocks)
                    {
                        _locks.Remove(item);
                    }

                    // The gauge is reset to the true count and the counter grows by the number
                    // removed; e.g. 5 tracked locks with 2 dead give a gauge of 3 and a counter
                    // increase of 2.
                    _activeLocks?.Set(_locks.Count);
                    _expiredLockCount?.Increase(removeLocks.Count);
                }
            }
        }

        /// <inheritdoc />
        public async Task Idle(CancellationToken cancellationToken)
        {
            bool hasAny = false;
            lock (_locks)
            {
                if (_locks.Any())
                {
                    hasAny = true;
                }

                // The source is replaced under the list lock, so any RegisterLock that runs after
                // this point cancels the new wait.
                _idleCancellationTokenSource?.Dispose();
                _idleCancellationTokenSource = new CancellationTokenSource();
            }

            if (hasAny)
            {
                // While locks are held, the caller is woken every second to check leases again.
                await Task.Delay(1000, cancellationToken);
            }
            else
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(_idleCancellationTokenSource.Token, cancellationToken);
                // With nothing held, the wait lasts up to an hour and ends early when a lock is
                // registered or the caller cancels.
                await Task.Delay(TimeSpan.FromHours(1), linked.Token);
            }
        }

        /// <inheritdoc />
        public List<Lock>? GetRefreshTimeLocks(TimeSpan compare)
        {
            List<Lock>? returnLocks = null;
            lock (_locks)
            {
                // Locks with no expiry are skipped, while already expired locks have a negative
                // remaining time and are included. E.g. a compare of 20 seconds takes a lock with
                // 15 seconds left but not one with 40. The result is null, not an empty list, when
                // nothing matches.
                if (_locks.Any(i => i.TimeRemaining is not null && i.TimeRemaining <= compare))
                {
                    returnLocks = new List<Lock>();
                    foreach (var item in _locks)
                    {
                        if (item.TimeRemaining is not null && item.TimeRemaining <= compare)
                        {
                            returnLocks.Add(item);
                        }
                    }
                }
            }
            return returnLocks;
        }

        /// <inheritdoc />
        public void RegisterLockName(Guid lockId, string? name)
        {
            // Removing first turns this into an overwrite; a null or empty name only clears the
            // entry.
            _lockNames.TryRemove(lockId, out _);
            if (!string.IsNullOrEmpty(name))
            {
                _lockNames.TryAdd(lockId, name);
            }
        }

        /// <inheritdoc />
        public string? GetLockName(Guid lockId)
        {
            if (_lockNames.TryGetValue(lockId, out var name))
            {
                return name;
            }
            return null;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>True</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                lock (_locks)
                {
                    // Clearing the list and then setting _disposedValue stops further
                    // registration; the idle source is disposed and nulled under the same lock
                    // that Idle and RegisterLock use.
                    _locks.Clear();

                    _activeLocks?.Set(0);

                    _idleCancellationTokenSource?.Dispose();
                    _idleCancellationTokenSource = null;
                }

                _disposedValue = true;
            }
        }
    }
}
