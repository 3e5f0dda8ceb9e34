/*
 * Wraps one lock session from the lock manager and exposes its id, name, state and remaining lease
 * time. LockManager creates it with the service's session, or with none when the attempt failed.
 * RefreshLock later swaps in a renewed session through UpdateSession. Every dispose path ends in
 * DisposeAsync, which calls back into the manager to release the lock remotely. Equality is per
 * instance, not per lock id.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Lockmanager.Sdk.Models;

namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// The lock. This will be automatically released when the lock is disposed
    /// </summary>
    public class Lock : ILock, IAsyncDisposable, IDisposable, IEquatable<Lock>
    {
        /// <summary>
        /// Each instance gets a fresh value, so two Lock objects are equal only when they are the
        /// same object, even if they wrap the same lock id; both equality and the hash code use
        /// only this value.
        /// </summary>
        private readonly Guid equalityId = Guid.NewGuid();

        private bool _disposed;
        private Session? _session;
        private LockManager _lockManager;
        /// <summary>
        /// The local moment the lease is treated as ending; it stays null while no session has been
        /// set, which makes TimeRemaining null.
        /// </summary>
        private DateTime? _expireTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="Lock"/> class.
        /// </summary>
        public Lock(
            Session? session,
            LockManager lockManager,
            LockSuccessCode lockSuccessCode)
        {
            WasLockReleased = false;
            _lockManager = lockManager;
            // Without a session the object is a failed result: no id, no expiry, and Successful
            // stays false, while the code still says why.
            if (session != null)
            {
                UpdateSession(session, lockSuccessCode);
            }
            else
            {
                _session = null;
                _expireTime = null;
                LockSuccessCode = lockSuccessCode;
            }
        }

        /// <inheritdoc />
        ~Lock()
        {
            Dispose(false);
        }

        /// <inheritdoc cref="ILock.Id"/>
        public Guid? Id
        {
            get => _session?.LockId;
        }

        /// <inheritdoc cref="ILock.Successful"/>
        public bool Successful
        {
            // All three must hold: a session was received, no release has been recorded, and the
            // object is not disposed.
            get => _session != null && !WasLockReleased && !_disposed;
        }

        /// <inheritdoc cref="ILock.SessionId"/>
        public Guid? SessionId
        {
            get => _session?.SessionId;
        }

        /// <inheritdoc cref="ILock.WasLockReleased"/>
        public bool WasLockReleased { get; private set; }

        /// <inheritdoc cref="ILock.TimeRemaining"/>
        public TimeSpan? TimeRemaining =>
            _expireTime is null ?
                null :
                _expireTime - DateTime.UtcNow;

        /// <inheritdoc cref="ILock.LockSuccessCode"/>
        public LockSuccessCode LockSuccessCode { get; private set; }

        /// <inheritdoc cref="ILock.Name"/>
        public string? Name
        {
            get => _session?.Name;
        }

        /// <inheritdoc />
        public static bool operator ==(Lock? left, Lock? right)
        {
            return EqualityComparer<Lock>.Default.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(Lock? left, Lock? right)
        {
            return !(left == right);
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
                if (_session is not null)
                {
                    // No caller token reaches dispose, so the release call gets its own one-minute
                    // limit.
                    using var tokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    // Holds the manager's answer, which is false when it no longer holds an entry
                    // for this id or the service refuses; if the call throws, _disposed stays
                    // false and a later dispose tries again.
                    WasLockReleased = await _lockManager.ReleaseLock(_session.LockId, tokenSource.Token);
                }
                else
                {
                    // A lock that never had a session has nothing to release remotely, so it
                    // counts as released.
                    WasLockReleased = true;
                }

                _disposed = true;
            }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return Equals(obj as Lock);
        }

        /// <inheritdoc />
        public bool Equals(Lock? other)
        {
            return other != null && equalityId.Equals(other.equalityId);
        }

        /// <inheritdoc />
        public override int GetHashCode() => HashCode.Combine(equalityId);

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        internal Task Refresh(CancellationToken cancellationToken) => _lockManager.RefreshLock(this, cancellationToken);

        /// <summary>
        /// Updates the session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="lockSuccessCode">The lock success code.</param>
        internal void UpdateSession(Session? session, LockSuccessCode lockSuccessCode)
        {
            LockSuccessCode = lockSuccessCode;
            _session = session;
            if (session != null)
            {
                // Expiry is set one second short of the granted lease, e.g. a LockedFor of 60
                // seconds gives an expiry 59 seconds from now; a null session leaves the previous
                // expiry in place.
                _expireTime = DateTime.UtcNow + (session.LockedFor - TimeSpan.FromSeconds(1));
            }
        }

        /// <inheritdoc />
        protected virtual void Dispose(bool disposing)
        {
            // Both the finalizer and Dispose block on the async release; the disposing flag does
            // not change what happens.
            DisposeAsync().GetAwaiter().GetResult();
        }
    }
}
