using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Сообщение об ошибке
/// </summary>
[ProtoContract]
public class Error : IExtensible
{
    /// <summary>
    /// Keeps fields whose tags this contract does not declare, so they are written back out on
    /// re-serialization.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Тип исключения
    /// </summary>
    [ProtoMember(1)]
    [DefaultValue("")]
    public string Exception { get; set; } = "";

    /// <summary>
    /// Текст ошибки.
    /// </summary>
    [ProtoMember(2)]
    [DefaultValue("")]
    public string Message { get; set; } = "";
}
