namespace Weltetor.Wildcat.Domain.Abstractions.Services.Locking
{
    /// <summary>
    /// Takes and releases locks, keyed by <see cref="Guid"/>, that a lock service holds
    /// </summary>
    public interface ILockManager
    {
        /// <summary>
        /// Checks whether the key is locked, by this manager or by anyone else
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><c>true</c> if the key is locked, otherwise <c>false</c>.</returns>
        Task<bool> CheckIsLockedAsync(Guid key);

        /// <summary>
        /// Waits until it can lock the key
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="cancellationToken">The cancellation token that ends the waiting.</param>
        /// <returns>The lock; unsuccessful if the waiting ended first.</returns>
        Task<ILock> LockAsync(Guid key, CancellationToken cancellationToken);

        /// <summary>
        /// Waits at most <paramref name="timeout"/> to lock the key and keeps the lock in the manager
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="timeout">The longest wait.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><c>true</c> if the lock was taken, otherwise <c>false</c>.</returns>
        Task<bool> LockOnContextAsync(Guid key, TimeSpan timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Tries to lock the key without waiting
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The lock; unsuccessful if the key is locked by someone else.</returns>
        Task<ILock> TryLockAsync(Guid key, CancellationToken cancellationToken);

        /// <summary>
        /// Waits at most <paramref name="timeout"/> to lock the key
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="timeout">The longest wait.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The lock; unsuccessful if the time ran out.</returns>
        Task<ILock> TryLockWithTimeoutAsync(Guid key, TimeSpan timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Releases the lock this manager holds on the key
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><c>true</c> if the manager held a lock on the key, otherwise <c>false</c>.</returns>
        Task<bool> ReleaseLockAsync(Guid key, CancellationToken cancellationToken);

        /// <summary>
        /// Releases all locks this manager holds
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task ReleaseAll(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the keys of all locks this manager holds
        /// </summary>
        IReadOnlyCollection<Guid> GetAllCurrentlyHeldLockIds();

        /// <summary>
        /// Registers the name the lock on a key is taken with
        /// </summary>
        /// <param name="lockId">The key.</param>
        /// <param name="name">The name; <c>null</c> or empty removes it.</param>
        /// <param name="isLocal"><c>true</c> to keep the name in this manager only, <c>false</c> to send it to the lock service too.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task RegisterLockName(Guid lockId, string? name, bool isLocal, CancellationToken cancellationToken);
    }
}
