using System.ComponentModel;
using ProtoBuf;

/// <summary>
/// Запрос на аутентификацию клиента в менеджере блокировок ресурсов.
/// </summary>
[ProtoContract]
public class ReceiveModelsAuth : IExtensible
{
    /// <summary>
    /// Unknown fields are stored here and written back out, so extra fields sent by a newer peer
    /// survive re-serialization of this type.
    /// </summary>
    private IExtension? __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Имя пользователя.
    /// </summary>
    [ProtoMember(1)]
    [DefaultValue("")]
    public string UserName { get; set; } = "";

    /// <summary>
    /// Cекретный ключ авторизации.
    /// </summary>
    [ProtoMember(2)]
    [DefaultValue("")]
    public string Password { get; set; } = "";

    /// <summary>
    /// Идентификатор запущенного приложения клиента.
    /// </summary>
    [ProtoMember(3)]
    public Guid? ApplicationSessionId { get; set; }
}
