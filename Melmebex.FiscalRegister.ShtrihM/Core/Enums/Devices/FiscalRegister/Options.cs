using System;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Признаки деятельности ККТ
    /// </summary>
    [Flags]
    public enum Options
    {
        None = 0,
        Excise = 1,
        Gambling = 2,
        Lottery = 4,
        MachineInstallation = 8,
        Marking = 16,
        PawnShop = 32,
        Insurance = 64,
        AgentFlag = 128
    }
}
