namespace Weltetor.Wildcat.Lockmanager.Sdk.Models
{
    /// <summary>
    /// A request to name the lock on a key
    /// </summary>
    /// <param name="LockId">The key.</param>
    /// <param name="Name">The name.</param>
    public record RegisterLockNameRequest(Guid LockId, string? Name);
}
