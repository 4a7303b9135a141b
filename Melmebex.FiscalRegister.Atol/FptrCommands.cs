using System.Collections.Generic;

/// <summary>
/// Операции драйвера АТОЛ 10, выполняемые JSON-заданием, и типы их заданий
/// </summary>
internal static class FptrCommands
{
    public const int FR_RegistrationFiscalize = 1;
    public const int FR_GetFnStatus = 2;
    public const int FR_GetShiftTotals = 3;
    public const int FR_GetDeviceInfo = 4;
    public const int FR_GetRegistrationInfo = 5;

    public static readonly IDictionary<int, string> OperationToJson = new Dictionary<int, string>
    {
        { FR_RegistrationFiscalize, "setDeviceParameters" },
        { FR_GetFnStatus, "getFnStatus" },
        { FR_GetShiftTotals, "getShiftTotals" },
        { FR_GetDeviceInfo, "getDeviceInfo" },
        { FR_GetRegistrationInfo, "getRegistrationInfo" }
    };
}
