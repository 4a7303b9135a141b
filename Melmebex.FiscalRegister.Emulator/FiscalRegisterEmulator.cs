using System;
using System.Collections.Generic;
using System.Linq;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using NLog;

namespace Melmebex.FiscalRegister.Emulator
{
    /// <summary>
    /// Эмулятор фискального регистратора: состояние ККТ и ФН хранится в памяти,
    /// начальные значения берутся из <see cref="FiscalRegisterEmulatorSettings"/>,
    /// каждый напечатанный документ передаётся текстом через <see cref="ReceipPrinted"/>
    /// </summary>
    public class FiscalRegisterEmulator : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Private members

        private const string NOT_INITIALIZED_ERROR = "Эмулятор ФР не инициализирован";

        private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();
        private readonly Random _random = new Random();

        private FiscalRegisterEmulatorSettings _kkt;
        private eShiftState _shiftState = eShiftState.Closed;
        private uint _shiftNumber;
        private DateTime _shiftOpenedAt;
        private ShiftOperations _shift;
        private uint _fdNumber;
        private decimal _cashBalance;
        private uint _unsentCount;
        private DateTime? _unsentFrom;
        private TimeSpan _clockOffset;
        private readonly Dictionary<uint, string> _documents = new Dictionary<uint, string>();
        private readonly Dictionary<Guid, SaleResult> _sales = new Dictionary<Guid, SaleResult>();

        #endregion

        #region Public properties

        public override eDeviceType Type => eDeviceType.FiscalRegister;

        public override string Name => MagicConstants.Emulator;

        public override eConnectionType ConnectionType => eConnectionType.Emulator;

        public FiscalRegisterSettings Settings { get; private set; } = new FiscalRegisterSettings();

        /// <summary>
        /// Документ напечатан (Data - текст документа) или операция отклонена (Error)
        /// </summary>
        public event EventHandler<EmulatorEventArgs> ReceipPrinted;

        #endregion

        private DateTime Now => DateTime.Now + _clockOffset;

        private int LineLength => (int)(_kkt.LineLength > 0 ? _kkt.LineLength : 72);

        #region GenericDevice

        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            m_Logger.Debug($"Init(startPeriodicPing: {startPeriodicPing}, jsonSettings: {jsonSettings})");
            try
            {
                if (string.IsNullOrEmpty(jsonSettings))
                {
                    Error = "Не переданы настройки эмулятора ФР";
                    State = eDeviceStatus.Error;
                    return new PollDeviceInfo { Result = false, Error = Error };
                }
                Settings = jsonSettings.JsonToObject<FiscalRegisterSettings>(false, false, false);
                _kkt = Settings.EmulatorSettings ?? new FiscalRegisterEmulatorSettings();
                _unsentCount = _fdNumber = _kkt.FdUnsendCount ?? 0;
                _unsentFrom = _unsentCount > 0 ? _kkt.FdUnsendFrom : null;
                ModelName = "Эмулятор ФР";
                SerialNumber = _kkt.SerialNumber;
                SoftwareVersion = GetType().Assembly.GetName().Version.ToString();
                Error = null;
                IsInitialized = true;
                State = eDeviceStatus.Ready;
                if (startPeriodicPing)
                {
                    CheckPeriod = 5000;
                    RunCheckTask();
                }
                return new PollDeviceInfo { Result = true };
            }
            catch (Exception ex)
            {
                m_Logger.Warn(ex, "Ошибка инициализации эмулятора ФР");
                Error = "Неверные настройки эмулятора ФР: " + ex.Message;
                State = eDeviceStatus.Error;
                return new PollDeviceInfo { Result = false, Error = Error };
            }
        }

        public override PollDeviceInfo Ping(bool forced = false)
        {
            var ready = IsInitialized && !IsDisposed;
            return new PollDeviceInfo { Result = ready, Error = ready ? null : NOT_INITIALIZED_ERROR };
        }

        protected override void DoCheck()
        {
            State = IsInitialized ? eDeviceStatus.Ready : eDeviceStatus.NotInit;
        }

        #endregion

        #region IFiscalRegister

        public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
        {
            return Run(new FullStatus(), r =>
            {
                r.ShiftNumber = _shiftNumber;
                r.ShiftState = CurrentShiftState();
                r.FdLastDoc = _fdNumber;
                r.FdUnsendCount = _unsentCount;
                r.FdUnsendFrom = _unsentFrom;
                r.CompanyName = _kkt.CompanyName;
                r.InstallPlace = _kkt.InstallPlace;
                r.TaxationType = _kkt.TaxationType;
                r.AgentSign = _kkt.AgentSign;
                r.OfdServer = _kkt.OfdServer;
                r.OfdPort = _kkt.OfdPort;
                r.OfdEmailSender = _kkt.OfdEmailSender;
                return null;
            });
        }

        public FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            return Run(new FiscalRegisterDocumentResult(), r =>
            {
                if (_shiftState != eShiftState.Closed)
                    return "Смена уже открыта";
                if (HasTimeDifference(checkTimeDifferenceInfo, out var timeError))
                    return timeError;
                _shiftState = eShiftState.Opened;
                _shiftNumber++;
                _shiftOpenedAt = Now;
                _shift = new ShiftOperations { CashIncome = new ShiftOperationItemBase(), CashOutcome = new ShiftOperationItemBase(), ReceiptSell = new SellTotal(), ReceiptReturnSell = new SellTotal(), ReceiptBuy = new SellTotal(), ReceiptReturnBuy = new SellTotal(), ReceiptCorrections = new SellTotal() };
                FiscalDocument(r, "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", print, b => AppendCashier(b, cashierName, cashierInn));
                return null;
            });
        }

        public CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            return Run(new CloseShiftResult(), r =>
            {
                if (_shiftState == eShiftState.Closed)
                    return "Смена уже закрыта";
                if (HasTimeDifference(checkTimeDifferenceInfo, out var timeError))
                    return timeError;
                FiscalDocument(r, "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", print, b => { AppendTotals(b); AppendCashier(b, cashierName, cashierInn); });
                r.ShiftOperations = _shift;
                _shiftState = eShiftState.Closed;
                return null;
            });
        }

        public BaseFiscalRegisterResult XReport()
        {
            return Run(new BaseFiscalRegisterResult(), r =>
            {
                Print("X-ОТЧЕТ", true, b => { b.AppendLine("Смена №", _shiftNumber.ToString()); AppendTotals(b); });
                return null;
            });
        }

        public BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn) => CashInOut(sum, cashierName, cashierInn, true);

        public BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn) => CashInOut(sum, cashierName, cashierInn, false);

        public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
        {
            lock (_lock)
            {
                var found = info?.RetryForCommands?.Where(_sales.ContainsKey).Select(id => _sales[id]).ToList();
                if (found?.Any() == true)
                    return found;
            }
            var result = new SaleResult { CommandId = info?.Id ?? Guid.Empty };
            return new List<SaleResult> { Run(result, r =>
            {
                if (info == null)
                    return "Не переданы данные чека";
                if (!info.ValidateCheckInfo(ref result))
                    return result.Error;
                var shiftError = CheckShiftOpened();
                if (shiftError != null)
                    return shiftError;
                var income = info.Type == eReceiptType.SELL || info.Type == eReceiptType.BUY_RETURN || info.Type == eReceiptType.SELL_CORRECTION;
                if (!income && info.CashTotal > _cashBalance)
                    return $"Недостаточно наличных в денежном ящике ({_cashBalance:0.00}) для выплаты {info.CashTotal:0.00}";
                _cashBalance += income ? info.CashTotal : -info.CashTotal;
                var total = info.IsCorrectionReceipt ? _shift.ReceiptCorrections
                    : info.Type == eReceiptType.SELL ? _shift.ReceiptSell : info.Type == eReceiptType.SELL_RETURN ? _shift.ReceiptReturnSell
                    : info.Type == eReceiptType.BUY ? _shift.ReceiptBuy : _shift.ReceiptReturnBuy;
                total.Count = (total.Count ?? 0) + 1;
                total.Sum = (total.Sum ?? 0) + info.Total;
                total.CashAmount = (total.CashAmount ?? 0) + info.CashTotal;
                total.CardAmount = (total.CardAmount ?? 0) + info.CardTotal;
                total.PrepaidAmount = (total.PrepaidAmount ?? 0) + info.PrepaidTotal;
                total.CreditAmount = (total.CreditAmount ?? 0) + info.CreditTotal;
                total.OtherAmount = (total.OtherAmount ?? 0) + info.OtherTotal;
                r.Total = info.Total;
                r.CashAmount = info.CashTotal;
                r.CardAmount = info.CardTotal;
                r.PrepaidAmount = info.PrepaidTotal;
                r.CreditAmount = info.CreditTotal;
                r.OtherAmount = info.OtherTotal;
                FiscalDocument(r, "КАССОВЫЙ ЧЕК", info.Print, b =>
                {
                    b.AppendLine(ReceiptTypeName(info.Type), eAlignType.Center);
                    foreach (var position in info.Positions)
                    {
                        b.AppendLine(position.Name);
                        b.AppendLine($"  {position.Quantity:0.###} x {position.Price:0.00}", $"={Math.Round(position.Price * position.Quantity, 2, MidpointRounding.AwayFromZero):0.00}");
                    }
                    b.AppendEqualsLine();
                    b.AppendLine("ИТОГ", $"={info.Total:0.00}");
                    b.AppendLine("НАЛИЧНЫМИ", info.CashTotal > 0 ? $"={info.CashTotal:0.00}" : null);
                    b.AppendLine("БЕЗНАЛИЧНЫМИ", info.CardTotal > 0 ? $"={info.CardTotal:0.00}" : null);
                    b.AppendLine("ПРЕДОПЛАТА", info.PrepaidTotal > 0 ? $"={info.PrepaidTotal:0.00}" : null);
                    b.AppendLine("ПОСТОПЛАТА", info.CreditTotal > 0 ? $"={info.CreditTotal:0.00}" : null);
                    b.AppendLine("ВСТРЕЧНОЕ ПРЕДСТАВЛЕНИЕ", info.OtherTotal > 0 ? $"={info.OtherTotal:0.00}" : null);
                    b.AppendLine("ПОКУПАТЕЛЬ", info.ClientName);
                    b.AppendLine("ИНН ПОКУПАТЕЛЯ", info.ClientInn);
                    b.AppendLine("ПОКУПАТЕЛЬ", info.ClientContact);
                    AppendCashier(b, info.CashierName, info.CashierInn);
                });
                r.FfdVersion = _kkt.FfdVersionKkm;
                _sales[r.CommandId] = r;
                return null;
            }) };
        }

        public BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
        {
            return Run(new BaseFiscalRegisterResult(), r =>
            {
                if (!_documents.TryGetValue(number, out var text))
                    return $"Документ №{number} не найден в ФН";
                Raise("КОПИЯ".AlignText(eAlignType.Center, LineLength) + Environment.NewLine + text, true);
                return null;
            });
        }

        public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
        {
            return Run(new BaseFiscalRegisterResult(), r =>
            {
                if (printInfo == null || !printInfo.Any())
                    return "Нет данных для печати";
                if (printInfo.Any(p => string.IsNullOrEmpty(p.Content) && !p.Cut))
                    return "Не передан текст для печати";
                var builder = new ReceiptBuilder(LineLength);
                foreach (var item in printInfo)
                {
                    if (item.PrintType == ePrintType.Barcode)
                        builder.AppendLine($"[{item.BarcodeType}: {item.Content}]", item.Align);
                    else if (item.WrapType == eWrapType.NoWrap)
                        builder.AppendLineWithoutFormatting(item.Content);
                    else if (!string.IsNullOrEmpty(item.Content))
                        foreach (var line in item.Content.WrapStringByLines(LineLength, item.WrapType))
                            builder.AppendLine(line, item.Align);
                    if (item.Cut)
                        builder.AppendDashesLine();
                }
                Raise(builder.Receipt, true);
                return null;
            });
        }

        public BaseFiscalRegisterResult OpenCashDrawer() => Run(new BaseFiscalRegisterResult(), r => null);

        public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
        {
            return Run(new BaseFiscalRegisterResult(), r =>
            {
                if (_shiftState != eShiftState.Closed)
                    return "Нельзя изменить дату и время ККТ при открытой смене";
                _clockOffset = dateTime - DateTime.Now;
                r.DateTimeKkm = Now;
                return null;
            });
        }

        public OfdExchangeStatusResult ReportOfdExchangeStatus()
        {
            return Run(new OfdExchangeStatusResult(), r =>
            {
                FiscalDocument(r, "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", true, b =>
                {
                    b.AppendLine("НЕПЕРЕДАННЫХ ФД", _unsentCount.ToString());
                    b.AppendLine("ФД НЕ ПЕРЕДАНЫ С", (_unsentFrom ?? Now).ToString("dd.MM.yy HH:mm"));
                });
                r.FdUnsendCount = _unsentCount;
                r.FdUnsendFirstNumber = _fdNumber - _unsentCount + 1;
                r.FdUnsendFirstAt = _unsentFrom;
                return null;
            });
        }

        public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
        {
            return Run(new MarkValidationResult(), r =>
            {
                foreach (var code in markingCodes ?? new List<string>())
                    r.ValidationResultDictionary[code] = eMarkingCodeOnlineValidationResult.Ignored;
                return null;
            });
        }

        public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
        {
            var result = new BaseDeviceResult();
            if (registrationInfo?.Device == null || registrationInfo.Parameters == null)
                result.Error = "Не переданы данные регистрации";
            else if (Helpers.CheckRegistrationInfo(registrationInfo, GetFullInformation(), out var error))
                result.Error = CheckRegistrationState(registrationInfo);
            else
                result.Error = error;
            return result;
        }

        public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
        {
            var check = PreRegistrationChecks(registrationInfo);
            if (!check.Success)
                return Run(new FiscalRegisterDocumentResult(), r => check.Error);
            return Run(new FiscalRegisterDocumentResult(), r =>
            {
                var parameters = registrationInfo.Parameters;
                _kkt.RegNumber = registrationInfo.Device.RegistrationNumber;
                _kkt.CompanyName = parameters.CompanyName;
                _kkt.CompanyInn = parameters.CompanyInn;
                _kkt.InstallAdress = parameters.InstallAddress;
                _kkt.InstallPlace = parameters.InstallPlace;
                _kkt.OfdEmailSender = parameters.EmailSender;
                _kkt.TaxationType = parameters.TaxationTypes?.TaxationTypesArrayToFlags() ?? _kkt.TaxationType;
                _kkt.AgentSign = parameters.Agents ?? _kkt.AgentSign;
                _kkt.FfdVersionKkm = parameters.FfdVersion ?? _kkt.FfdVersionKkm;
                _kkt.OfdName = registrationInfo.OFD?.Name;
                _kkt.OfdInn = registrationInfo.OFD?.Inn;
                _kkt.OfdServer = registrationInfo.OFD?.Server;
                _kkt.OfdPort = registrationInfo.OFD?.Port.ToString();
                FiscalDocument(r, registrationInfo.Type == RegistrationType.Registration ? "ОТЧЕТ О РЕГИСТРАЦИИ" : "ОТЧЕТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ", registrationInfo.Print, b =>
                {
                    b.AppendLine(registrationInfo.Type.GetDescription());
                    b.AppendLine("ОФД", _kkt.OfdName);
                    b.AppendLine("ИНН ОФД", _kkt.OfdInn);
                    b.AppendLine("ФФД", _kkt.FfdVersionKkm);
                    AppendCashier(b, registrationInfo.Cashier?.Name, registrationInfo.Cashier?.Vatin);
                });
                return null;
            });
        }

        public DeviceResult<eFiscalStatus?> GetFnState()
        {
            var result = new DeviceResult<eFiscalStatus?>();
            if (!IsInitialized)
                result.Error = NOT_INITIALIZED_ERROR;
            else
                result.Value = string.IsNullOrEmpty(_kkt.RegNumber) ? eFiscalStatus.ReadyForFiscalization : eFiscalStatus.FiscalMode;
            return result;
        }

        public BaseDeviceResult ResetSettings()
        {
            var result = new BaseDeviceResult();
            lock (_lock)
            {
                if (!IsInitialized)
                    result.Error = NOT_INITIALIZED_ERROR;
                else if (_shiftState != eShiftState.Closed)
                    result.Error = "Нельзя сбросить настройки ККТ при открытой смене";
                else
                    _clockOffset = TimeSpan.Zero;
            }
            return result;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Выполнить операцию под блокировкой: операция возвращает текст ошибки или null,
        /// результат дополняется сведениями о ККТ
        /// </summary>
        private T Run<T>(T result, Func<T, string> operation) where T : BaseFiscalRegisterResult
        {
            lock (_lock)
            {
                var error = IsInitialized ? operation(result) : NOT_INITIALIZED_ERROR;
                if (string.IsNullOrEmpty(error))
                {
                    FillDeviceInfo(result);
                    return result;
                }
                m_Logger.Warn($"{typeof(T).Name}: {error}");
                result.Error = error;
                ReceipPrinted?.Invoke(this, new EmulatorEventArgs { Print = false, Error = error });
                return result;
            }
        }

        private void FillDeviceInfo(BaseFiscalRegisterResult result)
        {
            result.Kkm = ModelName;
            result.ModelName = ModelName;
            result.SerialNumber = _kkt.SerialNumber;
            result.RegNumber = _kkt.RegNumber;
            result.FnNumber = _kkt.FnNumber;
            result.FnEnd = _kkt.FnEndAt;
            result.CompanyInn = _kkt.CompanyInn;
            result.InstallAdress = _kkt.InstallAdress;
            result.OfdInn = _kkt.OfdInn;
            result.OfdName = _kkt.OfdName;
            result.FfdVersion = _kkt.FfdVersionKkm;
            result.DriverVersion = SoftwareVersion;
            result.FirmwareVersion = SoftwareVersion;
            result.CashBalance = _cashBalance;
            result.LineLength = (uint)LineLength;
            result.DateTimeKkm = Now;
            result.DateTimeSystem = DateTime.Now;
        }

        private eShiftState CurrentShiftState()
        {
            return _shiftState == eShiftState.Opened && Now - _shiftOpenedAt > TimeSpan.FromHours(24) ? eShiftState.Expired : _shiftState;
        }

        /// <summary>
        /// Проверка расхождения часов ККТ и ПК (с автоустановкой времени ККТ) по настройкам команды
        /// </summary>
        private bool HasTimeDifference(CheckTimeDifferenceInfo checkTimeDifferenceInfo, out string error)
        {
            return Helpers.HasDatetimeDifference(() => Now, (DateTime dateTime, out string setError) =>
            {
                _clockOffset = dateTime - DateTime.Now;
                setError = null;
                return true;
            }, checkTimeDifferenceInfo, out error, null, true);
        }

        private string CheckShiftOpened()
        {
            var state = CurrentShiftState();
            return state == eShiftState.Closed ? "Смена закрыта. Откройте смену"
                : state == eShiftState.Expired ? "Смена превысила 24 часа. Закройте смену" : null;
        }

        private string CheckRegistrationState(FiscalizationForm form)
        {
            if (_shiftState != eShiftState.Closed)
                return "Смена открыта. Закройте смену перед регистрацией";
            var registered = !string.IsNullOrEmpty(_kkt.RegNumber);
            if (form.Type == RegistrationType.Registration && registered)
                return "ККТ уже зарегистрирована";
            return form.Type != RegistrationType.Registration && !registered ? "ККТ не зарегистрирована" : null;
        }

        private BaseFiscalRegisterResult CashInOut(decimal sum, string cashierName, string cashierInn, bool income)
        {
            return Run(new BaseFiscalRegisterResult(), r =>
            {
                if (sum <= 0)
                    return "Сумма должна быть больше нуля";
                var shiftError = CheckShiftOpened();
                if (shiftError != null)
                    return shiftError;
                if (!income && sum > _cashBalance)
                    return $"Недостаточно наличных в денежном ящике ({_cashBalance:0.00}) для изъятия {sum:0.00}";
                _cashBalance += income ? sum : -sum;
                var total = income ? _shift.CashIncome : _shift.CashOutcome;
                total.Count = (total.Count ?? 0) + 1;
                total.Sum = (total.Sum ?? 0) + sum;
                Print(income ? "ВНЕСЕНИЕ" : "ВЫПЛАТА", true, b =>
                {
                    b.AppendLine("СУММА", $"={sum:0.00}");
                    b.AppendLine("НАЛИЧНЫХ В КАССЕ", $"={_cashBalance:0.00}");
                    AppendCashier(b, cashierName, cashierInn);
                });
                return null;
            });
        }

        /// <summary>
        /// Сформировать фискальный документ: новый номер ФД, фискальный признак, запись в архив ФН
        /// </summary>
        private void FiscalDocument(FiscalRegisterDocumentResult result, string title, bool print, Action<ReceiptBuilder> body)
        {
            result.FdNumber = ++_fdNumber;
            result.FdDate = Now;
            result.FiscalSign = _random.Next(100000000, int.MaxValue).ToString();
            result.ShiftNumber = _shiftNumber;
            if (_unsentCount++ == 0)
                _unsentFrom = result.FdDate;
            _documents[_fdNumber] = Print(title, print, b =>
            {
                body(b);
                b.AppendDashesLine();
                b.AppendLine("СМЕНА №", _shiftNumber.ToString());
                b.AppendLine("ФД №", _fdNumber.ToString());
                b.AppendLine("ФП", result.FiscalSign);
                b.AppendLine("ФН №", _kkt.FnNumber);
                b.AppendLine("РН ККТ", _kkt.RegNumber);
            });
        }

        private string Print(string title, bool print, Action<ReceiptBuilder> body)
        {
            var builder = new ReceiptBuilder(LineLength);
            builder.AppendLine(_kkt.CompanyName, eAlignType.Center);
            builder.AppendLine(_kkt.InstallAdress, eAlignType.Center);
            builder.AppendLine("ИНН", _kkt.CompanyInn);
            builder.AppendLine(Now.ToString("dd.MM.yy HH:mm"), eAlignType.Right);
            builder.AppendLine(title, eAlignType.Center);
            body(builder);
            Raise(builder.Receipt, print);
            return builder.Receipt;
        }

        private void Raise(string text, bool print)
        {
            m_Logger.Debug("Печать эмулятора ФР:" + Environment.NewLine + text);
            ReceipPrinted?.Invoke(this, new EmulatorEventArgs { Data = text, Print = print });
        }

        private void AppendTotals(ReceiptBuilder builder)
        {
            var shift = _shift ?? new ShiftOperations();
            void Line(string name, ShiftOperationItemBase item) => builder.AppendLine(name, $"{item?.Count ?? 0} / ={item?.Sum ?? 0:0.00}", false);
            Line("ВНЕСЕНИЙ", shift.CashIncome);
            Line("ВЫПЛАТ", shift.CashOutcome);
            Line("ПРИХОД", shift.ReceiptSell);
            Line("ВОЗВРАТ ПРИХОДА", shift.ReceiptReturnSell);
            Line("РАСХОД", shift.ReceiptBuy);
            Line("ВОЗВРАТ РАСХОДА", shift.ReceiptReturnBuy);
            Line("КОРРЕКЦИЙ", shift.ReceiptCorrections);
            builder.AppendLine("НАЛИЧНЫХ В КАССЕ", $"={_cashBalance:0.00}");
        }

        private static void AppendCashier(ReceiptBuilder builder, string name, string inn)
        {
            builder.AppendLine("КАССИР", name);
            builder.AppendLine("ИНН КАССИРА", inn);
        }

        private static string ReceiptTypeName(eReceiptType type)
        {
            switch (type)
            {
                case eReceiptType.SELL: return "ПРИХОД";
                case eReceiptType.SELL_RETURN: return "ВОЗВРАТ ПРИХОДА";
                case eReceiptType.BUY: return "РАСХОД";
                case eReceiptType.BUY_RETURN: return "ВОЗВРАТ РАСХОДА";
                case eReceiptType.SELL_CORRECTION: return "КОРРЕКЦИЯ ПРИХОДА";
                default: return "КОРРЕКЦИЯ РАСХОДА";
            }
        }

        #endregion
    }
}
