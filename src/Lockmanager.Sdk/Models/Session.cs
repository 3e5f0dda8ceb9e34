namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// A held lock as the lock service granted it
    /// </summary>
    /// <param name="SessionId">The session that holds the lock.</param>
    /// <param name="LockId">The locked key.</param>
    /// <param name="Name">The name of the lock.</param>
    /// <param name="LockedFor">The lease time.</param>
    public record Session(Guid SessionId, Guid LockId, string? Name, TimeSpan LockedFor);
}
