using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Exceptions
{
    /// <summary>
    /// Thrown when the lock service answers a lock request with an error
    /// </summary>
    public class LockManagerLockedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LockManagerLockedException"/> class.
        /// </summary>
        /// <param name="lockSuccessCode">The outcome of the request.</param>
        /// <param name="error">The error the lock service answered with, if any.</param>
        public LockManagerLockedException(LockSuccessCode lockSuccessCode, Error? error)
            : base(error?.Message ?? $"The lock request failed: {lockSuccessCode}")
        {
            LockSuccessCode = lockSuccessCode;
            Error = error;
        }

        /// <summary>
        /// The outcome of the request
        /// </summary>
        public LockSuccessCode LockSuccessCode { get; }

        /// <summary>
        /// The error the lock service answered with, if any
        /// </summary>
        public Error? Error { get; }
    }
}
