using System;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Код причины перерегистрации ККТ
    /// </summary>
    [Flags]
    public enum Phase
    {
        None = 0,
        ChangeFn = 1,
        ChangeOfd = 2,
        ChangeRequisites = 4,
        ChangeSettings = 8,
        ChangeFfd = 128
    }
}
