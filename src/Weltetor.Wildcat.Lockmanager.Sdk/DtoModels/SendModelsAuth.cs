using ProtoBuf;

/// <summary>
/// Ответ на запрос авторизации клиента в менеджере блокировок ресурсов.
/// </summary>
[ProtoContract]
public class SendModelsAuth : IExtensible
{
    /// <summary>
    /// Keeps unrecognised fields. PingTime and Timeout are null when absent from the reply, so
    /// callers need a fallback before using them.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Период времени ожидания до следующей проверки соединения
    /// </summary>
    [ProtoMember(1)]
    public TimeSpan? PingTime { get; set; }

    /// <summary>
    /// Период времени по истечении которого, клиент считает, что соединение разорвано.
    /// </summary>
    [ProtoMember(2)]
    public TimeSpan? Timeout { get; set; }
}
