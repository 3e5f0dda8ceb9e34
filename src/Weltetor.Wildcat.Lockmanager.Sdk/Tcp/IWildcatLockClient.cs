namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Клиент менеджера блокировок Wildcat: соединение с сервером
    /// </summary>
    public interface IWildcatLockClient
    {
        /// <summary>
        /// Установлено ли соединение с сервером
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Подключается к серверу и проходит авторизацию, если соединения нет
        /// </summary>
        /// <param name="cancellationToken">Токен отмены подключения</param>
        /// <returns>Статус подключения</returns>
        Task<ResponseStatus> ConnectAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Статус ответа на запрос
    /// </summary>
    public enum ResponseStatus
    {
        /// <summary>
        /// Неопределен
        /// </summary>
        None = 0,

        /// <summary>
        /// В процессе
        /// </summary>
        InProgress = 1,

        /// <summary>
        /// Завершено с ошибкой
        /// </summary>
        Failed = 2,

        /// <summary>
        /// Завершено успешно
        /// </summary>
        Succeeded = 3,

        /// <summary>
        /// Обработка с ошибкой
        /// </summary>
        Error = 4,
    }
}
