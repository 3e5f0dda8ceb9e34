namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// A request to renew the lease of a held lock
    /// </summary>
    /// <param name="SessionId">The session that holds the lock.</param>
    /// <param name="LeaseTime">The new lease time.</param>
    public record RenewLockRequest(Guid SessionId, TimeSpan LeaseTime);
}
