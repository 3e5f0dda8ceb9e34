namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// A request to take a lock
    /// </summary>
    /// <param name="Key">The key to lock.</param>
    /// <param name="SessionId">The session to take it with; <c>null</c> for a new one.</param>
    /// <param name="LeaseTime">The lease time.</param>
    /// <param name="WaitTime">How long to wait while someone else holds the lock.</param>
    /// <param name="Name">The name of the lock.</param>
    public record TryGetLockRequest(Guid Key, Guid? SessionId, TimeSpan LeaseTime, TimeSpan WaitTime, string? Name);
}
