using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Успешная блокировка.
/// </summary>
[ProtoContract]
public class SendModelsLock : IExtensible
{
    /// <summary>
    /// Keeps fields with undeclared tags. Id is nullable on the wire, but HeldLock reads it with
    /// Value, so reading HeldLock.Id on a reply without an Id throws InvalidOperationException.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Идентификатор блокировки.
    /// </summary>
    [ProtoMember(1)]
    public Guid? Id { get; set; }

    /// <summary>
    /// Идентификатор сессии клиента, запросившего блокировку.
    /// </summary>
    [ProtoMember(2)]
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Группа блокировки.
    /// </summary>
    [ProtoMember(3)]
    [DefaultValue("")]
    public string Group { get; set; } = "";

    /// <summary>
    /// Имя блокировки.
    /// </summary>
    [ProtoMember(4)]
    [DefaultValue("")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Комментарий к причине блокировки.
    /// </summary>
    [ProtoMember(5)]
    [DefaultValue("")]
    public string Reason { get; set; } = "";
}
