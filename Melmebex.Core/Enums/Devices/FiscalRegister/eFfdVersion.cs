using System.ComponentModel;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Версия ФФД
    /// </summary>
    public enum eFfdVersion
    {
        None = 0,
        [Description("1.0")]
        Ffd1_0 = 1,
        [Description("1.05")]
        Ffd1_05 = 2,
        [Description("1.1")]
        Ffd1_1 = 3,
        [Description("1.2")]
        Ffd12 = 4,
        ffd1_05 = Ffd1_05,
        ffd1_2 = Ffd12
    }
}
