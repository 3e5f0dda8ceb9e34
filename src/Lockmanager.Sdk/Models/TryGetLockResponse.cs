using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// The response to a lock request
    /// </summary>
    /// <param name="LockSuccessCode">The outcome.</param>
    /// <param name="Session">The session of the held lock, if it was taken.</param>
    /// <param name="Error">The error the lock service answered with, if any.</param>
    public record TryGetLockResponse(LockSuccessCode LockSuccessCode, Session? Session = null, Error? Error = null)
        : BaseResponse(LockSuccessCode, Error);
}
