namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Опции мануального сервиса для соединения с менеджером в tcp по умолчанию
    /// </summary>
    public class TcpLockManagerHostedServiceDefaultOptions : ITcpLockManagerHostedServiceOptions
    {
        /// <inheritdoc/>
        public TimeSpan HostedServiceStopDelay => TimeSpan.Zero;
    }
}
