using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Успешный ответ на запрос группы блокировок.
/// </summary>
[ProtoContract]
public class SendModelsGet : IExtensible
{
    /// <summary>
    /// Keeps unknown fields. The tag order here (SessionId 1, Name 2, Reason 3) differs from
    /// SendModelsLock. Tags, not positions, identify fields.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Идентификатор сессии клиента, запросившего блокировку.
    /// </summary>
    [ProtoMember(1)]
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Имя блокировки.
    /// </summary>
    [ProtoMember(2)]
    [DefaultValue("")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Комментарий к причине блокировки.
    /// </summary>
    [ProtoMember(3)]
    [DefaultValue("")]
    public string Reason { get; set; } = "";
}
