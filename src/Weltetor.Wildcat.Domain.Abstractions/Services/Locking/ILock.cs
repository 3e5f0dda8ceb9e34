namespace Weltetor.Wildcat.Domain.Abstractions.Services.Locking
{
    /// <summary>
    /// A lock taken through the lock manager. It is released when it is disposed
    /// </summary>
    public interface ILock : IAsyncDisposable, IDisposable
    {
        /// <summary>
        /// The identifier of the locked key, <c>null</c> if the lock was not taken
        /// </summary>
        Guid? Id { get; }

        /// <summary>
        /// Whether the lock is taken and still held
        /// </summary>
        bool Successful { get; }

        /// <summary>
        /// The session that holds the lock on the lock service
        /// </summary>
        Guid? SessionId { get; }

        /// <summary>
        /// Whether the lock was released
        /// </summary>
        bool WasLockReleased { get; }

        /// <summary>
        /// The time left until the lock expires unless it is refreshed
        /// </summary>
        TimeSpan? TimeRemaining { get; }

        /// <summary>
        /// The outcome of the lock request
        /// </summary>
        LockSuccessCode LockSuccessCode { get; }

        /// <summary>
        /// The name of the lock
        /// </summary>
        string? Name { get; }
    }
}
