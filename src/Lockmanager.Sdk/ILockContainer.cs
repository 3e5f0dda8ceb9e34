namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// Keeps the held locks and their names for the service that refreshes them
    /// </summary>
    public interface ILockContainer
    {
        /// <summary>
        /// Registers a held lock and wakes an idle wait
        /// </summary>
        /// <param name="lockObject">The lock; ignored unless it was taken.</param>
        void RegisterLock(Lock? lockObject);

        /// <summary>
        /// Removes a released lock
        /// </summary>
        /// <param name="lockObject">The lock.</param>
        void DeregisterLock(Lock? lockObject);

        /// <summary>
        /// Removes the locks that are no longer held
        /// </summary>
        void RemoveDeadLocks();

        /// <summary>
        /// Waits a second while locks are held, otherwise until a lock is registered
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task Idle(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the locks whose remaining time is at most <paramref name="compare"/>
        /// </summary>
        /// <param name="compare">The remaining time at which a lock is due for a refresh.</param>
        /// <returns>The locks, or <c>null</c> if there are none.</returns>
        List<Lock>? GetRefreshTimeLocks(TimeSpan compare);

        /// <summary>
        /// Registers the name of the lock on a key
        /// </summary>
        /// <param name="lockId">The key.</param>
        /// <param name="name">The name; <c>null</c> or empty removes it.</param>
        void RegisterLockName(Guid lockId, string? name);

        /// <summary>
        /// Gets the name of the lock on a key
        /// </summary>
        /// <param name="lockId">The key.</param>
        /// <returns>The name, or <c>null</c> if none is registered.</returns>
        string? GetLockName(Guid lockId);
    }
}
