namespace Weltetor.Wildcat.Domain.Abstractions.Services.Locking
{
    /// <summary>
    /// The outcome of a lock request
    /// </summary>
    public enum LockSuccessCode
    {
        /// <summary>
        /// The request succeeded
        /// </summary>
        Successful,

        /// <summary>
        /// The request did not succeed, e.g. the lock is held by someone else
        /// </summary>
        Unsuccessful,

        /// <summary>
        /// The request timed out
        /// </summary>
        RequestTimedout,

        /// <summary>
        /// The request failed with an error
        /// </summary>
        Error,

        /// <summary>
        /// The lock service refused the credentials
        /// </summary>
        RequestUnauthorized,
    }
}
