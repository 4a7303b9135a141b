using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.Mercury.Helpers.Mercury;
using Melmebex.FiscalRegister.Mercury.JsonDto;
using Newtonsoft.Json;
using NLog;

using CoreHelpers = Melmebex.Core.Helpers.Helpers;
using eCommandType = Melmebex.FiscalRegister.Mercury.Enums.eCommandType;
using eCorrectionType = Melmebex.FiscalRegister.Mercury.Enums.eCorrectionType;
using eMarkPlannedStatus = Melmebex.FiscalRegister.Mercury.Enums.eMarkPlannedStatus;
using eMercuryBarcodeType = Melmebex.FiscalRegister.Mercury.Enums.eMercuryBarcodeType;
using eReportCode = Melmebex.FiscalRegister.Mercury.Enums.eReportCode;
using MercuryExtensions = Melmebex.FiscalRegister.Mercury.Helpers.Mercury.Extensions;

namespace Melmebex.FiscalRegister.Mercury
{
    /// <summary>
    /// Модуль ККТ "Меркурий" (Меркурий-115Ф и др.) через сервис ККМ Меркурий.
    /// Сервис держит COM-порт ККТ и принимает команды в JSON по TCP (<see cref="HttpClientRequest"/>) по адресу
    /// <see cref="FiscalRegisterSettings.IP"/>:<see cref="FiscalRegisterSettings.Port"/>. Работа идёт в сессии
    /// (OpenSession - ключ сессии в каждой команде - CloseSession); при <see cref="FiscalRegisterSettings.ReleaseConnection"/>
    /// сессия и порт ККТ освобождаются после каждой операции.
    /// Суммы передаются в копейках, количество - в десятитысячных долях.
    /// </summary>
    public class MercuryFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Private members

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string NOT_INITIALIZED_ERROR = "ККТ Меркурий не инициализирована";
        private const int QuantityScale = 10000;
        private const int PingPeriod = 15000;
        private const int MarkCheckPollDelay = 500;

        private readonly object lockObject = new object();
        private IHttpRequest client;
        private string sessionKey;
        private DeviceStateResponse deviceState;

        #endregion

        #region Public properties

        public override eDeviceType Type => eDeviceType.FiscalRegister;

        public override string Name => MagicConstants.Mercury;

        public override eConnectionType ConnectionType => eConnectionType.Tcp;

        public FiscalRegisterSettings Settings { get; private set; } = new FiscalRegisterSettings();

        #endregion

        #region GenericDevice

        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            Logger.Debug($"Init(startPeriodicPing: {startPeriodicPing}, jsonSettings: {jsonSettings})");
            try
            {
                if (string.IsNullOrEmpty(jsonSettings))
                    throw new ArgumentException("Не переданы настройки ККТ Меркурий");
                Settings = JsonConvert.DeserializeObject<FiscalRegisterSettings>(jsonSettings);
                client = new HttpClientRequest($"tcp://{Settings.IP}:{Settings.Port}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Неверные настройки ККТ Меркурий");
                Error = ex.Message;
                State = eDeviceStatus.Error;
                return new PollDeviceInfo { Result = false, Error = Error };
            }

            ModelName = Name;
            IsInitialized = true;
            var info = Ping(true);
            Logger.Log(info.Result ? LogLevel.Info : LogLevel.Warn, info.Result ? "ККТ Меркурий готова к работе" : $"ККТ Меркурий не готова к работе: {info.Error}");
            // при освобождении порта после каждой операции ККТ не опрашивается в фоне
            if (startPeriodicPing && !Settings.ReleaseConnection)
            {
                CheckPeriod = PingPeriod;
                RunCheckTask();
            }
            return info;
        }

        /// <summary>
        /// Проверка связи: состояние ККТ; forced - сессия открывается заново и сведения о ККТ читаются снова
        /// </summary>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            if (forced)
                lock (lockObject)
                    CloseSession();
            var result = Run(new PollDeviceInfo(), nameof(Ping), r =>
            {
                Send<ResponseKkmInfo>(eCommandType.GetStatus);
                r.Result = true;
            });
            Error = result.Error;
            State = result.Result ? eDeviceStatus.Ready : eDeviceStatus.Error;
            return result;
        }

        protected override void DoCheck()
        {
            Ping();
        }

        public override void Dispose()
        {
            if (IsDisposed)
                return;
            StopCheckTask();
            lock (lockObject)
                CloseSession();
            base.Dispose();
        }

        #endregion

        #region IFiscalRegister

        public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
        {
            return Run(new FullStatus(), nameof(GetFullInformation), r =>
            {
                var status = Send<ResponseKkmInfo>(eCommandType.GetStatus);
                r.ShiftNumber = (uint)status.ShiftInfo.Num;
                r.ShiftState = !status.ShiftInfo.IsOpen ? eShiftState.Closed : status.ShiftInfo.IsExpired ? eShiftState.Expired : eShiftState.Opened;
                r.FdLastDoc = (uint)status.FnInfo.LastDoc.Num;
                r.FdUnsendCount = (uint)status.FnInfo.UnsignedDocsInfo.Qty;
                r.FdUnsendFrom = status.FnInfo.UnsignedDocsInfo.FirstDateTime;
                if (canSkipRegisterParameters)
                    return;

                var registration = Send<ResponseRegistrationInfo>(eCommandType.GetRegistrationInfo);
                var info = registration.RegistrationInfo;
                if (!registration.IsRegistered || info == null)
                    return;
                r.RegNumber = info.Kkt?.RegNum;
                r.InstallAdress = info.Kkt?.Address;
                r.InstallPlace = info.Kkt?.Location;
                r.CompanyName = info.Owner?.Name;
                r.CompanyInn = info.Owner?.Inn;
                r.OfdName = info.Ofd?.Name;
                r.OfdInn = info.Ofd?.Inn;
                r.OfdServer = info.Ofd?.Url;
                r.OfdPort = info.Ofd?.Port;
                r.OfdEmailSender = info.SenderEmail;
                r.TaxationType = MercuryExtensions.GetTaxationType(info.TaxSystem);
                r.AgentSign = MercuryExtensions.GetAgentSignType(info.Agent);
            });
        }

        public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
        {
            Logger.Debug($"RegisterCheck(info: {info})");
            var result = new SaleResult { CommandId = info.Id };
            var results = new List<SaleResult> { result };
            if (!info.ValidateCheckInfo(ref result))
                return results;

            Run(result, nameof(RegisterCheck), r =>
            {
                CheckDateTime(info.Settings?.CheckTimeDifference, false);
                // чек, оставшийся открытым после прерванной операции, аннулируется
                if (Send<ResponseKkmInfo>(eCommandType.GetStatus).CheckInfo.IsOpen)
                    Send<ResponseBase>(eCommandType.ResetCheck);

                var plannedStatus = info.Type == eReceiptType.SELL_RETURN ? eMarkPlannedStatus.ReturnedPcs : eMarkPlannedStatus.SoldPcs;
                if (info.PositionsWithMark.Any())
                {
                    Send<ResponseBase>(eCommandType.ClearMarkingCodeValidationTable);
                    foreach (var position in info.PositionsWithMark)
                        AcceptMarkingCode(position.Nomenclature, plannedStatus);
                }

                Send<DocumentNumbersResponse>(eCommandType.OpenCheck, new OpenCheckRequest
                {
                    CheckType = info.Type.GetCheckType(),
                    TaxSystem = info.TaxationType.GetTaxSystem(),
                    CashierInfo = Cashier(info.CashierName, info.CashierInn),
                    PrintDoc = info.Print,
                    Location = info.InstallPlace,
                    AdditionalProps = info.AdditionalAttribute,
                    BuyerInfo = string.IsNullOrEmpty(info.ClientName) && string.IsNullOrEmpty(info.ClientInn) ? null : new BuyerInfo { BuyerName = info.ClientName, BuyerInn = info.ClientInn },
                    CorrectionInfo = !info.IsCorrectionReceipt || info.CorrectionInfo == null ? null : new global::CorrectionInfo
                    {
                        CorrectionType = (eCorrectionType)info.CorrectionInfo.CorrectionType,
                        CauseDocDate = info.CorrectionInfo.CorrectionBaseDocDate,
                        CauseDocNum = info.CorrectionInfo.CorrectionBaseNumber
                    }
                });
                try
                {
                    foreach (var position in info.Positions)
                        Send<ResponseBase>(eCommandType.AddGoods, new ReceiptItem
                        {
                            ProductName = position.Name,
                            Qty = (int)Math.Round(position.Quantity * QuantityScale, MidpointRounding.AwayFromZero),
                            MeasureUnit = (int)position.MeasureType,
                            TaxCode = position.Tax.GetTaxType(),
                            PaymentFormCode = position.PaymentMethod,
                            ProductTypeCode = position.PaymentObject,
                            Price = ToKopecks(position.Price),
                            Sum = ToKopecks(Math.Round(position.Price * position.Quantity, 2, MidpointRounding.AwayFromZero)),
                            McInfo = string.IsNullOrEmpty(position.Nomenclature?.InitialCode) ? null : new MarkingCodeInfo { Mc = position.Nomenclature.InitialCode, PlannedStatus = (int)plannedStatus }
                        });
                    var check = Send<CheckResponse>(eCommandType.CloseCheck, new CloseCheckRequest
                    {
                        SendCheckTo = info.ClientContact,
                        Payment = new PaymentInfo
                        {
                            Cash = ToKopecks(info.CashTotal),
                            ECash = ToKopecks(info.CardTotal),
                            Prepayment = ToKopecks(info.PrepaidTotal),
                            Credit = ToKopecks(info.CreditTotal),
                            Consideration = ToKopecks(info.OtherTotal)
                        }
                    });
                    FillDocument(r, check.ShiftNumber, check.FiscalDocNum, check.FiscalSign);
                }
                catch
                {
                    TryResetCheck();
                    throw;
                }
                r.Total = info.Total;
                r.CashAmount = info.CashTotal;
                r.CardAmount = info.CardTotal;
                r.PrepaidAmount = info.PrepaidTotal;
                r.CreditAmount = info.CreditTotal;
                r.OtherAmount = info.OtherTotal;
            });
            return results;
        }

        public FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            return Run(new FiscalRegisterDocumentResult(), nameof(OpenShift), r =>
            {
                CheckDateTime(checkTimeDifferenceInfo, true);
                var report = Send<FiscalReportResponse>(eCommandType.OpenShift, new RequestWithLoginAndFlag { CashierInfo = Cashier(cashierName, cashierInn), PrintDoc = print });
                FillDocument(r, report.ShiftNumber, report.FiscalDocNum, report.FiscalSign);
            });
        }

        public CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            return Run(new CloseShiftResult(), nameof(CloseShift), r =>
            {
                CheckDateTime(checkTimeDifferenceInfo, false);
                var report = Send<FiscalReportResponse>(eCommandType.CloseShift, new RequestWithLoginAndFlag { CashierInfo = Cashier(cashierName, cashierInn), PrintDoc = print });
                FillDocument(r, report.ShiftNumber, report.FiscalDocNum, report.FiscalSign);
            });
        }

        public BaseFiscalRegisterResult XReport()
        {
            return Run(new BaseFiscalRegisterResult(), nameof(XReport), r => Send<ResponseBase>(eCommandType.PrintReport, new RequestWithReportId { ReportCode = (int)eReportCode.XReport }));
        }

        public BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn)
        {
            return Run(new BaseFiscalRegisterResult(), nameof(CashIncome), r => Send<ResponseBase>(eCommandType.BringMoney, new RequestWithLoginPayment { CashierInfo = Cashier(cashierName, cashierInn), Cash = ToKopecks(sum) }));
        }

        public BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn)
        {
            return Run(new BaseFiscalRegisterResult(), nameof(CashOutcome), r => Send<ResponseBase>(eCommandType.WithdrawMoney, new RequestWithLoginPayment { CashierInfo = Cashier(cashierName, cashierInn), Cash = ToKopecks(sum) }));
        }

        public BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
        {
            return Run(new BaseFiscalRegisterResult(), nameof(PrintDocumentByNumber), r => Send<ResponseBase>(eCommandType.PrintFDCopy, new RequestWithFiscalDocNum { FiscalDocNum = number }));
        }

        public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
        {
            return Run(new BaseFiscalRegisterResult(), nameof(PrintNonFiscal), r =>
            {
                foreach (var item in printInfo)
                {
                    if (item.PrintType != ePrintType.Barcode)
                    {
                        Send<ResponseBase>(eCommandType.PrintText, new RequestWithLoginAndText { Text = item.Content });
                        continue;
                    }
                    var barcodeType = item.BarcodeType?.GetBarcodeType() ?? eMercuryBarcodeType.NotSupported;
                    if (barcodeType == eMercuryBarcodeType.NotSupported)
                        throw new InvalidOperationException($"Тип штрихкода {item.BarcodeType?.ToString() ?? "(не указан)"} не поддерживается ККТ Меркурий");
                    Send<ResponseBase>(eCommandType.PrintBarCode, new RequestGtinCode { BarcodeType = barcodeType, Value = item.Content });
                }
            });
        }

        public BaseFiscalRegisterResult OpenCashDrawer()
        {
            return Run(new BaseFiscalRegisterResult(), nameof(OpenCashDrawer), r => Send<ResponseBase>(eCommandType.OpenBox));
        }

        public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
        {
            return Run(new BaseFiscalRegisterResult(), nameof(SetDateTime), r => Send<ResponseBase>(eCommandType.SetDateTime, new RequestWithLoginAndUpdateDate { DateTime = dateTime }));
        }

        /// <summary>
        /// Отчёт о текущем состоянии расчётов и сведения о документах, не переданных в ОФД
        /// </summary>
        public OfdExchangeStatusResult ReportOfdExchangeStatus()
        {
            return Run(new OfdExchangeStatusResult(), nameof(ReportOfdExchangeStatus), r =>
            {
                var report = Send<FiscalReportResponse>(eCommandType.ReportStatusOfSettlements, new RequestWithLoginAndFlag { PrintDoc = true });
                FillDocument(r, report.ShiftNumber, report.FiscalDocNum, report.FiscalSign);
                var unsent = Send<ResponseKkmInfo>(eCommandType.GetStatus).FnInfo.UnsignedDocsInfo;
                r.FdUnsendCount = (uint)unsent.Qty;
                r.FdUnsendFirstNumber = (uint?)unsent.FirstNum;
                r.FdUnsendFirstAt = unsent.FirstDateTime;
            });
        }

        /// <summary>
        /// Проверка кодов маркировки без продажи: каждый код проверяется ФН и ОИСМ, затем отклоняется
        /// </summary>
        public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
        {
            return Run(new MarkValidationResult(), nameof(ValidateMarkingCodes), r =>
            {
                Send<ResponseBase>(eCommandType.ClearMarkingCodeValidationTable);
                foreach (var code in markingCodes)
                {
                    r.ValidationResultDictionary[code] = CheckMarkingCode(code, eMarkPlannedStatus.SoldPcs, out bool onCheck);
                    if (onCheck)
                        Send<ResponseBase>(eCommandType.RejectMarkingCode);
                }
            });
        }

        public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
        {
            var result = new BaseDeviceResult();
            if (registrationInfo?.Device == null || registrationInfo.Parameters == null)
            {
                result.Error = "Не переданы данные регистрации";
                return result;
            }
            var info = GetFullInformation();
            if (!info.Success)
                result.Error = info.Error;
            else if (!CoreHelpers.CheckRegistrationInfo(registrationInfo, info, out string error))
                result.Error = error;
            return result;
        }

        /// <summary>
        /// Регистрация (RegisterKKT) или перерегистрация (ReregisterKKT) ККТ по данным заявки
        /// </summary>
        public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
        {
            var check = PreRegistrationChecks(registrationInfo);
            if (!check.Success)
                return new FiscalRegisterDocumentResult { Error = check.Error };

            return Run(new FiscalRegisterDocumentResult(), nameof(Registration), r =>
            {
                var parameters = registrationInfo.Parameters;
                var isRegistration = registrationInfo.Type == RegistrationType.Registration;
                var report = Send<FiscalReportResponse>(isRegistration ? eCommandType.RegisterKKT : eCommandType.ReregisterKKT, new RegistrationRequest
                {
                    CashierInfo = Cashier(registrationInfo.Cashier?.Name, registrationInfo.Cashier?.Vatin),
                    DateTime = DeviceDateTime(),
                    Owner = new OwnerInfo { Name = parameters.CompanyName, Inn = parameters.CompanyInn },
                    Kkt = new FnKktInfo
                    {
                        RegNum = registrationInfo.Device.RegistrationNumber,
                        Address = parameters.InstallAddress,
                        Location = parameters.InstallPlace,
                        Mode = new KktModes
                        {
                            EncryptData = parameters.Encryption,
                            Offline = parameters.OfflineMode,
                            ForService = parameters.Service,
                            Asbso = parameters.Bso,
                            ForInternet = parameters.Internet,
                            Automat = parameters.MachineInstallation,
                            AutomatNumber = parameters.MachineNumber,
                            ForExcisableGoods = parameters.Excise,
                            ForGambling = parameters.Gambling,
                            ForLottery = parameters.Lottery,
                            ForMarkedGoods = parameters.Marking,
                            ForLombard = parameters.PawnShop,
                            ForInsurance = parameters.Insurance
                        }
                    },
                    Ofd = registrationInfo.OFD == null ? null : new global::OfdInfo { Name = registrationInfo.OFD.Name, Inn = registrationInfo.OFD.Inn, Url = registrationInfo.OFD.Server, Port = registrationInfo.OFD.Port },
                    Oism = registrationInfo.ISM == null ? null : new OismInfo { Url = registrationInfo.ISM.Server, Port = registrationInfo.ISM.Port },
                    TaxSystems = parameters.TaxationTypes?.GetTaxSystems(),
                    AgentTypes = parameters.Agents?.GetAgentSignTypes(),
                    SenderEmail = parameters.EmailSender,
                    SiteFns = parameters.FnsUrl,
                    mlxwy = isRegistration || registrationInfo.Reason == null || registrationInfo.Reason.Length == 0 ? (int?)null : registrationInfo.Reason[0]
                });
                FillDocument(r, report.ShiftNumber, report.FiscalDocNum, report.FiscalSign);
            });
        }

        /// <summary>
        /// Фаза жизни ФН: коды состояния ФН Меркурия совпадают с <see cref="eFiscalStatus"/>
        /// </summary>
        public DeviceResult<eFiscalStatus?> GetFnState()
        {
            return Run(new DeviceResult<eFiscalStatus?>(), nameof(GetFnState), r => r.Value = (eFiscalStatus)(int)Send<ResponseKkmInfo>(eCommandType.GetStatus).FnInfo.FnStatus);
        }

        /// <summary>
        /// Сброс настроек подключения: сервис закрывает порт ККТ и сессию, затем сессия открывается заново
        /// по текущим настройкам и сведения о ККТ читаются снова
        /// </summary>
        public BaseDeviceResult ResetSettings()
        {
            return Run(new BaseDeviceResult(), nameof(ResetSettings), r =>
            {
                Send<ResponseBase>(eCommandType.ClosePorts);
                Send<ResponseBase>(eCommandType.CloseSession);
                sessionKey = null;
                OpenSession();
            });
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Выполнить операцию под блокировкой в открытой сессии. Ошибка сервиса или ККТ приходит исключением,
        /// её текст становится ошибкой результата; результат ФР дополняется сведениями о ККТ
        /// </summary>
        private T Run<T>(T result, string operation, Action<T> action) where T : BaseDeviceResult
        {
            Logger.Debug($"{operation}() =>");
            lock (lockObject)
            {
                try
                {
                    if (!IsInitialized || client == null)
                        throw new InvalidOperationException(NOT_INITIALIZED_ERROR);
                    OpenSession();
                    action(result);
                    if (result is BaseFiscalRegisterResult fiscalResult)
                        FillDeviceInfo(fiscalResult);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"{operation}: {ex.Message}");
                    result.Error = ex.Message;
                }
                finally
                {
                    if (Settings.ReleaseConnection)
                        CloseSession();
                }
            }
            Logger.Debug($"{operation}() <= {result.ToJson(false, false, false, true)}");
            return result;
        }

        /// <summary>
        /// Отправить команду сервису ККМ; нет ответа или ККТ вернула ошибку - исключение с текстом ошибки
        /// </summary>
        private TResponse Send<TResponse>(eCommandType command, RequestWithAuth body = null) where TResponse : ResponseBase
        {
            body = body ?? new RequestWithAuth();
            body.Command = command.ToString();
            body.SessionKey = sessionKey;
            var response = client.Execute<RequestWithAuth, TResponse>(null, body, out HttpStatusCode _);
            if (response == null)
            {
                sessionKey = null;
                throw new InvalidOperationException($"Нет связи с сервисом ККМ Меркурий {Settings.IP}:{Settings.Port} ({command})");
            }
            if (!response.IsLastResultOk)
                throw new InvalidOperationException(response.ErrorText ?? $"Ошибка ККТ Меркурий {response.ResultCode} ({command})");
            return response;
        }

        /// <summary>
        /// Открыть сессию с ККТ, если она не открыта, и прочитать сведения о ККТ и драйвере
        /// </summary>
        private void OpenSession()
        {
            if (sessionKey != null)
                return;
            sessionKey = Send<HandshakeResponse>(eCommandType.OpenSession, new RequestConnectionParameter { Port = Settings.SerialPort.ToString(), BaudRate = (int)Settings.Baud }).SessionKey;
            var driverInfo = Send<DriverInfoResponse>(eCommandType.GetDriverInfo);
            deviceState = Send<DeviceStateResponse>(eCommandType.GetCommonInfo);
            ModelName = deviceState.Model;
            SerialNumber = deviceState.KktNum;
            SoftwareVersion = driverInfo.DriverVer;
            Logger.Info($"Сессия ККТ {ModelName} №{SerialNumber} открыта, драйвер {driverInfo.DriverVer}, протокол {driverInfo.ProtocolVer}");
        }

        /// <summary>
        /// Освободить порт ККТ и закрыть сессию (ошибки только пишутся в журнал)
        /// </summary>
        private void CloseSession()
        {
            if (sessionKey == null)
                return;
            try
            {
                Send<ResponseBase>(eCommandType.ClosePorts);
                Send<ResponseBase>(eCommandType.CloseSession);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Не удалось закрыть сессию ККТ Меркурий");
            }
            sessionKey = null;
        }

        private void FillDeviceInfo(BaseFiscalRegisterResult result)
        {
            result.Kkm = Name;
            result.ModelName = ModelName;
            result.SerialNumber = SerialNumber;
            result.FnNumber = deviceState.FnNum;
            result.FfdVersion = deviceState.FfdTotalVer;
            result.FirmwareVersion = deviceState.ProgramVer;
            result.DriverVersion = SoftwareVersion;
            result.LineLength = deviceState.Cpl?.FirstOrDefault() ?? 0;
            result.DateTimeSystem = DateTime.Now;
            // операция уже выполнена: без ответа на запрос состояния она не становится ошибкой
            try
            {
                var status = Send<ResponseKkmInfo>(eCommandType.GetStatus);
                result.CashBalance = status.ShiftInfo.CashInSafe / 100m;
                result.DateTimeKkm = status.DateTime;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Не удалось прочитать состояние ККТ Меркурий");
            }
        }

        private void FillDocument(FiscalRegisterDocumentResult result, uint shiftNumber, uint fdNumber, string fiscalSign)
        {
            result.ShiftNumber = shiftNumber;
            result.FdNumber = fdNumber;
            result.FiscalSign = fiscalSign;
            result.FdDate = DeviceDateTime();
        }

        private DateTime DeviceDateTime() => Send<CurrentDateTimeResponse>(eCommandType.GetDateTime).CurrentTime;

        /// <summary>
        /// Проверка расхождения часов ККТ и ПК по настройкам команды (autoSet - с установкой часов ККТ)
        /// </summary>
        private void CheckDateTime(CheckTimeDifferenceInfo checkTimeDifferenceInfo, bool autoSet)
        {
            if (CoreHelpers.HasDatetimeDifference(() => DeviceDateTime(), SetDeviceDateTime, checkTimeDifferenceInfo, out string error, null, autoSet))
                throw new InvalidOperationException(error);
        }

        private bool SetDeviceDateTime(DateTime dateTime, out string error)
        {
            try
            {
                Send<ResponseBase>(eCommandType.SetDateTime, new RequestWithLoginAndUpdateDate { DateTime = dateTime });
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Проверить код маркировки в ФН и онлайн (ОИСМ). onCheck - код остался на проверке в ККТ
        /// (его нужно подтвердить или отклонить)
        /// </summary>
        private eMarkingCodeOnlineValidationResult CheckMarkingCode(string code, eMarkPlannedStatus plannedStatus, out bool onCheck)
        {
            var request = new MarkCodeCheckRequest { MarkCode = code, PlannedStatus = (int)plannedStatus, Quantity = 1 };
            var fnCheck = Send<MarkFnCheckResponse>(eCommandType.CheckMarkingCode, request);
            onCheck = fnCheck.FnCheckResult?.IsValid == true;
            if (!onCheck)
                return eMarkingCodeOnlineValidationResult.Invalid;
            if (fnCheck.IsOfflineMode)
                return eMarkingCodeOnlineValidationResult.Ignored;

            var stopwatch = Stopwatch.StartNew();
            NetCheckResponse online;
            while (!(online = Send<NetCheckResponse>(eCommandType.GetMarkingCodeCheckResult)).IsCompleted)
            {
                if (stopwatch.Elapsed.TotalSeconds > request.Timeout)
                    return eMarkingCodeOnlineValidationResult.SERVICE_ERROR;
                Thread.Sleep(MarkCheckPollDelay);
            }
            return online.NetCheckResult?.IsMcCheckSuccess == true ? eMarkingCodeOnlineValidationResult.Valid : eMarkingCodeOnlineValidationResult.Invalid;
        }

        /// <summary>
        /// Проверить код маркировки позиции и подтвердить его для продажи; не прошедший проверку код отклоняется
        /// </summary>
        private void AcceptMarkingCode(Nomenclature nomenclature, eMarkPlannedStatus plannedStatus)
        {
            nomenclature.ValidationResult = CheckMarkingCode(nomenclature.InitialCode, plannedStatus, out bool onCheck);
            var accepted = nomenclature.ValidationResult == eMarkingCodeOnlineValidationResult.Valid || nomenclature.ValidationResult == eMarkingCodeOnlineValidationResult.Ignored;
            if (onCheck)
                Send<ResponseBase>(accepted ? eCommandType.AcceptMarkingCode : eCommandType.RejectMarkingCode);
            if (!accepted)
                throw new InvalidOperationException($"Код маркировки {nomenclature.InitialCode} не прошёл проверку");
        }

        private void TryResetCheck()
        {
            try
            {
                Send<ResponseBase>(eCommandType.ResetCheck);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Не удалось аннулировать чек");
            }
        }

        private static CashierInfo Cashier(string name, string inn)
        {
            return string.IsNullOrEmpty(name) && string.IsNullOrEmpty(inn) ? null : new CashierInfo { CashierName = name, CashierINN = inn };
        }

        private static int ToKopecks(decimal sum) => (int)Math.Round(sum * 100m, MidpointRounding.AwayFromZero);

        #endregion
    }
}
