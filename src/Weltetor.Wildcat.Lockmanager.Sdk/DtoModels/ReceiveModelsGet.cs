using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Запрос группы блокировок.
/// </summary>
[ProtoContract]
public class ReceiveModelsGet : IExtensible
{
    private IExtension? __pbn__extensionData;

    /// <summary>
    /// The explicit implementation keeps the accessor off the public surface. protobuf-net reaches
    /// it through IExtensible.
    /// </summary>
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Идентификатор блокировки.
    /// </summary>
    [ProtoMember(1)]
    public Guid? LockId { get; set; }

    /// <summary>
    /// Имя группы блокировок.
    /// </summary>
    [ProtoMember(2)]
    [DefaultValue("")]
    public string Group { get; set; } = "";
}
