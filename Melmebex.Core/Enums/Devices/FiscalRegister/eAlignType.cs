namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Выравнивание текста
    /// </summary>
    public enum eAlignType
    {
        Left,
        Center,
        Right,
        LEFT = Left,
        RIGHT = Right
    }
}
