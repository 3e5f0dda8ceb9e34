/*
 * Wraps exactly one lock manager message, request or reply, as a protobuf one-of over nine kinds.
 * All nine properties share one union field that stores the active kind's field number with its
 * object, so setting any property replaces whichever kind was set before. Getters return the
 * object only when their number is the active one, and otherwise return null. The serializer
 * writes only the member whose ShouldSerialize method returns true, which is the active one.
 */
using ProtoBuf;

/// <summary>
/// Тип сообщения.
/// </summary>
[ProtoContract]
public class MessageData : IExtensible
{
    /// <summary>
    /// Keeps fields the serializer could not map to a member, so they survive a read and a later
    /// write.
    /// </summary>
    private IExtension? __pbn__extensionData;
    /// <summary>
    /// Single store for the active kind; its discriminator numbers must match the ProtoMember
    /// numbers, or reads and serialization pick the wrong member.
    /// </summary>
    private DiscriminatedUnionObject __pbn__subtype;

    /// <summary>
    /// Creates the extension store lazily, only when createIfMissing is true.
    /// </summary>
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Запрос аутентификации к менеджеру блокировок ресурсов.
    /// </summary>
    [ProtoMember(1)]
    public ReceiveModelsAuth ReceiveModelsAuth
    {
        // For example, after ReceiveModelsLock is set (discriminator 3), this check fails and null
        // is returned instead of a failed cast.
        get => __pbn__subtype.Is(1) ? (ReceiveModelsAuth)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(1, value);
    }

    /// <summary>
    /// protobuf-net looks up this method by its name pattern, so it writes field 1 only while the
    /// auth request is the active kind.
    /// </summary>
    public bool ShouldSerializeReceiveModelsAuth() => __pbn__subtype.Is(1);

    /// <summary>
    /// Clears the union only if discriminator 1 is active, so resetting an inactive kind keeps the
    /// current message.
    /// </summary>
    public void ResetReceiveModelsAuth() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 1);

    /// <summary>
    /// Запрос группы блокировок.
    /// </summary>
    [ProtoMember(2)]
    public ReceiveModelsGet ReceiveModelsGet
    {
        // Returns null unless discriminator 2 is the active kind.
        get => __pbn__subtype.Is(2) ? (ReceiveModelsGet)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(2, value);
    }

    public bool ShouldSerializeReceiveModelsGet() => __pbn__subtype.Is(2);

    public void ResetReceiveModelsGet() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 2);

    /// <summary>
    /// Запрос блокировки.
    /// </summary>
    [ProtoMember(3)]
    public ReceiveModelsLock ReceiveModelsLock
    {
        get => __pbn__subtype.Is(3) ? (ReceiveModelsLock)__pbn__subtype.Object : default!;
        // Overwrites any earlier kind, so a message never carries two kinds at once.
        set => __pbn__subtype = new DiscriminatedUnionObject(3, value);
    }

    public bool ShouldSerializeReceiveModelsLock() => __pbn__subtype.Is(3);

    public void ResetReceiveModelsLock() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 3);

    /// <summary>
    /// Запрос снятия блокировки.
    /// </summary>
    [ProtoMember(4)]
    public ReceiveModelsUnlock ReceiveModelsUnlock
    {
        get => __pbn__subtype.Is(4) ? (ReceiveModelsUnlock)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(4, value);
    }

    public bool ShouldSerializeReceiveModelsUnlock() => __pbn__subtype.Is(4);

    /// <summary>
    /// Has no effect when another kind, such as an error reply, is active.
    /// </summary>
    public void ResetReceiveModelsUnlock() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 4);

    /// <summary>
    /// Ответ на запрос аутентификации в менеджере блокировок ресурсов.
    /// </summary>
    [ProtoMember(5)]
    public SendModelsAuth SendModelsAuth
    {
        get => __pbn__subtype.Is(5) ? (SendModelsAuth)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(5, value);
    }

    public bool ShouldSerializeSendModelsAuth() => __pbn__subtype.Is(5);

    public void ResetSendModelsAuth() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 5);

    /// <summary>
    /// Ответ с сообщением об ошибке.
    /// </summary>
    [ProtoMember(6)]
    public Error Error
    {
        // A reply reports a failure through this member instead of a result member, so readers
        // must check it before reading replies 5, 7, 8 or 9.
        get => __pbn__subtype.Is(6) ? (Error)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(6, value);
    }

    public bool ShouldSerializeError() => __pbn__subtype.Is(6);

    public void ResetError() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 6);

    /// <summary>
    /// Ответ на запрос группы блокировок.
    /// </summary>
    [ProtoMember(7)]
    public SendModelsGet SendModelsGet
    {
        get => __pbn__subtype.Is(7) ? (SendModelsGet)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(7, value);
    }

    public bool ShouldSerializeSendModelsGet() => __pbn__subtype.Is(7);

    public void ResetSendModelsGet() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 7);

    /// <summary>
    /// Ответ с успешной блокировкой.
    /// </summary>
    [ProtoMember(8)]
    public SendModelsLock SendModelsLock
    {
        get => __pbn__subtype.Is(8) ? (SendModelsLock)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(8, value);
    }

    public bool ShouldSerializeSendModelsLock() => __pbn__subtype.Is(8);

    public void ResetSendModelsLock() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 8);

    /// <summary>
    /// Ответ с успешно снятой блокировкой.
    /// </summary>
    [ProtoMember(9)]
    public SendModelsUnlock SendModelsUnlock
    {
        get => __pbn__subtype.Is(9) ? (SendModelsUnlock)__pbn__subtype.Object : default!;
        set => __pbn__subtype = new DiscriminatedUnionObject(9, value);
    }

    public bool ShouldSerializeSendModelsUnlock() => __pbn__subtype.Is(9);

    /// <summary>
    /// Like every Reset method here, clears the union only when its own number, here 9, is active.
    /// </summary>
    public void ResetSendModelsUnlock() => DiscriminatedUnionObject.Reset(ref __pbn__subtype, 9);
}
