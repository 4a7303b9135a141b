namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Тип коррекции (тег 1173)
    /// </summary>
    public enum eCheckCorrectionType
    {
        SelfDefined = 0,
        ByOrder = 1
    }
}
