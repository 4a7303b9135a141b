namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Значения версии ФФД для сравнения с <c>FfdVersionValue</c>
    /// </summary>
    public static class eFfdMode
    {
        public const int Ffd100 = 100;
        public const int Ffd105 = 105;
        public const int Ffd110 = 110;
        public const int Ffd120 = 120;
    }
}
