using System;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Режимы работы ККТ (WorkMode)
    /// </summary>
    [Flags]
    public enum Permissions
    {
        None = 0,
        Encryption = 1,
        Offline = 2,
        Auto = 4,
        Service = 8,
        Bso = 16,
        Internet = 32
    }
}
