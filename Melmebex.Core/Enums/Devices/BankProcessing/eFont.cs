namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Номер шрифта печати слипа на ФР (BankProcessingSettings.FontType)
    /// </summary>
    public enum eFont : uint
    {
        F01 = 1,
        F02,
        F03,
        F04,
        F05,
        F06,
        F07,
        F08,
        F09,
        F10
    }
}
