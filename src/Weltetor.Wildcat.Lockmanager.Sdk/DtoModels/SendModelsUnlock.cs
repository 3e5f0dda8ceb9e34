using ProtoBuf;

/// <summary>
/// Успешное снятие блокировки.
/// </summary>
[ProtoContract]
public class SendModelsUnlock : IExtensible
{
    /// <summary>
    /// Keeps unknown fields. An absent Ok reads as false, the same as an explicit false.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Результат выполнения операции.
    /// </summary>
    [ProtoMember(1)]
    public bool Ok { get; set; }

    /// <summary>
    /// Идентификатор блокировки.
    /// </summary>
    [ProtoMember(2)]
    public Guid? LockId { get; set; }
}
