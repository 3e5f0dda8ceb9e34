// Takes, checks, names and releases two locks, with the hosted service that keeps them refreshed:
// dotnet run --project examples/Weltetor.Wildcat.Lockmanager.Sdk.Example -- <address> <port> <user name> <password>
using Serilog;

using Weltetor.Wildcat.Lockmanager.Sdk;
using Weltetor.Wildcat.Lockmanager.Sdk.Tcp;

// Wires one client into a LockManager and a TcpLockManagerHostedService that share the same
// LockContainer, starts the service, then takes, checks, names and releases two fresh lock ids,
// printing each result before stopping the service.
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
// Arguments are address, port, user name and password; the port goes through int.Parse, which
// throws on a non-numeric value, and fewer than four arguments throws IndexOutOfRangeException.
var connectionInfo = new LockServiceConnectionInfo(args[0], args[2], args[3], int.Parse(args[1]), 1, 1);
var client = new WildcatLockClient(connectionInfo, logger);
using var lockContainer = new LockContainer(null);
await using var lockManager = new LockManager(client, logger, lockContainer, null);
var token = CancellationToken.None;
// The using declarations dispose in reverse order at the end: service first, then manager, then
// container.
using var hostedService = new TcpLockManagerHostedService(client, lockContainer, new TcpLockManagerHostedServiceDefaultOptions(), logger);
await hostedService.StartAsync(token);
var (first, second) = (Guid.NewGuid(), Guid.NewGuid());

var firstLock = await lockManager.LockAsync(first, token);
Console.WriteLine($"LockAsync {first}: {firstLock.LockSuccessCode}");
var secondLock = await lockManager.TryLockAsync(second, token);
Console.WriteLine($"TryLockAsync {second}: {secondLock.LockSuccessCode}");
Console.WriteLine($"CheckIsLockedAsync {first}: {await lockManager.CheckIsLockedAsync(first)}");
Console.WriteLine($"CheckIsLockedAsync {second}: {await lockManager.CheckIsLockedAsync(second)}");

await lockManager.RegisterLockName(second, "example", false, token);
Console.WriteLine($"RegisterLockName {second}: example");
Console.WriteLine($"Held: {string.Join(", ", lockManager.GetAllCurrentlyHeldLockIds())}");

Console.WriteLine($"ReleaseLockAsync {first}: {await lockManager.ReleaseLockAsync(first, token)}");
await lockManager.ReleaseAll(token);
// Read from the handle that TryLockAsync returned, so it shows whether ReleaseAll released the
// second lock.
Console.WriteLine($"ReleaseAll: {secondLock.WasLockReleased}");
Console.WriteLine($"CheckIsLockedAsync {second}: {await lockManager.CheckIsLockedAsync(second)}");
await hostedService.StopAsync(token);
