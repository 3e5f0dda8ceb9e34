/*
 * Acquires, tracks, refreshes and releases distributed locks through a lock service client.
 * Acquiring asks the service for a one-minute lease and wraps the returned session in a Lock. That
 * Lock is stored in _heldLocks under the requested key and registered in the shared container,
 * where a refresh loop can renew it through RefreshLock. Releasing goes through the Lock: its
 * DisposeAsync calls back into ReleaseLock, which removes the entry, asks the service to release
 * it and deregisters it from the container. Lock names come from the container first, then from a
 * local map, and are sent with each acquire request.
 */
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Domain.Abstractions.Services.Metrics;
using Weltetor.Wildcat.Lockmanager.Sdk.Exceptions;
using Weltetor.Wildcat.Lockmanager.Sdk.Models;

using Serilog;

using System.Collections.Concurrent;

namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// The Lock Manager
    /// </summary>
    public class LockManager : ILockManager, IAsyncDisposable, IDisposable
    {
        private readonly ILockServiceClient _lockServiceClient;
        /// <summary>
        /// Names registered with isLocal set; they are consulted only after the container's names.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string?> _lockNames;
        /// <summary>
        /// Held locks keyed by the id used to acquire them; an entry that has a session lets
        /// LockAsync and CheckIsLockedAsync answer without calling the service.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Lock> _heldLocks;
        private readonly ILockContainer _lockContainer;

        private readonly IGauge? _locksPending;
        private readonly IGauge? _locksActive;

        private bool _disposed;
        private ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="LockManager"/> class.
        /// </summary>
        /// <param name="lockServiceClient">The lock service client.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="lockContainer">The lock container </param>
        public LockManager(ILockServiceClient lockServiceClient, ILogger logger, ILockContainer lockContainer, IMetricsManager? metricsManager)
        {
            _lockServiceClient = lockServiceClient;
            _lockNames = new ConcurrentDictionary<Guid, string?>();
            _heldLocks = new ConcurrentDictionary<Guid, Lock>();
            _logger = logger;
            _lockContainer = lockContainer;

            _locksPending = metricsManager?.GetGauge("lockmanager_locks_pending");
            _locksActive = metricsManager?.GetGauge("lockmanager_locks_active");
        }

        /// <inheritdoc />
        ~LockManager()
        {
            Dispose(false);
        }

        /// <inheritdoc />
        public async Task<bool> CheckIsLockedAsync(Guid key)
        {
            if (IsLockInternallyTaken(key))
            {
                return true;
            }

            // The remote check gets a fixed ten-second limit, and only a Successful code from the
            // service means the lock is taken.
            using var source = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var isLockTakenResult = await _lockServiceClient.CheckLockIsTakenAsync(key, source.Token);
            return isLockTakenResult.LockSuccessCode == LockSuccessCode.Successful;
        }

        /// <summary>
        /// Waits until it can lock
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><c>true</c> if the lock was successfully taken, otherwise <c>false</c>.</returns>
        /// <exception cref="LockManagerLockedException">Thrown if there is an error taking the lock</exception>
        public async Task<ILock> LockAsync(Guid key, CancellationToken cancellationToken)
        {
            if (IsLockInternallyTaken(key))
            {
                // Asking again for a key this manager already holds yields an unsuccessful Lock
                // with no session, so disposing it releases nothing remotely and the held lock is
                // left untouched.
                return new Lock(null, this, LockSuccessCode.Unsuccessful);
            }

            TimeSpan leaseTime = TimeSpan.FromMinutes(1);
            // Each attempt asks the service to wait up to ten seconds for the lock, so the loop
            // polls in rounds until it succeeds, is cancelled or throws.
            TimeSpan waitTime = TimeSpan.FromSeconds(10);
            TryGetLockResponse? response = null;
            // The pending gauge rises before the first attempt, and the finally block lowers it on
            // every exit, including exceptions and cancellation.
            _locksPending?.Increase();

            try
            {
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation is checked only between attempts; the failed Lock carries
                        // the last attempt's code, or RequestTimedout when no attempt was made.
                        return new Lock(null, this, response?.LockSuccessCode ?? LockSuccessCode.RequestTimedout);
                    }

                    response = await _lockServiceClient.TryGetLockAsync(new TryGetLockRequest(key, null, leaseTime, waitTime, GetLockName(key)), cancellationToken);
                    // Missing, errored and unauthorized responses throw; any other unsuccessful
                    // code falls through and the loop tries again.
                    CheckShouldThrow(response);

                    if (response.LockSuccessCode == LockSuccessCode.Successful)
                    {
                        break;
                    }
                }
            }
            finally
            {
                _locksPending?.Decrease();
            }

            // Reaching this point means response is non-null and Successful.
            var lockObject = new Lock(response.Session, this, response.LockSuccessCode);
            // TryAdd keeps an existing entry for the key, so the first stored Lock is the one
            // ReleaseLockAsync finds.
            _heldLocks.TryAdd(key, lockObject);
            // Registering makes the lock visible to GetRefreshTimeLocks for lease renewal and
            // wakes the container's idle wait.
            _lockContainer.RegisterLock(lockObject);
            _locksActive?.Increase();

            return lockObject;
        }

        /// <inheritdoc />
        public async Task<bool> LockOnContextAsync(Guid key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var source = new CancellationTokenSource(timeout);
            // On success the lock stays in _heldLocks, so it has to be released later by key
            // through ReleaseLockAsync or ReleaseAll.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(source.Token, cancellationToken);
            var lockObject = await LockAsync(key, linked.Token);
            return lockObject.Successful;
        }

        /// <inheritdoc />
        public async Task<ILock> TryLockAsync(Guid key, CancellationToken cancellationToken)
        {
            TimeSpan leaseTime = TimeSpan.FromMinutes(1);
            // A zero wait makes this a single attempt; the response is not passed through
            // CheckShouldThrow, so failures come back as an unsuccessful Lock rather than an
            // exception.
            TimeSpan waitTime = TimeSpan.FromSeconds(0);
            var request = new TryGetLockRequest(key, null, leaseTime, waitTime, GetLockName(key));
            var response = await _lockServiceClient.TryGetLockAsync(request, cancellationToken);
            var lockObject = response.LockSuccessCode == LockSuccessCode.Successful ?
                new Lock(response.Session, this, response.LockSuccessCode) :
                new Lock(null, this, response.LockSuccessCode);

            // Only a lock that received a session is stored and registered; failed results are
            // returned without being tracked.
            if (lockObject.Successful)
            {
                _heldLocks.TryAdd(key, lockObject);

                _lockContainer.RegisterLock(lockObject);
                _locksActive?.Increase();
            }
            return lockObject;
        }

        /// <inheritdoc />
        public async Task<ILock> TryLockWithTimeoutAsync(Guid key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var source = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(source.Token, cancellationToken);
            return await LockAsync(key, linked.Token);
        }

        /// <inheritdoc />
        public async Task<bool> ReleaseLockAsync(Guid key, CancellationToken cancellationToken)
        {
            // Disposing the lock calls back into ReleaseLock; true here only means a held entry
            // was found, not that the service released it.
            if (_heldLocks.TryGetValue(key, out var lockObject) && lockObject is not null)
            {
                await lockObject.DisposeAsync();
                return true;
            }
            return false;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            if (!_disposed)
            {
                // The values are copied first because each dispose calls ReleaseLock, which
                // removes entries from _heldLocks.
                foreach (var lockObj in _heldLocks.Values.ToList())
                {
                    await lockObj.DisposeAsync();
                }
                _disposed = true;
            }
        }

        /// <inheritdoc />
        public async Task ReleaseAll(CancellationToken cancellationToken)
        {
            foreach (var key in GetAllCurrentlyHeldLockIds())
            {
                await ReleaseLockAsync(key, cancellationToken);
            }
        }

        /// <inheritdoc />
        public IReadOnlyCollection<Guid> GetAllCurrentlyHeldLockIds()
        {
            // ConcurrentDictionary.Keys returns a snapshot collection, so ReleaseAll can remove
            // entries while it loops over it.
            return (IReadOnlyCollection<Guid>)_heldLocks.Keys;
        }

        /// <inheritdoc />
        public async Task RegisterLockName(Guid lockId, string? name, bool isLocal, CancellationToken cancellationToken)
        {
            if (isLocal)
            {
                // Removing and then adding replaces any earlier name; a null or empty name only
                // clears it.
                _lockNames.TryRemove(lockId, out _);
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }
                _lockNames.TryAdd(lockId, name);
            }
            else
            {
                // Non-local names go both to the shared container and to the service.
                _lockContainer.RegisterLockName(lockId, name);
                await _lockServiceClient.RegisterNamedLockAsync(new RegisterLockNameRequest(lockId, name), cancellationToken);
            }
        }

        /// <summary>
        /// Refreshes the lock timeout.
        /// </summary>
        /// <param name="lockObject"></param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="LockManagerLockedException">Thrown if there is an error refreshing the lock</exception>
        internal async Task<bool> RefreshLock(Lock lockObject, CancellationToken cancellationToken)
        {
            // Nothing is renewed for a null lock, one without a session, or one already released
            // or disposed.
            if (lockObject is null || lockObject.SessionId is null || !lockObject.Successful)
            {
                return false;
            }

            // Renewal asks for another one-minute lease; on success the Lock takes the new
            // session, which resets its expiry to the new LockedFor minus one second.
            var refreshRequest = new RenewLockRequest(lockObject.SessionId.Value, TimeSpan.FromMinutes(1));
            var response = await _lockServiceClient.RenewLockAsync(refreshRequest, cancellationToken);
            
            if (response?.Session != null && response.LockSuccessCode == LockSuccessCode.Successful)
            {
                lockObject.UpdateSession(response.Session, response.LockSuccessCode);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        /// <param name="lockId">The lock identifier.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        internal async Task<bool> ReleaseLock(Guid lockId, CancellationToken cancellationToken)
        {
            // TryRemove runs before the session check, so an entry without a session is removed
            // yet returns false, and a second release of the same id finds nothing.
            if (_heldLocks.TryRemove(lockId, out var lockObj) && lockObj.SessionId.HasValue)
            {
                // The active gauge drops as soon as the entry is removed, even when the service
                // then refuses the release.
                _locksActive?.Decrease();
                bool success = await _lockServiceClient.ReleaseLockAsync(lockObj.SessionId.Value, cancellationToken);
                if(!success)
                {
                    _logger.Warning("Failed to release lock {lockId} by session {sessionId}", lockId, lockObj.SessionId);
                }
                // Deregistration happens whatever the service answered, so the container stops
                // offering this lock for refresh.
                _lockContainer.DeregisterLock(lockObj);
                return success;
            }
            return false;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>True</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Both the finalizer and Dispose block on the async release of every held lock.
                DisposeAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Determines whether [is lock internally taken] [the specified lock identifier].
        /// </summary>
        /// <param name="lockId">The lock identifier.</param>
        /// <returns>
        ///   <c>true</c> if [is lock internally taken] [the specified lock identifier]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsLockInternallyTaken(Guid lockId)
        {
            // Only an entry that has a session counts as held.
            if (_heldLocks.TryGetValue(lockId, out var lockObj) && lockObj?.SessionId != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the should throw.
        /// </summary>
        /// <param name="baseResponse">The base response.</param>
        /// <exception cref="LockManagerLockedException"></exception>
        /// <exception cref="System.NullReferenceException">baseResponse</exception>
        private void CheckShouldThrow(BaseResponse? baseResponse)
        {
            // Checks run in order: a missing response, then any error value, then an Error or
            // RequestUnauthorized code; any other code, such as Unsuccessful, returns normally.
            if (baseResponse is null)
            {
                throw new NullReferenceException(nameof(baseResponse));
            }

            if (baseResponse.Error != null)
            {
                throw new LockManagerLockedException(baseResponse.LockSuccessCode, baseResponse.Error);
            }

            if (baseResponse.LockSuccessCode == LockSuccessCode.Error || baseResponse.LockSuccessCode == LockSuccessCode.RequestUnauthorized)
            {
                throw new LockManagerLockedException(baseResponse.LockSuccessCode, baseResponse.Error);
            }
        }

        /// <summary>
        /// Gets the name of the lock.
        /// </summary>
        /// <param name="lockId">The lock identifier.</param>
        /// <returns>The name if it exists, otherwise <c>null</c></returns>
        private string? GetLockName(Guid lockId)
        {
            // Container names take priority over local ones; an empty container name falls back to
            // the local map, and null means no name is sent.
            var name = _lockContainer.GetLockName(lockId);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            else
            {
                if (_lockNames.TryGetValue(lockId, out name))
                {
                    return name;
                }
            }
            return null;
        }
    }
}
