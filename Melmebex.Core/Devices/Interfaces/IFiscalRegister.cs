using System;
using System.Collections.Generic;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;

namespace Melmebex.Core.Devices.Interfaces
{
    /// <summary>
    /// Фискальный регистратор
    /// </summary>
    public interface IFiscalRegister : IDevice
    {
        FiscalRegisterSettings Settings { get; }

        FullStatus GetFullInformation(bool canSkipRegisterParameters = false);

        List<SaleResult> RegisterCheck(RegisterCheckInfo info);

        FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo);

        CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo);

        BaseFiscalRegisterResult XReport();

        BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn);

        BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn);

        BaseFiscalRegisterResult PrintDocumentByNumber(uint number);

        BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo);

        BaseFiscalRegisterResult OpenCashDrawer();

        BaseFiscalRegisterResult SetDateTime(DateTime dateTime);

        OfdExchangeStatusResult ReportOfdExchangeStatus();

        MarkValidationResult ValidateMarkingCodes(List<string> markingCodes);

        BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo);

        FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo);

        DeviceResult<eFiscalStatus?> GetFnState();

        BaseDeviceResult ResetSettings();
    }
}
