namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Параметры мануального сервиса для соединения с менеджером в tcp
    /// </summary>
    public interface ITcpLockManagerHostedServiceOptions
    {
        /// <summary>
        /// Интервал ожидания между отключением и запуском сервиса. Меньше или равно 0, то сервис не будет проверятся
        /// </summary>
        TimeSpan HostedServiceStopDelay { get; }
    }
}
