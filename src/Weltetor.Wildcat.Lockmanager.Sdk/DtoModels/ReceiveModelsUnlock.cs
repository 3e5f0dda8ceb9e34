using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Запрос на снятие блокировки.
/// </summary>
[ProtoContract]
public class ReceiveModelsUnlock : IExtensible
{
    /// <summary>
    /// Preserves fields with undeclared tags. LockId and SessionId come back null when the sender
    /// omits them, while the strings fall back to empty.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Идентификатор снимаемой блокировки.
    /// </summary>
    [ProtoMember(1)]
    public Guid? LockId { get; set; }

    /// <summary>
    /// Идентификатор сессии клиента, запросившего снятие блокировки.
    /// </summary>
    [ProtoMember(2)]
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Группа снимаемой блокировки.
    /// </summary>
    [ProtoMember(3)]
    [DefaultValue("")]
    public string Group { get; set; } = "";
}
