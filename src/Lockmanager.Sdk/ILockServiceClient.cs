using Weltetor.Wildcat.Lockmanager.Sdk.Models;

namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// The connection to the lock service
    /// </summary>
    public interface ILockServiceClient
    {
        /// <summary>
        /// Checks whether anyone holds the lock on the key
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><see cref="Domain.Abstractions.Services.Locking.LockSuccessCode.Successful"/> if the key is locked.</returns>
        Task<BaseResponse> CheckLockIsTakenAsync(Guid key, CancellationToken cancellationToken);

        /// <summary>
        /// Tries to take the lock, waiting at most the request's wait time while someone else holds it
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="cancellationToken">The cancellation token that ends the waiting.</param>
        Task<TryGetLockResponse> TryGetLockAsync(TryGetLockRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Sends the name of a lock to the lock service
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task RegisterNamedLockAsync(RegisterLockNameRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Renews the lease of a held lock
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The response with the renewed session if the lock is still held.</returns>
        Task<TryGetLockResponse> RenewLockAsync(RenewLockRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Releases the lock held by the session
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><c>true</c> if the lock service released the lock, otherwise <c>false</c>.</returns>
        Task<bool> ReleaseLockAsync(Guid sessionId, CancellationToken cancellationToken);
    }
}
