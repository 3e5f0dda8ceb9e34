/*
 * Stores the settings needed to reach the lock server and sign in. Values are fixed at
 * construction and read through getter-only properties.
 */
namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <inheritdoc/>
    public class LockServiceConnectionInfo : ILockServiceConnectionInfo
    {
        /// <inheritdoc/>
        public LockServiceConnectionInfo(string address, string userName, string password, int port, int connections, int maxConnections)
        {
            Address = address;
            UserName = userName;
            Password = password;
            Port = port;
            Connections = connections;
            // The maxConnections argument is exposed as MaxOverConnections, so callers pass it
            // last, after the connections count.
            MaxOverConnections = maxConnections;
        }

        /// <inheritdoc/>
        public string Address { get; }

        /// <inheritdoc/>
        public string UserName { get; }

        /// <inheritdoc/>
        public string Password { get; }

        /// <inheritdoc/>
        public int Port { get; }

        /// <inheritdoc/>
        public int Connections { get; }

        /// <inheritdoc/>
        public int MaxOverConnections { get; }
    }
}
