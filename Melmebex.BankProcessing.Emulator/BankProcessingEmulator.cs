/*
 * Emulates a bank card terminal whose every outcome is driven by the TransactionAction in the
 * emulator settings that Init parses from JSON. Sale, Cancel, Refund and AcquiringReport each
 * build a BankTransactionInfo through TransactionInfo, which fills random card data, a response
 * code and a slip from GenerateSlip, and then raise an event synchronously on the caller's thread.
 * Payment operations go out through OperationChanged and reports through ReconciliationFinish, and
 * the argument order picks between the two PublishOperationChangedEvent overloads. Ping and
 * DoCheck derive the device State from the same action. The _receiptNumber counter is the only
 * state changed per operation.
 */
using System;
using System.Threading;
using NLog;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Enums.Devices.Emulator;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Devices.Interfaces;

namespace Melmebex.BankProcessing.Emulator
{
  /// <summary>
  /// Every method reads Settings.EmulatorSettings through null-checked chains, so a missing
  /// emulator section falls back to the failure paths rather than throwing.
  /// </summary>
  public class BankProcessingEmulator : GenericDevice<IBankProcessing>, IBankProcessing
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public override eDeviceType Type
    {
      get { return eDeviceType.BankProcessing; }
    }

    public override eConnectionType ConnectionType
    {
      get { return eConnectionType.EMULATOR; }
    }

    /// <summary>
    /// Starts as an empty BankProcessingSettings and is replaced only when Init parses non-empty
    /// JSON without an exception.
    /// </summary>
    public BankProcessingSettings Settings
    {
      get { return _settings; }
      private set { _settings = value; }
    }

    public bool InProgress
    {
      get { return _inProgress; }
    }

    public override string Name
    {
      get
      {
        {
          return "Банковский процессинг Эмулятор";
        }
      }
    }
    /// <summary>
    /// Raised by Sale, Cancel and Refund, including their early rejection of non-positive amounts.
    /// </summary>
    public event EventHandler<BankProcessingEventArgs> OperationChanged;
    /// <summary>
    /// Raised only by AcquiringReport.
    /// </summary>
    public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;
    
    private BankProcessingSettings _settings = new BankProcessingSettings();
    /// <summary>
    /// Per-instance counter with no locking. TransactionInfo increments it before use and only for
    /// OperationKind.Success, so the first approved sale gets 1 and other kinds report 0.
    /// </summary>
    private int _receiptNumber;
    private readonly bool _inProgress;

    public BankProcessingEmulator()
    {
      Logger.Debug(LogTexts.BankProcEmulatorCreated);
    }

    /// <summary>
    /// With empty settings or a parse exception, Init sets State to Connection, leaves
    /// IsInitialized unchanged and returns Result false. Settings keeps its previous value in both
    /// cases.
    /// </summary>
    public override PollDeviceInfo Init(bool startPeriodicPing = true, string settings = null)
    {
      Logger.Debug(String.Format(LogTexts.BankProcEmulatorInitStarted, startPeriodicPing,
        string.IsNullOrEmpty(settings) ? string.Empty : LogTexts.BankProcEmulatorInitStartedSettings +
                                                        settings));
      try
      {
        if (!string.IsNullOrEmpty(settings))
          Settings = settings.JsonToObject<BankProcessingSettings>(false, false, false);
        else
        {
          State = eDeviceStatus.Connection;
          Logger.Warn(StringTable.LookupString(12607));
          return new PollDeviceInfo { Result = false };
        }

        IsInitialized = true;
        return new PollDeviceInfo { Result = true };
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, LogTexts.BankProcEmulatorInitError);
        State = eDeviceStatus.Connection;
        return new PollDeviceInfo { Result = false};
      }
    }

    /// <summary>
    /// A forced ping sets Busy and then blocks the calling thread for 500 ms before it evaluates,
    /// so it simulates terminal latency. Result is true only when the configured action is Success.
    /// </summary>
    public override PollDeviceInfo Ping(bool forced)
    {
      Logger.Debug(LogTexts.BankProcEmulatorPing + (forced ? LogTexts.BankProcEmulatorPingForced : string.Empty));

      if (forced)
      {
        State = eDeviceStatus.Busy;
        Thread.Sleep(500);
      }

      // A null Settings or EmulatorSettings yields a null action, and a null nullable never equals
      // Success, so the result is false.
      bool result = Settings != null &&
          (Settings.EmulatorSettings == null
            ? (eBankProcessingEmulatorAction?)null
            : Settings.EmulatorSettings.TransactionAction) ==
            eBankProcessingEmulatorAction.Success;

      State = result ? eDeviceStatus.Ok : eDeviceStatus.Connection;

      Logger.Debug(LogTexts.BankProcEmulatorPingResult + (result ? LogTexts.BankProcEmulatorPingResultOk : LogTexts.BankProcEmulatorPingResultError));

      // Error is filled even on success, with the text that the string overload of
      // TransactionActionConvert returns for Success.
      return new PollDeviceInfo
      {
        Error = TransactionActionConvert(Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction),
        Result = result
      };
    }

    /// <summary>
    /// Amounts arrive in minor units, and TransactionInfo divides them by 100, so an Amount of
    /// 12345 appears as 123.45.
    /// </summary>
    public void Sale(CardPayInfo cardPayInfo)
    {
      Logger.Debug(string.Format(LogTexts.BankProcEmulatorSale, cardPayInfo));

      // A zero or negative amount is rejected with SaleFail before the settings are read, so no
      // receipt number is consumed.
      if (cardPayInfo.Amount <= 0)
      {
        Logger.Warn(LogTexts.BankProcEmulatorSaleSuccessWarn);
        BankTransactionInfo failData = new BankTransactionInfo()
        {
          Error = LogTexts.BankProcEmulatorSaleError
        };

        PublishOperationChangedEvent(eBankProcessingOperationEvents.SaleFail, failData, cardPayInfo.CommandId);
        return;
      }

      // The report flag is false, so Success maps to SaleOK, NoAnswer to Timeout and anything else
      // to SaleFail.
      eBankProcessingOperationEvents response = TransactionActionConvert(Settings == null ? null
        : Settings.EmulatorSettings == null ? null
        : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction, false);

      // Only the Sale pay type produces OperationKind.Success and advances the receipt counter.
      // Every other type is built as Service with receipt number 0.
      var data = TransactionInfo(cardPayInfo.Type == ePosPayType.Sale
        ? OperationKind.Success
        : OperationKind.Service,
        cardPayInfo.Amount);

      PublishOperationChangedEvent(response, data, cardPayInfo.CommandId);
    }

    /// <summary>
    /// Uses the same flow as Sale, except that the RRN and authorization code from the request are
    /// echoed into the result. When either one is null, TransactionInfo generates a random value.
    /// </summary>
    public void Cancel(CancelCardPayInfo cancelCardPayInfo)
    {
      Logger.Debug(string.Format(LogTexts.BankProcEmulatorCancel, cancelCardPayInfo));

      if (cancelCardPayInfo.Amount <= 0)
      {
        Logger.Warn(LogTexts.BankProcEmulatorCancelSuccessWarn);
        BankTransactionInfo failData = new BankTransactionInfo()
        {
          Error = LogTexts.BankProcEmulatorCancelError
        };

        // The rejection of a non-positive amount uses the same SaleFail event as Sale.
        PublishOperationChangedEvent(eBankProcessingOperationEvents.SaleFail, failData, cancelCardPayInfo.CommandId);
        return;
      }

      eBankProcessingOperationEvents result = TransactionActionConvert(Settings == null ? null
        : Settings.EmulatorSettings == null ? null
        : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction, false);

      var data = TransactionInfo(OperationKind.Cancel,
        cancelCardPayInfo.Amount,
        cancelCardPayInfo.RRN,
        cancelCardPayInfo.AuthorizationCode);

      PublishOperationChangedEvent(result, data, cancelCardPayInfo.CommandId);
    }

    /// <summary>
    /// The Sale pay type maps to Refund and any other type to RefundService. Both kinds keep
    /// receipt number 0.
    /// </summary>
    public void Refund(CancelCardPayInfo refundCardPayInfo)
    {
      Logger.Debug(string.Format(LogTexts.BankProcEmulatorRefund, refundCardPayInfo));

      if (refundCardPayInfo.Amount <= 0)
      {
        Logger.Warn(LogTexts.BankProcEmulatorRefundSuccessWarn);
        BankTransactionInfo failData = new BankTransactionInfo()
        {
          Error = LogTexts.BankProcEmulatorRefundError
        };

        PublishOperationChangedEvent(eBankProcessingOperationEvents.SaleFail, failData, refundCardPayInfo.CommandId);
        return;
      }

      eBankProcessingOperationEvents response = TransactionActionConvert(Settings == null ? null
        : Settings.EmulatorSettings == null ? null
        : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction, false);

      var data = TransactionInfo(refundCardPayInfo.Type == ePosPayType.Sale
        ? OperationKind.Refund
        : OperationKind.RefundService,
        refundCardPayInfo.Amount,
        refundCardPayInfo.RRN,
        refundCardPayInfo.AuthorizationCode);

      PublishOperationChangedEvent(response, data, refundCardPayInfo.CommandId);
    }

    /// <summary>
    /// The report flag is true, so a Success action yields ReconciliationOK. Any report type other
    /// than Short or Detail is built as ReportFull.
    /// </summary>
    public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Short, Guid? commandId = null)
    {
      Logger.Debug(String.Format(LogTexts.BankProcEmulatorReport, type, commandId.HasValue ? String.Format(LogTexts.BankProcEmulatorReportCommand, commandId.Value) : ""));

      var operationResult = TransactionActionConvert(Settings == null ? null
        : Settings.EmulatorSettings == null ? null
        : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction, true);

      BankTransactionInfo data;
      if (type == eAcquiringReportType.Short)
        data = TransactionInfo(OperationKind.Report);
      else
        data = TransactionInfo(type == eAcquiringReportType.Detail
          ? OperationKind.ReportDetail
          : OperationKind.ReportFull);

      // The data-first argument order selects the overload that raises ReconciliationFinish
      // instead of OperationChanged.
      PublishOperationChangedEvent(data, operationResult, commandId);
    }

    /// <summary>
    /// Calls Ping with forced set to false, so the periodic check has no 500 ms delay. Ping has
    /// already set State, and this line assigns the same value again.
    /// </summary>
    protected override void DoCheck()
    {
      Logger.Trace(LogTexts.BankProcEmulatorDoCheck);
      State = Ping(false).Result ? eDeviceStatus.Ok : eDeviceStatus.Connection;
    }

    /// <summary>
    /// The handler is copied to a local first, so an unsubscribe between the null check and the
    /// call cannot cause a null invocation.
    /// </summary>
    private void PublishOperationChangedEvent(eBankProcessingOperationEvents e, BankTransactionInfo data = null, Guid? commandId = null)
    {
      Logger.Debug(string.Format(LogTexts.BankProcEmulatorPublishOperationChanged, e, data, commandId.HasValue ? string.Format(LogTexts.BankProcEmulatorPublishOperationChangedCommand, commandId.Value) : ""));
      var handler = OperationChanged;
      if (handler != null)
        handler(this, new BankProcessingEventArgs(e, data, commandId));
    }

    /// <summary>
    /// Does nothing beyond logging when nobody is subscribed to ReconciliationFinish.
    /// </summary>
    private void PublishOperationChangedEvent(BankTransactionInfo result, eBankProcessingOperationEvents e, Guid? commandId = null)
    {
      Logger.Debug(string.Format(StringTable.LookupString(13160), result, e, commandId.HasValue ? string.Format(StringTable.LookupString(12972), commandId.Value) : ""));
      var handler = ReconciliationFinish;
      if (handler == null)
        return;
      handler(this, new BankProcessingEventArgs(e, result, commandId));
    }

    /// <summary>
    /// Gives the human-readable response text. A null action and any value not listed both fall
    /// back to BankProcEmulatorConvert.
    /// </summary>
    private string TransactionActionConvert(eBankProcessingEmulatorAction? e)
    {
      if (!e.HasValue)
        return LogTexts.BankProcEmulatorConvert;

      switch (e.GetValueOrDefault())
      {
        case eBankProcessingEmulatorAction.NoAnswer:
          return LogTexts.BankProcEmulatorConvert1;
        case eBankProcessingEmulatorAction.Success:
          return LogTexts.BankProcEmulatorConvert2;
        case eBankProcessingEmulatorAction.ConnectionError:
          return LogTexts.BankProcEmulatorConvert3;
      }
      return LogTexts.BankProcEmulatorConvert;
    }

    /// <summary>
    /// Null, ConnectionError and unlisted actions all give SaleFail, even for reports. NoAnswer
    /// gives Timeout whatever the report flag says.
    /// </summary>
    private eBankProcessingOperationEvents TransactionActionConvert(eBankProcessingEmulatorAction? e, bool report = false)
    {
      if (!e.HasValue)
        return eBankProcessingOperationEvents.SaleFail;
      switch (e.GetValueOrDefault())
      {
        case eBankProcessingEmulatorAction.NoAnswer:
          return eBankProcessingOperationEvents.Timeout;
        case eBankProcessingEmulatorAction.Success:
          if (report)
          {
            return eBankProcessingOperationEvents.ReconciliationOK;
          }
          return eBankProcessingOperationEvents.SaleOK;
        case eBankProcessingEmulatorAction.ConnectionError:
          return eBankProcessingOperationEvents.SaleFail;
      }
      return eBankProcessingOperationEvents.SaleFail;
    }

    /// <summary>
    /// A null amount, as reports pass, becomes 0. Report kinds get a null CardNo and RRN, and other
    /// kinds get a masked card made of two random four-digit groups. ResponseCode is "00" only when
    /// the action is Success and "51" otherwise. The card expiry is one year from now in MM/yy
    /// format.
    /// </summary>
    private BankTransactionInfo TransactionInfo(OperationKind e, int? amount = default(int?), string rrn = null, string authCode = null)
    {
      var result = new BankTransactionInfo
      {
        Amount = amount.HasValue ? (decimal)amount.Value / 100 : decimal.Zero,
        AuthCode = authCode ?? Helpers.RandomNumericString(6),
        CardNo = e == OperationKind.Report || e == OperationKind.ReportFull || e == OperationKind.ReportDetail ? null
          : string.Format("{0} **** **** {1}", Helpers.RandomNumericString(4), Helpers.RandomNumericString(4)),
        CardValidThru = DateTime.Now.AddYears(1).ToString("MM/yy"),
        DateTime = DateTime.Now,
        ResponseCode = Settings != null && (Settings.EmulatorSettings == null
            ? (eBankProcessingEmulatorAction?)null
            : Settings.EmulatorSettings.TransactionAction) == eBankProcessingEmulatorAction.Success ?
            "00" : "51",
        TerminalNo = Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.Terminal,
        ResponseText = TransactionActionConvert(Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : (eBankProcessingEmulatorAction?)Settings.EmulatorSettings.TransactionAction),
        MerchantCode = Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.Merchant,
        ReceiptNumber = e == OperationKind.Success ? ++_receiptNumber : 0,
        RRN = (e == OperationKind.Report || e == OperationKind.ReportFull || e == OperationKind.ReportDetail) ? null :
          rrn ?? Helpers.RandomNumericString(14),
      };
      // A consumer can test Error for failure, because it holds the response text whenever the
      // code is not "00".
      if (result.ResponseCode != "00")
        result.Error = result.ResponseText;
      // The slip is generated last because GenerateSlip reads the fields that were just filled,
      // such as CardNo, RRN and ReceiptNumber.
      result.Slip = GenerateSlip(e, result);
      return result;
    }

    /// <summary>
    /// Builds a text slip as a header of organization, INN, terminal and merchant, then a title,
    /// then a body that depends on whether the kind is a report and whether it succeeded.
    /// </summary>
    private string GenerateSlip(OperationKind e, BankTransactionInfo transactionInfo)
    {
      var stub = Settings?.EmulatorSettings;

      // The line width falls back to 32 characters when there are no emulator settings.
      int lineLength = stub != null ? (int)stub.LineLength : 32;
      var receiptBuilder = new ReceiptBuilder(lineLength);

      receiptBuilder.AppendLine(transactionInfo.DateTime.ToString(StringTable.LookupString(12834)), eAlignType.Center);

      receiptBuilder.AppendLine(
          "Организация:", Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.Organization, true);

      receiptBuilder.AppendLine("ИНН:", Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.INN, true);

      receiptBuilder.AppendLine("Терминал:", Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.Terminal, true);

      receiptBuilder.AppendLine("Точка:", Settings == null ? null
          : Settings.EmulatorSettings == null ? null
          : Settings.EmulatorSettings.Merchant, true);

      receiptBuilder.AppendDashesLine();

      receiptBuilder.AppendLine(GeneratePrefix(e), eAlignType.Center);

      // Non-report kinds always print the full card, amount, response, code, RRN and receipt
      // block, even when the response code shows failure.
      if (!(e == OperationKind.Report || e == OperationKind.ReportFull || e == OperationKind.ReportDetail))
      {
        receiptBuilder.AppendLine(StringTable.LookupString(13717), StringTable.LookupString(13793), true);

        receiptBuilder.AppendLine("Карта:", transactionInfo.CardNo, true);

        receiptBuilder.AppendLine("Сумма:", transactionInfo.Amount.ToString(), true);

        receiptBuilder.AppendDashesLine();

        receiptBuilder.AppendLine("Ответ:", transactionInfo.ResponseText, true);

        receiptBuilder.AppendLine("Код:", transactionInfo.AuthCode, true);

        receiptBuilder.AppendLine("RRN:", transactionInfo.RRN, true);

        receiptBuilder.AppendLine("Чек:", transactionInfo.ReceiptNumber.ToString(), true);
      }
      else if (transactionInfo.ResponseCode == "00")
      {
        if (e == OperationKind.Report)
        {
          receiptBuilder.AppendDashesLine();

          receiptBuilder.AppendLine("Детали не сохраняются", eAlignType.Left);

          receiptBuilder.AppendLine("Ответ:", StringTable.LookupString(12893), true);
        }
        else
          receiptBuilder.AppendLine("Ответ:", StringTable.LookupString(13753), true);
      }
      else
        receiptBuilder.AppendLine("Ответ:", transactionInfo.ResponseText, true);

      return receiptBuilder.Receipt;
    }

    /// <summary>
    /// Supplies the centred title line of the slip. The ReportDetail title contains an embedded
    /// newline, and unknown kinds give an empty title.
    /// </summary>
    private string GeneratePrefix(OperationKind e)
    {
      switch (e)
      {
        case OperationKind.Success:
          return "Транзакция одобрена";
        case OperationKind.Service:
          return "Служебная";
        case OperationKind.Cancel:
          return StringTable.LookupString(13692);
        case OperationKind.Refund:
          return "Возврат";
        case OperationKind.RefundService:
          return StringTable.LookupString(13654);
        case OperationKind.Report:
          return "Скользящий отчет";
        case OperationKind.ReportDetail:
          return "Скользящий отчет \nдетально ";
        case OperationKind.ReportFull:
          return "Суточный отчет";
        default:
          return "";
      }
    }
  }
}
