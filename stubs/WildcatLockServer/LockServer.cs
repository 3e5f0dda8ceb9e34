// A stand-in for the Wildcat lock manager server, which can't be had here: it checks the
// credentials, then grants, answers and removes (Group, Id) locks over the SDK's MessageData frames.
using System.Net;
using System.Net.Sockets;

using ProtoBuf;

namespace WildcatLockServer
{
    /// <summary>
    /// The lock server stand-in, listening on 127.0.0.1
    /// </summary>
    public class LockServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _userName;
        private readonly string _password;
        private readonly Dictionary<(string Group, Guid Id), (Guid SessionId, string Name, TcpClient Owner)> _locks = new();
        private readonly List<TcpClient> _clients = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="LockServer"/> class.
        /// </summary>
        /// <param name="port">The port; 0 for any free one.</param>
        /// <param name="userName">The user name clients must give.</param>
        /// <param name="password">The password clients must give.</param>
        public LockServer(int port, string userName, string password)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// The port the server listens on
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening
        /// </summary>
        public void Start()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        /// <summary>
        /// Stops listening and closes all connections, which frees their locks
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(client => client.Dispose());
            }
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    _ = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var auth = Read(stream)?.ReceiveModelsAuth;
                if (auth is null || auth.UserName != _userName || auth.Password != _password)
                {
                    Write(stream, Refuse("Wrong user name or password"));
                    return;
                }

                Write(stream, new MessageData { SendModelsAuth = new SendModelsAuth() });
                while (Read(stream) is { } request)
                {
                    MessageData reply;
                    lock (_locks)
                    {
                        reply = Handle(request, client);
                    }
                    Write(stream, reply);
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or ProtoException)
            {
                // the connection is closed
            }
            finally
            {
                lock (_locks)
                {
                    foreach (var key in _locks.Where(held => held.Value.Owner == client).Select(held => held.Key).ToList())
                    {
                        _locks.Remove(key);
                    }
                }
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Dispose();
            }
        }

        private MessageData Handle(MessageData request, TcpClient client)
        {
            if (request.ReceiveModelsLock is { } lockRequest)
            {
                var key = (lockRequest.Group, lockRequest.Id.GetValueOrDefault());
                if (_locks.TryGetValue(key, out var holder) && holder.SessionId != lockRequest.SessionId)
                {
                    return Refuse($"The lock {key} is held by another session");
                }

                _locks[key] = (lockRequest.SessionId.GetValueOrDefault(), lockRequest.Name, client);
                return new MessageData
                {
                    SendModelsLock = new SendModelsLock
                    {
                        Id = lockRequest.Id, SessionId = lockRequest.SessionId, Group = lockRequest.Group, Name = lockRequest.Name, Reason = lockRequest.Reason,
                    },
                };
            }

            if (request.ReceiveModelsGet is { } get)
            {
                return _locks.TryGetValue((get.Group, get.LockId.GetValueOrDefault()), out var holder) ?
                    new MessageData { SendModelsGet = new SendModelsGet { SessionId = holder.SessionId, Name = holder.Name } } :
                    Refuse("The lock is free");
            }

            if (request.ReceiveModelsUnlock is { } unlock)
            {
                var key = (unlock.Group, unlock.LockId.GetValueOrDefault());
                var ok = _locks.TryGetValue(key, out var holder) && holder.SessionId == unlock.SessionId && _locks.Remove(key);
                return new MessageData { SendModelsUnlock = new SendModelsUnlock { Ok = ok, LockId = unlock.LockId } };
            }

            return Refuse("Unexpected message");
        }

        private static MessageData Refuse(string message) =>
            new() { Error = new Error { Exception = "LockManagerException", Message = message } };

        private static MessageData? Read(Stream stream) =>
            Serializer.DeserializeWithLengthPrefix<MessageData>(stream, PrefixStyle.Base128);

        private static void Write(Stream stream, MessageData message) =>
            Serializer.SerializeWithLengthPrefix(stream, message, PrefixStyle.Base128);
    }
}
