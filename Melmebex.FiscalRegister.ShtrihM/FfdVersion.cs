using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.ShtrihM
{
    /// <summary>
    /// Версии ФФД для сравнения с FfdVersionValue
    /// </summary>
    internal static class FfdVersion
    {
        public const int Ver12 = eFfdMode.Ffd120;
    }
}
