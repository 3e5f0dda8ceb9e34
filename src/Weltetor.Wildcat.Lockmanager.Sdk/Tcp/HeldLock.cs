using Newtonsoft.Json;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Tcp
{
    /// <summary>
    /// Блокировки
    /// </summary>
    public class HeldLock
    {
        /// <summary>
        /// Holds a reference to the server reply. Every property reads through it, so later changes
        /// to that object show up here.
        /// </summary>
        private readonly SendModelsLock _lock;

        /// <summary>
        /// Блокировка
        /// </summary>
        /// <param name="sendModelsLock">запрос на блокировку</param>
        public HeldLock(SendModelsLock sendModelsLock)
        {
            _lock = sendModelsLock;
            // This is local time, not UTC. Recheck starts equal to Timestamp, so the first
            // liveness check is measured from creation.
            Timestamp = DateTime.Now;
            Recheck = Timestamp;
        }

        /// <inheritdoc cref="SendModelsLock.Id"/>
        public Guid Id => _lock.Id!.Value;

        /// <inheritdoc cref="SendModelsLock.SessionId"/>
        public Guid? SessionId => _lock.SessionId;

        /// <inheritdoc cref="SendModelsLock.Group"/>
        public string Group => _lock.Group;

        /// <inheritdoc cref="SendModelsLock.Name"/>
        public string Name => _lock.Name;

        /// <inheritdoc cref="SendModelsLock.Reason"/>
        public string Reason => _lock.Reason;

        /// <summary>
        ///  Метка времени, когда была создана блокировка
        /// </summary>
        [JsonIgnore]
        internal DateTime Timestamp { get; set; }

        /// <summary>
        ///  Метка времени, для периодической проверки живости подключений
        /// </summary>
        [JsonIgnore]
        internal DateTime Recheck { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            string name = Name;
            // Unnamed locks print by Id. For example, Group "docs" with an empty Name gives
            // "docs:" followed by the Id guid.
            if (string.IsNullOrEmpty(name))
            {
                name = Id.ToString();
            }

            return Group + ":" + name;
        }
    }
}
