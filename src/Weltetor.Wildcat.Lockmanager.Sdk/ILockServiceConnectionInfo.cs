namespace Weltetor.Wildcat.Lockmanager.Sdk
{
    /// <summary>
    /// Параметры подключения к менеджеру блокировок
    /// </summary>
    public interface ILockServiceConnectionInfo
    {
        /// <summary>
        /// Адрес сервера
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Пароль
        /// </summary>
        string Password { get; }

        /// <summary>
        /// Порт сервера
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Количество соединений
        /// </summary>
        int Connections { get; }

        /// <summary>
        /// Максимальное количество дополнительных соединений
        /// </summary>
        int MaxOverConnections { get; }
    }
}
