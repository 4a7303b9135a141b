using System;
using Melmebex.Core.Models.Devices.FiscalRegister;

/// <summary>
/// Отбор тегов ФД для печати копии документа
/// </summary>
internal sealed class DelegateCache
{
    public static readonly DelegateCache Instance = new DelegateCache();

    /// <summary>Тип коррекции: документ - чек коррекции</summary>
    public readonly Func<TLVData, bool> IsTlvTag7 = tlv => tlv.Tag == 1173;

    /// <summary>Версия ФФД</summary>
    public readonly Func<TLVData, bool> IsTlvTag8 = tlv => tlv.Tag == 1209;

    /// <summary>Предмет расчёта</summary>
    public readonly Func<TLVData, bool> IsTlvTag9 = tlv => tlv.Tag == 1059;

    /// <summary>Скидка предмета расчёта</summary>
    public readonly Func<TLVData, bool> IsTlvTag10 = tlv => tlv.Tag == 1112;

    /// <summary>Основание для коррекции, его дата и номер</summary>
    public readonly Func<TLVData, bool> IsTlvTag11 = tlv => tlv.Tag == 1174;

    public readonly Func<TLVData, bool> IsTlvTag12 = tlv => tlv.Tag == 1178;

    public readonly Func<TLVData, bool> IsTlvTag13 = tlv => tlv.Tag == 1179;
}
