/*
 * Talks to the lock manager over one TCP connection, writing a length-prefixed protobuf
 * MessageData and reading exactly one reply per request. Connecting and every exchange run under
 * _exchangeLock, so at most one request is in flight. ExchangeAsync connects and authenticates on
 * first use or after a failed exchange has dropped the connection. Locks taken here are tracked in
 * _heldLocks by session id, and renewal, naming and release act only on sessions found there.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

using ProtoBuf;

using Serilog;

using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Lockmanager.Sdk.Models;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Клиент менеджера блокировок Wildcat: одно TCP-соединение, по которому запрос и ответ на него идут по одному
    /// </summary>
    public class WildcatLockClient : IWildcatLockClient, ILockServiceClient
    {
        /// <summary>
        /// Pause between lock attempts in TryGetLockAsync while the server keeps refusing the key.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

        private readonly ILockServiceConnectionInfo _connectionInfo;
        private readonly ILogger _logger;
        /// <summary>
        /// Created once per client and sent with every authentication, so reconnects present the
        /// same application session id.
        /// </summary>
        private readonly Guid _applicationSessionId = Guid.NewGuid();
        /// <summary>
        /// Guards _tcpClient and its stream, so a second request cannot interleave its bytes or
        /// read another request's reply.
        /// </summary>
        private readonly SemaphoreSlim _exchangeLock = new(1, 1);
        /// <summary>
        /// Keyed by session id; an entry is added only after the server accepted a lock request,
        /// and removed on release or failed renewal.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, HeldLock> _heldLocks = new();

        private TcpClient? _tcpClient;
        /// <summary>
        /// Error from the last authentication reply; null after a successful or unanswered attempt,
        /// and handed out by NoReply as the refusal reason.
        /// </summary>
        private Error? _refusal;

        /// <summary>
        /// Клиент менеджера блокировок
        /// </summary>
        /// <param name="connectionInfo">параметры подключения</param>
        /// <param name="logger">логгер</param>
        public WildcatLockClient(ILockServiceConnectionInfo connectionInfo, ILogger logger)
        {
            _connectionInfo = connectionInfo;
            _logger = logger;
        }

        /// <inheritdoc/>
        public bool IsConnected
        {
            get
            {
                var socket = _tcpClient?.Client;
                try
                {
                    // A socket that polls readable with zero bytes available has been closed by
                    // the peer, so it counts as disconnected even while Connected reports true.
                    return socket is { Connected: true } && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public async Task<ResponseStatus> ConnectAsync(CancellationToken cancellationToken)
        {
            await _exchangeLock.WaitAsync(cancellationToken);
            try
            {
                return IsConnected ? ResponseStatus.Succeeded : await ConnectCoreAsync(cancellationToken);
            }
            finally
            {
                _exchangeLock.Release();
            }
        }

        /// <inheritdoc/>
        public async Task<BaseResponse> CheckLockIsTakenAsync(Guid key, CancellationToken cancellationToken)
        {
            var (status, reply) = await ExchangeAsync(new MessageData { ReceiveModelsGet = new ReceiveModelsGet { LockId = key } });
            // A reply without Error gives Successful, one with Error gives Unsuccessful.
            return reply is null ?
                NoReply(status) :
                new BaseResponse(status == ResponseStatus.Succeeded ? LockSuccessCode.Successful : LockSuccessCode.Unsuccessful);
        }

        /// <inheritdoc/>
        public async Task<TryGetLockResponse> TryGetLockAsync(TryGetLockRequest request, CancellationToken cancellationToken)
        {
            var sessionId = request.SessionId ?? Guid.NewGuid();
            var waitUntil = DateTime.UtcNow + request.WaitTime;
            while (true)
            {
                var (status, reply) = await ExchangeAsync(LockMessage(request.Key, sessionId, request.Name));
                if (status == ResponseStatus.Succeeded)
                {
                    var heldLock = new HeldLock(reply!.SendModelsLock);
                    _heldLocks[sessionId] = heldLock;
                    return new TryGetLockResponse(LockSuccessCode.Successful, new Session(sessionId, request.Key, heldLock.Name, request.LeaseTime));
                }

                // No reply means authentication was refused or the connection failed; neither is
                // retried here.
                if (reply is null)
                {
                    return NoReply(status);
                }

                // Блокировку держит другая сессия: спрашиваем снова, пока не выйдет время ожидания
                if (DateTime.UtcNow >= waitUntil || cancellationToken.IsCancellationRequested)
                {
                    return new TryGetLockResponse(LockSuccessCode.Unsuccessful);
                }

                // Cancellation ends the delay without throwing; the loop then sends one more
                // request before the check above returns.
                await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }

        /// <inheritdoc/>
        public async Task RegisterNamedLockAsync(RegisterLockNameRequest request, CancellationToken cancellationToken)
        {
            // Имя блокировки, которую клиент не держит, уйдет со следующим запросом
            if (_heldLocks.Values.FirstOrDefault(heldLock => heldLock.Id == request.LockId)?.SessionId is not Guid sessionId)
            {
                return;
            }

            // Resends the lock message under the holder's own session id with the new name; on
            // success the stored HeldLock is replaced by the server's returned lock.
            var (status, reply) = await ExchangeAsync(LockMessage(request.LockId, sessionId, request.Name));
            if (status == ResponseStatus.Succeeded)
            {
                _heldLocks[sessionId] = new HeldLock(reply!.SendModelsLock);
            }
        }

        /// <inheritdoc/>
        public async Task<TryGetLockResponse> RenewLockAsync(RenewLockRequest request, CancellationToken cancellationToken)
        {
            // Only sessions this client took can be renewed; unknown ones fail without any network
            // traffic.
            if (!_heldLocks.TryGetValue(request.SessionId, out var heldLock))
            {
                return new TryGetLockResponse(LockSuccessCode.Unsuccessful);
            }

            // Renewal queries the lock by id and group and compares the reported holder's session
            // id with ours instead of sending a new lock request.
            var (status, reply) = await ExchangeAsync(new MessageData { ReceiveModelsGet = new ReceiveModelsGet { LockId = heldLock.Id, Group = heldLock.Group } });
            if (reply?.SendModelsGet?.SessionId == request.SessionId)
            {
                return new TryGetLockResponse(LockSuccessCode.Successful, new Session(request.SessionId, heldLock.Id, reply!.SendModelsGet.Name, request.LeaseTime));
            }

            // Any other outcome, a connection error included, forgets the session locally, so
            // later renew or release calls for it fail at once.
            _heldLocks.TryRemove(request.SessionId, out _);
            return reply is null ? NoReply(status) : new TryGetLockResponse(LockSuccessCode.Unsuccessful);
        }

        /// <inheritdoc/>
        public async Task<bool> ReleaseLockAsync(Guid sessionId, CancellationToken cancellationToken)
        {
            // The entry is removed before sending, so a failed unlock still leaves the session
            // forgotten here and a second release returns false.
            if (!_heldLocks.TryRemove(sessionId, out var heldLock))
            {
                return false;
            }

            var (_, reply) = await ExchangeAsync(new MessageData
            {
                ReceiveModelsUnlock = new ReceiveModelsUnlock { LockId = heldLock.Id, SessionId = sessionId, Group = heldLock.Group },
            });
            // True only when the unlock reply reports Ok; a missing reply or missing unlock
            // section gives false.
            return reply?.SendModelsUnlock?.Ok == true;
        }

        private static MessageData LockMessage(Guid lockId, Guid sessionId, string? name) =>
            new() { ReceiveModelsLock = new ReceiveModelsLock { Id = lockId, SessionId = sessionId, Name = name ?? "" } };

        /// <summary>
        /// Ответ на запрос, оставшийся без ответа сервера: отказ в авторизации или ошибка соединения
        /// </summary>
        private TryGetLockResponse NoReply(ResponseStatus status) =>
            status == ResponseStatus.Failed ?
                new TryGetLockResponse(LockSuccessCode.RequestUnauthorized, Error: _refusal) :
                new TryGetLockResponse(LockSuccessCode.Error);

        /// <summary>
        /// Отправляет запрос и читает ответ, подключаясь, если соединения нет.
        /// Без ответа (Reply = null) статус Failed означает отказ в авторизации, Error - ошибку соединения
        /// </summary>
        private async Task<(ResponseStatus Status, MessageData? Reply)> ExchangeAsync(MessageData request)
        {
            // No token reaches this wait or the exchange, so a caller's cancellation takes effect
            // only between exchanges.
            await _exchangeLock.WaitAsync();
            try
            {
                // Only a missing client triggers connecting; a dead socket is found when Exchange
                // fails and disconnects, and the next call then reconnects.
                if (_tcpClient is null)
                {
                    var status = await ConnectCoreAsync(CancellationToken.None);
                    if (status != ResponseStatus.Succeeded)
                    {
                        return (status, null);
                    }
                }

                return Exchange(request);
            }
            finally
            {
                _exchangeLock.Release();
            }
        }

        private async Task<ResponseStatus> ConnectCoreAsync(CancellationToken cancellationToken)
        {
            Disconnect();
            var tcpClient = new TcpClient();
            try
            {
                // Only a SocketException becomes ResponseStatus.Error; cancellation of
                // cancellationToken propagates as an exception.
                await tcpClient.ConnectAsync(_connectionInfo.Address, _connectionInfo.Port, cancellationToken);
            }
            catch (SocketException exception)
            {
                _logger.Warning(exception, "Не удалось подключиться к менеджеру блокировок {address}:{port}", _connectionInfo.Address, _connectionInfo.Port);
                tcpClient.Dispose();
                return ResponseStatus.Error;
            }

            _tcpClient = tcpClient;

            var (status, reply) = Exchange(new MessageData
            {
                ReceiveModelsAuth = new ReceiveModelsAuth
                {
                    UserName = _connectionInfo.UserName,
                    Password = _connectionInfo.Password,
                    ApplicationSessionId = _applicationSessionId,
                },
            });
            _refusal = reply?.Error;
            if (status == ResponseStatus.Failed)
            {
                _logger.Error("Менеджер блокировок отказал в авторизации: {message}", _refusal?.Message);
                // Dropping the connection makes the next ExchangeAsync authenticate again instead
                // of sending on an unauthenticated socket.
                Disconnect();
            }

            return status;
        }

        /// <summary>
        /// Один обмен по установленному соединению; при ошибке соединения оно закрывается
        /// </summary>
        private (ResponseStatus Status, MessageData? Reply) Exchange(MessageData request)
        {
            try
            {
                var stream = _tcpClient!.GetStream();
                // Both directions use a Base128 varint length prefix before each protobuf message.
                Serializer.SerializeWithLengthPrefix(stream, request, PrefixStyle.Base128);
                // Null means the stream ended before a message; throwing EndOfStreamException, an
                // IOException, routes it into the catch below.
                var reply = Serializer.DeserializeWithLengthPrefix<MessageData>(stream, PrefixStyle.Base128)
                    ?? throw new EndOfStreamException("Менеджер блокировок закрыл соединение");
                return (reply.Error is null ? ResponseStatus.Succeeded : ResponseStatus.Failed, reply);
            }
            catch (Exception exception) when (exception is IOException or SocketException or ProtoException)
            {
                _logger.Warning(exception, "Ошибка соединения с менеджером блокировок");
                Disconnect();
                return (ResponseStatus.Error, null);
            }
        }

        private void Disconnect()
        {
            _tcpClient?.Dispose();
            _tcpClient = null;
        }
    }
}
