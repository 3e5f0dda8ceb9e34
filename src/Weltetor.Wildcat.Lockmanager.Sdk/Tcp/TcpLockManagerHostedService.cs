using Microsoft.Extensions.Hosting;

using Serilog;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Фоновый сервис, который держит соединение с менеджером блокировок в tcp и продлевает удерживаемые блокировки
    /// </summary>
    public class TcpLockManagerHostedService : BackgroundService
    {
        /// <summary>
        /// Блокировка продлевается, когда до конца ее аренды в одну минуту остается не больше этого времени
        /// </summary>
        private static readonly TimeSpan RefreshBefore = TimeSpan.FromSeconds(30);

        private readonly IWildcatLockClient _client;
        private readonly ILockContainer _lockContainer;
        private readonly ITcpLockManagerHostedServiceOptions _options;
        private readonly ILogger _logger;

        /// <summary>
        /// Фоновый сервис менеджера блокировок
        /// </summary>
        /// <param name="client">клиент менеджера блокировок</param>
        /// <param name="lockContainer">контейнер удерживаемых блокировок</param>
        /// <param name="options">параметры сервиса</param>
        /// <param name="logger">логгер</param>
        public TcpLockManagerHostedService(IWildcatLockClient client, ILockContainer lockContainer, ITcpLockManagerHostedServiceOptions options, ILogger logger)
        {
            _client = client;
            _lockContainer = lockContainer;
            _options = options;
            _logger = logger;
        }

        /// <inheritdoc/>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await _client.ConnectAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                var delay = _options.HostedServiceStopDelay;
                if (delay > TimeSpan.Zero && !_client.IsConnected)
                {
                    _logger.Warning("Соединение с менеджером блокировок потеряно, переподключение через {delay}", delay);
                    await Task.Delay(delay, stoppingToken);
                    await _client.ConnectAsync(stoppingToken);
                }

                try
                {
                    await _lockContainer.Idle(stoppingToken);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Ожидание прервано новой блокировкой
                }

                _lockContainer.RemoveDeadLocks();
                foreach (var lockObject in _lockContainer.GetRefreshTimeLocks(RefreshBefore) ?? [])
                {
                    await lockObject.Refresh(stoppingToken);
                }
            }
        }
    }
}
