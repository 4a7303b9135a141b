namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Перенос текста
    /// </summary>
    public enum eWrapType
    {
        NoWrap,
        ByWords,
        ByLetters,
        Word = ByWords,
        Wrap = ByLetters,
        WrapWord = ByWords,
        WrapString = ByLetters
    }
}
