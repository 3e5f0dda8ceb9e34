namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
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
