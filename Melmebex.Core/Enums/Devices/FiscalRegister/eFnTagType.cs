namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Тип значения тега ФН (TagType драйвера)
    /// </summary>
    public enum eFnTagType
    {
        Byte = 0,
        UInt16 = 1,
        UInt32 = 2,
        UnixTime = 6,
        String = 7,
        Time = UnixTime
    }
}
