// A stand-in for the Wildcat lock manager server, which can't be had here:
// dotnet run --project stubs/WildcatLockServer -- <port> <user name> <password>
using WildcatLockServer;

using var server = new LockServer(int.Parse(args[0]), args[1], args[2]);
server.Start();
Console.WriteLine($"Wildcat lock server stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
