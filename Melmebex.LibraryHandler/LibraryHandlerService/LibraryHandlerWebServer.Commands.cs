using System.Collections.Generic;
using System.Net;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.Atol;
using Melmebex.LibraryHandler;

namespace Melmebex.LibraryHandlerService
{
    public partial class LibraryHandlerWebServer
    {
        /// <summary>
        /// Выполняет команду драйвера Melmebex.FiscalRegister.AtolViaService на кассе АТОЛ службы
        /// </summary>
        /// <param name="request">Команда и её данные</param>
        /// <returns>Результат операции кассы</returns>
        /// <exception cref="WebServerException">Касса ещё не создана (503: драйвер повторит инициализацию) или команда неизвестна</exception>
        private object ProcessRequest(CommunicationServiceRequest request)
        {
            _logger.Debug($"Команда {request.Type}");

            lock (_lockObj)
            {
                if (request.Type == eCommandType.SetFiscalRegisterSettings)
                {
                    DisposeFiscalRegister();
                    _fiscalRegister = new AtolFiscalRegister();
                    _fiscalRegister.StateChanged += _fiscalRegister_StateChanged;
                    return _fiscalRegister.Init(true, request.Data.ConvertJObject<FiscalRegisterSettings>().ToJson(false, false, false, true));
                }

                if (_fiscalRegister == null)
                    throw new WebServerException("Касса не инициализирована", HttpStatusCode.ServiceUnavailable);

                switch (request.Type)
                {
                    case eCommandType.IsDeviceAvaliable:
                        return _fiscalRegister.Ping(request.Data.ConvertJObject<bool>());
                    case eCommandType.CashIncome:
                        var cashIncome = request.Data.ConvertJObject<CashInOutComeCommandResponse>();
                        return _fiscalRegister.CashIncome(cashIncome.Amount, cashIncome.CashierName, cashIncome.CashierInn);
                    case eCommandType.CashOutcome:
                        var cashOutcome = request.Data.ConvertJObject<CashInOutComeCommandResponse>();
                        return _fiscalRegister.CashOutcome(cashOutcome.Amount, cashOutcome.CashierName, cashOutcome.CashierInn);
                    case eCommandType.XReport:
                        return _fiscalRegister.XReport();
                    case eCommandType.OpenShift:
                        var openShift = request.Data.ConvertJObject<OpenCloseShiftCommandResponse>();
                        return _fiscalRegister.OpenShift(openShift.CashierName, openShift.CashierInn, openShift.Print, openShift.Settings?.CheckTimeDifference);
                    case eCommandType.CloseShift:
                        var closeShift = request.Data.ConvertJObject<OpenCloseShiftCommandResponse>();
                        return _fiscalRegister.CloseShift(closeShift.CashierName, closeShift.CashierInn, closeShift.Print, closeShift.Settings?.CheckTimeDifference);
                    case eCommandType.GetFullStatusInformation:
                        return _fiscalRegister.GetFullInformation(request.Data.ConvertJObject<bool>());
                    case eCommandType.OpenCashDrawer:
                        return _fiscalRegister.OpenCashDrawer();
                    case eCommandType.PrintDocumentByNumber:
                        return _fiscalRegister.PrintDocumentByNumber(request.Data.ConvertJObject<PrintDocumentByNumberCommandResponse>().FdNumber);
                    case eCommandType.PrintNonFiscal:
                        return _fiscalRegister.PrintNonFiscal(request.Data.ConvertJObject<List<PrintInfo>>());
                    case eCommandType.RegisterCheck:
                        return _fiscalRegister.RegisterCheck(request.Data.ConvertJObject<RegisterCheckInfo>());
                    case eCommandType.SetDateTime:
                        return _fiscalRegister.SetDateTime(request.Data.ConvertJObject<SetDateTimeCommandResponse>().DateTime);
                    case eCommandType.Registration:
                        return _fiscalRegister.Registration(request.Data.ConvertJObject<FiscalizationForm>());
                    case eCommandType.GetFnState:
                        return _fiscalRegister.GetFnState();
                    case eCommandType.ResetSettings:
                        return _fiscalRegister.ResetSettings();
                    case eCommandType.ReportOfdExchangeStatus:
                        return _fiscalRegister.ReportOfdExchangeStatus();
                    case eCommandType.Disconnect:
                        DisposeFiscalRegister();
                        return "Касса отключена";
                    default:
                        throw new WebServerException($"Команда {request.Type} не поддерживается", HttpStatusCode.BadRequest);
                }
            }
        }

        private void DisposeFiscalRegister()
        {
            if (_fiscalRegister == null)
                return;

            _fiscalRegister.StateChanged -= _fiscalRegister_StateChanged;
            _fiscalRegister.Dispose();
            _fiscalRegister = null;
        }
    }
}
