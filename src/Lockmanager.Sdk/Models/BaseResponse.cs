using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// The response of the lock service
    /// </summary>
    /// <param name="LockSuccessCode">The outcome.</param>
    /// <param name="Error">The error the lock service answered with, if any.</param>
    public record BaseResponse(LockSuccessCode LockSuccessCode, Error? Error = null);
}
