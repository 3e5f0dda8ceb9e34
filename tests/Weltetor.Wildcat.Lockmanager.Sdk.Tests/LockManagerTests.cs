/*
 * Runs the lock manager, its client, its container and the hosted service against LockServer over
 * real loopback TCP connections. Each test builds managers through CreateManager, which by default
 * gives every manager its own client and container, so two managers act as two separate holders at
 * the server. RestartServer closes every connection and brings up an empty server on the same
 * port, which is how the tests drop a connection and then check that clients connect again.
 */
using Serilog.Core;

using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Domain.Abstractions.Services.Metrics;
using Weltetor.Wildcat.Lockmanager.Sdk.Exceptions;
using Weltetor.Wildcat.Lockmanager.Sdk.Models;
using Weltetor.Wildcat.Lockmanager.Sdk.Tcp;

using WildcatLockServer;

using Xunit;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a server of its own, started
    /// in the constructor and stopped in Dispose, and locks never carry over between tests.
    /// </summary>
    public sealed class LockManagerTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through Port. The field is
        /// not readonly because RestartServer replaces the server.
        /// </summary>
        private LockServer _server = new(0, "user", "secret");

        public LockManagerTests() => _server.Start();

        public void Dispose() => _server.Dispose();

        [Fact]
        public async Task LockAsync_WaitsWhileAnotherHoldsTheLock_AndAnswersUnsuccessfulWhenTheTimeRunsOut()
        {
            var key = Guid.NewGuid();
            await using var holder = CreateManager();
            await using var waiter = CreateManager();
            var held = await holder.LockAsync(key, None);
            Assert.True(held.Successful);

            // A 300 ms wait on a held key ends with Unsuccessful, not with RequestTimedout, and
            // the returned lock is not successful.
            var timedOut = await waiter.TryLockWithTimeoutAsync(key, TimeSpan.FromMilliseconds(300), None);
            Assert.Equal(LockSuccessCode.Unsuccessful, timedOut.LockSuccessCode);
            Assert.False(timedOut.Successful);

            // The call is started but not awaited, so the test can check that it is still waiting
            // 300 ms later.
            var waiting = waiter.LockOnContextAsync(key, TimeSpan.FromSeconds(10), None);
            await Task.Delay(300);
            Assert.False(waiting.IsCompleted);
            // Disposing the holder's lock releases it at the server, and only then can the waiting
            // call complete with true.
            await held.DisposeAsync();
            Assert.True(await waiting);
            // LockOnContextAsync keeps the lock in the manager, so its key appears among the
            // manager's held ids.
            Assert.Equal([key], waiter.GetAllCurrentlyHeldLockIds());
        }

        [Fact]
        public async Task TryLockAsync_DoesNotWait_AndAFailedTryDoesNotHideALaterLock()
        {
            var key = Guid.NewGuid();
            await using var holder = CreateManager();
            await using var other = CreateManager();
            Assert.True((await holder.TryLockAsync(key, None)).Successful);

            var failed = await other.TryLockAsync(key, None);
            Assert.Equal(LockSuccessCode.Unsuccessful, failed.LockSuccessCode);
            // A failed try leaves nothing in the manager's held ids.
            Assert.Empty(other.GetAllCurrentlyHeldLockIds());

            Assert.True(await holder.ReleaseLockAsync(key, None));
            // After the holder releases, the same manager that failed before can take the key, so
            // the failed try left no stale record behind.
            Assert.True((await other.TryLockAsync(key, None)).Successful);
            Assert.True(await other.ReleaseLockAsync(key, None));
            // Once both managers have released, the key reads as free.
            Assert.False(await holder.CheckIsLockedAsync(key));
        }

        [Fact]
        public async Task CheckIsLockedAsync_AnswersWhetherAnyoneHoldsTheKey()
        {
            var key = Guid.NewGuid();
            await using var holder = CreateManager();
            await using var observer = CreateManager();
            Assert.False(await observer.CheckIsLockedAsync(key));

            await holder.LockAsync(key, None);
            Assert.True(await holder.CheckIsLockedAsync(key));
            // The observer holds nothing itself, so its true answer has to come from the lock
            // service.
            Assert.True(await observer.CheckIsLockedAsync(key));
        }

        [Fact]
        public async Task Release_ByKeyByDisposingTheLockByReleaseAllAndByDisposingTheManager_FreesTheLocks()
        {
            // There are five keys, one for each way of releasing a lock: by key, by synchronous
            // Dispose, by DisposeAsync, by ReleaseAll, and by disposing the manager.
            Guid[] keys = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
            await using var observer = CreateManager();
            // This manager is not put in await using because the test disposes it at 814, as the
            // last way of releasing.
            var manager = CreateManager();
            var locks = new List<ILock>();
            foreach (var key in keys[..4])
            {
                locks.Add(await manager.LockAsync(key, None));
            }
            // Both sides are sorted, so only the set of held ids is compared and not their order.
            Assert.Equal(keys[..4].Order(), manager.GetAllCurrentlyHeldLockIds().Order());

            Assert.True(await manager.ReleaseLockAsync(keys[0], None));
            locks[1].Dispose();
            await locks[2].DisposeAsync();
            Assert.True(locks[1].WasLockReleased && locks[2].WasLockReleased);
            // After three of the four releases, only keys[3] remains held.
            Assert.Equal([keys[3]], manager.GetAllCurrentlyHeldLockIds());
            await manager.ReleaseAll(None);
            Assert.Empty(manager.GetAllCurrentlyHeldLockIds());

            await manager.LockAsync(keys[4], None);
            await manager.DisposeAsync();
            // Each key is checked from another connection, so every release must have reached the
            // server.
            foreach (var key in keys)
            {
                Assert.False(await observer.CheckIsLockedAsync(key));
            }
        }

        [Fact]
        public async Task RegisterLockName_SendsTheNameWithTheLock()
        {
            // The client is kept so the test can call RenewLockAsync on it directly.
            var client = CreateClient();
            await using var manager = CreateManager(client);
            var (key, later) = (Guid.NewGuid(), Guid.NewGuid());
            // A local name registered before the key is locked shows up on the lock taken later.
            await manager.RegisterLockName(key, "local", true, None);
            var held = await manager.LockAsync(key, None);
            Assert.Equal("local", held.Name);

            await manager.RegisterLockName(key, "renamed", false, None);
            // Renewing returns the session as the service holds it, and its name being "renamed"
            // shows that the non-local registration reached the service.
            var renewed = await client.RenewLockAsync(new RenewLockRequest(held.SessionId!.Value, TimeSpan.FromMinutes(1)), None);
            Assert.Equal("renamed", renewed.Session?.Name);

            await manager.RegisterLockName(later, "remote", false, None);
            // A name sent for a key that is not yet locked is applied when that key is locked
            // later.
            Assert.Equal("remote", (await manager.LockAsync(later, None)).Name);
        }

        [Fact]
        public async Task LockAsync_WithAWrongPassword_ThrowsUnauthorized()
        {
            await using var manager = CreateManager(CreateClient("wrong"));
            // The server refuses the credentials. LockAsync throws instead of returning an
            // unsuccessful lock, and the exception carries RequestUnauthorized and the service's
            // error.
            var exception = await Assert.ThrowsAsync<LockManagerLockedException>(() => manager.LockAsync(Guid.NewGuid(), None));
            Assert.Equal(LockSuccessCode.RequestUnauthorized, exception.LockSuccessCode);
            Assert.NotNull(exception.Error);
        }

        [Fact]
        public async Task LockAsync_OnALostConnection_ThrowsError_AndTheNextCallConnectsAgain()
        {
            var key = Guid.NewGuid();
            await using var manager = CreateManager();
            // This first call opens the connection, so the restart below has a live connection to
            // drop.
            Assert.False(await manager.CheckIsLockedAsync(key));
            RestartServer();

            // The call on the dropped connection throws with the Error code.
            var exception = await Assert.ThrowsAsync<LockManagerLockedException>(() => manager.LockAsync(key, None));
            Assert.Equal(LockSuccessCode.Error, exception.LockSuccessCode);
            // The next call connects again, and the new server holds no locks, so the key is free.
            Assert.True((await manager.LockAsync(key, None)).Successful);
        }

        [Fact]
        public async Task Metrics_FollowTheLocks()
        {
            var key = Guid.NewGuid();
            var metrics = new TestMetrics();
            await using var holder = CreateManager();
            // Only this manager reports to metrics, so the holder's own lock is not counted.
            await using var manager = CreateManager(metrics: metrics);
            var held = await holder.LockAsync(key, None);

            var waiting = manager.LockAsync(key, None);
            await Task.Delay(300);
            // While the call waits for the holder, the pending gauge is 1.
            Assert.Equal(1, metrics["lockmanager_locks_pending"]);
            await held.DisposeAsync();
            var taken = await waiting;
            // When the lock is granted, it moves from pending to active and is counted once in the
            // container.
            Assert.Equal(0, metrics["lockmanager_locks_pending"]);
            Assert.Equal(1, metrics["lockmanager_locks_active"]);
            Assert.Equal(1, metrics["lockmanager_container_locks_count"]);

            await taken.DisposeAsync();
            Assert.Equal(0, metrics["lockmanager_locks_active"]);
            Assert.Equal(0, metrics["lockmanager_container_locks_count"]);
        }

        [Fact]
        public async Task HostedService_RefreshesAHeldLockBeforeItsLeaseRunsOut()
        {
            var key = Guid.NewGuid();
            // One container is shared by the manager and the hosted service, so the service sees
            // and refreshes the manager's lock. It reports to no metrics.
            var (client, lockContainer) = (CreateClient(), new LockContainer(null));
            await using var manager = CreateManager(client, lockContainer: lockContainer);
            await using var observer = CreateManager();
            // The cast to Lock gives access to UpdateSession.
            var held = (Lock)await manager.LockAsync(key, None);
            // Cutting the lease to 5 seconds puts the remaining time below the service's 30-second
            // refresh threshold, so the service must refresh the lock on its first pass.
            held.UpdateSession(new Session(held.SessionId!.Value, key, held.Name, TimeSpan.FromSeconds(5)), held.LockSuccessCode);

            using var service = new TcpLockManagerHostedService(client, lockContainer, new TcpLockManagerHostedServiceDefaultOptions(), Logger.None);
            await service.StartAsync(None);
            // The 5-second lease only shrinks, so a remaining time above 30 seconds can only come
            // from a refresh.
            Assert.True(SpinWait.SpinUntil(() => held.TimeRemaining > TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(5)));
            await service.StopAsync(None);
            // After the service stops, the refreshed lock is still held at the server.
            Assert.True(await observer.CheckIsLockedAsync(key));
        }

        [Fact]
        public async Task HostedService_WithADelaySet_ConnectsAgainAfterTheServerDropsTheConnection()
        {
            var (client, lockContainer) = (CreateClient(), new LockContainer(null));
            await using var manager = CreateManager(client, lockContainer: lockContainer);
            // A held lock keeps the service from idling for an hour
            await manager.LockAsync(Guid.NewGuid(), None);

            // The service reconnects only when its delay is above zero, which ReconnectOptions
            // provides.
            using var service = new TcpLockManagerHostedService(client, lockContainer, new ReconnectOptions(), Logger.None);
            await service.StartAsync(None);
            RestartServer();
            // Right after the restart, the client reports that it is disconnected.
            Assert.False(client.IsConnected);
            // Within 5 seconds, the service's loop has to notice the lost connection, wait 100 ms
            // and connect again.
            Assert.True(SpinWait.SpinUntil(() => client.IsConnected, TimeSpan.FromSeconds(5)));
            await service.StopAsync(None);
        }

        /// <summary>
        /// The port is read at call time, and RestartServer keeps it unchanged, so clients stay
        /// pointed at the running server.
        /// </summary>
        private WildcatLockClient CreateClient(string password = "secret") =>
            new(new LockServiceConnectionInfo("127.0.0.1", "user", password, _server.Port, 1, 1), Logger.None);

        /// <summary>
        /// Without a client argument, each manager opens its own connection. A container that is
        /// passed in is used as it is, so the metrics argument then reaches only the manager.
        /// </summary>
        private LockManager CreateManager(WildcatLockClient? client = null, IMetricsManager? metrics = null, LockContainer? lockContainer = null) =>
            new(client ?? CreateClient(), Logger.None, lockContainer ?? new LockContainer(metrics), metrics);

        /// <summary>
        /// Drops every connection, as a restarted lock server does
        /// </summary>
        private void RestartServer()
        {
            // The new server binds the old port, so existing clients need no new address.
            // Disposing the old server closes every connection, and its per-connection cleanup
            // removes the locks held over them.
            var port = _server.Port;
            _server.Dispose();
            _server = new LockServer(port, "user", "secret");
            _server.Start();
        }

        private sealed class ReconnectOptions : ITcpLockManagerHostedServiceOptions
        {
            /// <summary>
            /// Any value above zero turns reconnecting on, and 100 ms keeps the test short.
            /// </summary>
            public TimeSpan HostedServiceStopDelay => TimeSpan.FromMilliseconds(100);
        }
    }
}
