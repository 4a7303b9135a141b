/*
 * Drives a card payment terminal through native procedures loaded by NativeLoader. ExecuteCommand
 * turns each request into a payment, an annulation or refund, a day-end report or a readiness
 * check. Every non-cancel request first takes a one-slot semaphore. Payments, slip payments and
 * reports then run on pool tasks that call the native code under a shared lock, copy the answer
 * structure back from unmanaged memory, build a slip and raise ProcessingEvent or
 * TransactionEvent. SetTerminalState ends each of these paths by releasing the semaphore and
 * clearing IsSessionOpen, which lets the next ExecuteCommand proceed. HandleCallback turns native
 * callback messages into card and display events, and Dispose shuts the native side down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Melmebex.BankProcessing.Sberbank;
using Melmebex.BankProcessing.Sberbank.External;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;

/// <summary>
/// Holds per-terminal state: the response file path, the latest cancel source, the operation gate
/// and the last display length. Dispose must be called so the native procedures are shut down and
/// unloaded.
/// </summary>
internal class SberbankPaymentClient : IDisposable
{
    /// <summary>
    /// One logger shared by all instances, set in the static constructor.
    /// </summary>
    private static readonly Logger mCurrentLogger;
    /// <summary>
    /// Upper bound of 180000 ms that the watchdogs in StartPayment and StartSlipPayment wait for
    /// the worker task before requesting cancellation.
    /// </summary>
    private static readonly int mOperationStartTimeoutMsec;
    /// <summary>
    /// Time of 30000 ms that ReadTerminalNumber waits for the native read before giving up with an
    /// empty result.
    /// </summary>
    private static readonly int mOperationCheckTimeoutMsec;
    /// <summary>
    /// Length threshold. A slip text longer than 100 characters counts as a complete slip, both
    /// after reading the native Check pointer and in BuildSlip, which then returns it as is instead
    /// of reading the response file or composing a receipt.
    /// </summary>
    private int mStateProcedureMaxStringLength = 100;
    /// <summary>
    /// Plain object used as a monitor with lock, not a Semaphore. It keeps ExecutePayment,
    /// ExecuteSlipPayment and ExecuteReport from calling the native library at the same time, even
    /// if their tasks overlap.
    /// </summary>
    private readonly object mOperationIsRunningSemaphore = new object();
    /// <summary>
    /// Cancellation source of the most recent asynchronous operation. Each Start method replaces
    /// it, CancelOperation and the watchdogs cancel it, and the Execute methods poll it after the
    /// native call returns.
    /// </summary>
    private CancellationTokenSource mTaskCanceler;
    /// <summary>
    /// Binary gate with initial and maximum count 1. ExecuteCommand takes it before any non-cancel
    /// operation and SetTerminalState gives it back, usually from another thread; a Semaphore
    /// allows this because it has no thread affinity.
    /// </summary>
    private Semaphore mOperationIsFinishedToken;
    /// <summary>
    /// Path passed to the constructor. Its directory holds the response file and is checked again
    /// in BuildSlip before reading.
    /// </summary>
    private string mConnectionString;
    /// <summary>
    /// Full path of the response file, in the same directory as mConnectionString. It is deleted
    /// before each operation and read by BuildSlip afterwards.
    /// </summary>
    private readonly string mPathToTheResponseFile;
    private string mPinpadNumber;
    /// <summary>
    /// Backing field of RetryCount. It is incremented once on each failed operation path and is
    /// never reset in this class.
    /// </summary>
    private ulong mTrnIdent;
    /// <summary>
    /// Backing field of IsSessionOpen, set by ExecuteCommand and ReadTerminalNumber and cleared by
    /// SetTerminalState.
    /// </summary>
    private bool mWaitTerminalReadyState;
    /// <summary>
    /// Command of the latest ExecuteCommand call; this class only writes it and logs it.
    /// </summary>
    private eCommandType mLastCommandType;
    /// <summary>
    /// Length of the last display text seen in a type 2 callback. It is compared with the next one
    /// to decide whether lines were added or removed, and a type 4 callback resets it to 0.
    /// </summary>
    private int mDisplayTextLength;

    #region "Constructors\Destructors"

    /// <summary>
    /// Runs once per type, before any instance exists, so every constructor can already log and the
    /// timeouts are fixed for all instances.
    /// </summary>
    static SberbankPaymentClient()
    {
        mCurrentLogger = LogManager.GetCurrentClassLogger();
        mOperationStartTimeoutMsec = 180000;
        mOperationCheckTimeoutMsec = 30000;
    }

    /// <summary>
    ///     Конструктор для создания нового объекта типа SberbankPaymentClient
    /// </summary>
    /// <param name="aConnectionString">строка соединения</param>
    public SberbankPaymentClient(string aConnectionString)
    {
        try
        {
            mCurrentLogger.Debug("SberbankProcessing..ctor:" + aConnectionString);
            // The response file sits next to the path in the connection string, so a value of
            // dir\file gives dir combined with ANSWER_FILE_NAME. A bare file name yields an empty
            // directory, and the response file then resolves relative to the current directory.
            string directory = Path.GetDirectoryName(aConnectionString);
            mPathToTheResponseFile = Path.Combine(directory, Literals.ANSWER_FILE_NAME);
            mConnectionString = aConnectionString;
            // Native entry points must be loaded before any NativeLoader procedure is used. The
            // gate is created free (count 1), so the first ExecuteCommand does not block.
            NativeLoader.LoadNativeProcs(aConnectionString);
            mOperationIsFinishedToken = new Semaphore(1, 1);
        }
        catch (Exception ex)
        {
            // The failure is logged and rethrown unchanged, so the caller sees the original
            // exception and never receives a half-built instance.
            mCurrentLogger.Warn(ex, NLogHelper.CreateHeaderMessage());
            throw;
        }
    }

    #endregion //"Constructors\Destructors"

    #region "Events"

    /// <summary>
    /// Raised by the NotifyAboutOperation overload that takes the event type first. It carries
    /// payment and slip-payment results and the card and display notifications from HandleCallback.
    /// </summary>
    public event EventHandler<BankProcessingEventArgs> ProcessingEvent;

    /// <summary>
    /// Raised by the NotifyAboutOperation overload that takes the info first, which only
    /// ExecuteReport uses, so it carries day-end report results.
    /// </summary>
    public event EventHandler<BankProcessingEventArgs> TransactionEvent;

    #endregion //"Events"

    /// <summary>
    /// Set only by UpdateTerminalNumber, so it is null until that is first called and empty when
    /// the native read fails or times out. Receipts and TerminalNo use it, with null turned into an
    /// empty string.
    /// </summary>
    public string TerminalNumber
    {
        get { return mPinpadNumber; }
        private set { mPinpadNumber = value; }
    }

    /// <summary>
    /// Counter of failed operations, kept in mTrnIdent; each failure path raises it by one.
    /// </summary>
    public ulong RetryCount
    {
        get { return mTrnIdent; }
        private set { mTrnIdent = value; }
    }

    /// <summary>
    /// True while an operation holds the gate, or while UpdateTerminalNumber reads the number.
    /// While it is true, ExecuteCommand with aSuppressEvents returns at once.
    /// </summary>
    public bool IsSessionOpen
    {
        get { return mWaitTerminalReadyState; }
        private set { mWaitTerminalReadyState = value; }
    }

    #region "Methods"

    public void UpdateTerminalNumber()
    {
        // Reads synchronously and holds the session flag for the duration, so suppressed commands
        // are skipped meanwhile. It does not take the gate, so it can run next to an operation.
        TerminalNumber = ReadTerminalNumber(true);
    }

    /// <summary>
    ///     Основная функция осуществление вызова операций
    /// </summary>
    /// <param name="aOperationType">Тип операции</param>
    public bool ExecuteCommand(eCommandType aOperationType, bool aSuppressEvents = false, bool aSaveFlagAfterSucessOperaionExec = false,
        int aAmount = 0, string aAuthCode = null, Guid? aOperationNumber = null, eAcquiringReportType? aPrintReportType = null)
    {
        mCurrentLogger.Debug("RunOperation:" + aOperationType + ",aAmount:" + aAmount + ",aAuthCode:" + aAuthCode + ",aSuppressEvents:"
                             + aSuppressEvents + ",mIsSessionOpen:" + IsSessionOpen + ",mLastCommandType:" + mLastCommandType +
                             ",aOperationNumber:" + aOperationNumber +
                             (aPrintReportType.HasValue ? ",aPrintReportType:" + aPrintReportType : ""));
        // A suppressed request during an open session returns true without waiting on the gate or
        // starting anything.
        if (aSuppressEvents && IsSessionOpen)
        {
            return true;
        }

        // Cancel is handled before the gate is taken because the running operation holds the gate
        // until it ends. Waiting here would block until there was nothing left to cancel.
        if (aOperationType == eCommandType.Cancel)
        {
            return CancelOperation();
        }

        // Blocks until the previous operation's SetTerminalState releases the gate. Each started
        // case below reaches SetTerminalState on its success, failure and exception paths.
        mOperationIsFinishedToken.WaitOne();
        IsSessionOpen = true;
        mLastCommandType = aOperationType;
        bool result = false;
        // Removes a response file left from an earlier run, so that BuildSlip only finds a file
        // written during this operation.
        DeleteResponseFile();

        // Payment, Annulation, Refund and DayEnd return true as soon as their task starts, and
        // their outcome arrives later through the events. Init runs synchronously and returns the
        // readiness result. Any other command leaves result false.
        switch (aOperationType)
        {
            case eCommandType.Payment:
                StartPayment(aAmount, aOperationNumber);
                return true;
            case eCommandType.Annulation:
            case eCommandType.Refund:
                // Annulation and Refund share this path. It records the terminal state and builds
                // the slip as Annulation in both cases, so a composed receipt gets the Annulation
                // header for refunds too.
                StartSlipPayment(aAmount, aAuthCode, aOperationNumber);
                return true;
            case eCommandType.DayEnd:
                // A null report type becomes None, which ExecuteReport sends through
                // NativeProcedureH instead of NativeProcedureI.
                StartReport(aPrintReportType ?? eAcquiringReportType.None, aOperationNumber);
                return true;
            case eCommandType.Init:
                result = CheckTerminalReady();
                break;
        }
        return result;
    }

    private void StartPayment(int aAmount, Guid? aOperationNumber = null)
    {
        mCurrentLogger.Debug(string.Format(Literals.PAYMENT_STARTED_FORMAT, aAmount,
            aOperationNumber.HasValue ? string.Format(Literals.OPERATION_NUMBER_FORMAT, aOperationNumber.Value) : ""));
        // A fresh cancellation source per operation. The token is given to the task only as its
        // state object, so it does not stop the task; ExecutePayment sees cancellation through
        // mTaskCanceler after the native call returns.
        mTaskCanceler = new CancellationTokenSource();
        Task paymentTask = new Task(aState => ExecutePayment(aAmount, aOperationNumber), (object) mTaskCanceler.Token);
        paymentTask.Start();
        // Watchdog on another pool thread. If the payment task is not done within 180000 ms it
        // only requests cancellation. The task keeps running, and when the native call returns it
        // reports a failure carrying the cancellation message instead of the result.
        Task.Factory.StartNew(() =>
        {
            if (!paymentTask.Wait(mOperationStartTimeoutMsec))
            {
                mCurrentLogger.Error("Job was cancelled by wait timeout");
                mTaskCanceler.Cancel();
            }
        });
    }

    private void StartSlipPayment(int aAmount, string aAuthCode, Guid? aOperationNumber = null)
    {
        mCurrentLogger.Debug(string.Format(Literals.ANNULATION_STARTED_FORMAT, aAmount, aAuthCode,
            aOperationNumber.HasValue ? string.Format(Literals.OPERATION_NUMBER_FORMAT, aOperationNumber.Value) : ""));
        // Same pattern as StartPayment: a fresh cancel source passed as task state, plus a
        // watchdog that requests cancellation after 180000 ms without stopping the task.
        mTaskCanceler = new CancellationTokenSource();
        Task slipPaymentTask = new Task(aState => ExecuteSlipPayment(aAmount, aAuthCode, aOperationNumber), (object) mTaskCanceler.Token);
        slipPaymentTask.Start();
        Task.Factory.StartNew(() =>
        {
            if (!slipPaymentTask.Wait(mOperationStartTimeoutMsec))
            {
                mCurrentLogger.Error("Job was cancelled by wait timeout");
                mTaskCanceler.Cancel();
            }
        });
    }

    private bool CancelOperation()
    {
        mCurrentLogger.Debug(Literals.CANCEL_REQUESTED);
        // Only flags the latest cancel source, so a native call already in progress is not
        // interrupted. Before any operation has been started it does nothing, and it returns true
        // either way.
        if (mTaskCanceler != null)
        {
            mTaskCanceler.Cancel();
        }
        return true;
    }

    private void StartReport(eAcquiringReportType aPrintReportType, Guid? aOperationNumber = null)
    {
        mCurrentLogger.Debug(string.Format(Literals.REPORT_STARTED_FORMAT, aPrintReportType,
            aOperationNumber.HasValue ? string.Format(Literals.OPERATION_NUMBER_FORMAT, aOperationNumber.Value) : ""));
        mTaskCanceler = new CancellationTokenSource();
        // There is no watchdog here. The token given to StartNew only keeps the task from starting
        // if it is already cancelled, and ExecuteReport never checks it. The returned bool is
        // discarded, and results go out through TransactionEvent.
        Task.Factory.StartNew<bool>(() => ExecuteReport(aPrintReportType, aOperationNumber), mTaskCanceler.Token);
    }

    private void ExecutePayment(int aAmount, Guid? aOperationNumber)
    {
        try
        {
            // The lock keeps native calls of separate operations from overlapping. Everything up
            // to the success notification runs inside it, while the success path releases the gate
            // after the lock is left.
            lock (mOperationIsRunningSemaphore)
            {
                mCurrentLogger.Debug(Literals.PAYMENT_STARTED);
                // Buffer of 65535 characters handed to the native procedure; its contents are not
                // read afterwards.
                uint sMessageLength = 65535;
                StringBuilder sMessageStringBuilder = new StringBuilder((int) sMessageLength);
                // The transaction type comes from NativeLoader.ProcSlot1 and the amount is passed
                // as an unsigned integer. It is later read back divided by 100, so 12345 becomes
                // 123.45.
                AuthAnswer6 authAnswer6 = new AuthAnswer6();
                authAnswer6.auth_answ = new AuthAnswer
                {
                    TType = NativeLoader.ProcSlot1,
                    Amount = (uint) aAmount
                };
                // The structure is copied into unmanaged memory so the native call can fill it in
                // place. fDeleteOld is false because the block is freshly allocated and holds
                // nothing to release.
                IntPtr pointerAnswer = Marshal.AllocHGlobal(Marshal.SizeOf(authAnswer6));
                if (pointerAnswer == IntPtr.Zero)
                {
                    throw new Exception(Literals.CANT_ALLOCATE_X_BYTES_FOR_THE_OPERATION_ANSWER);
                }
                Marshal.StructureToPtr(authAnswer6, pointerAnswer, false);
                int resultCode = NativeLoader.NativeProcedureL(sMessageStringBuilder, pointerAnswer);
                // The filled structure is copied back into a managed value before the block is
                // freed, and all later reads use this copy. Check is a separate pointer and is
                // read from below.
                AuthAnswer6 answerAuth9 = (AuthAnswer6) Marshal.PtrToStructure(pointerAnswer, typeof (AuthAnswer6));
                Helpers.FreeHGlobalSafety(pointerAnswer);
                mCurrentLogger.Debug(string.Format("Implicit marshalling: {0}", answerAuth9));
                string resultString = string.Empty;
                // Check holds ANSI slip text. Short-circuit evaluation calls FreeHandle only for
                // non-empty text longer than 100 characters, and FixSlip runs only when FreeHandle
                // returns true; shorter text is kept as read.
                if (answerAuth9.auth_answ.Check != IntPtr.Zero)
                {
                    resultString = Marshal.PtrToStringAnsi(answerAuth9.auth_answ.Check);
                    mCurrentLogger.Debug("MarshalAs: " + (String.IsNullOrEmpty(resultString) ? "NULL" : resultString));
                    if (!String.IsNullOrEmpty(resultString) && resultString.Length > mStateProcedureMaxStringLength &&
                        Kernel32Native.FreeHandle(answerAuth9.auth_answ.Check))
                    {
                        mCurrentLogger.Debug("Converting slip encoding: {0}", resultString);
                        resultString = FixSlip(resultString);
                    }
                }
                string resultStringByResult;
                // A non-zero native result code ends the operation as a failure before any answer
                // field is used: a failure event, one more on RetryCount and the gate released.
                if (TryGetErrorMessage(resultCode, out resultStringByResult))
                {
                    mCurrentLogger.Warn("Transaction result: " + resultStringByResult);
                    var failedInfo = new BankTransactionInfo();
                    ((BaseDeviceResult) failedInfo).Error = resultStringByResult;
                    NotifyAboutOperation(eBankProcessingOperationEvents.aBeOperationFailed, failedInfo, aOperationNumber);
                    RetryCount++;
                    SetTerminalState(eCommandType.Payment, false);
                    return;
                }
                // The fixed char arrays from the answer are NUL-padded, so each is stripped of
                // NULs and trimmed; "123456\0\0" becomes "123456". A missing or unparseable date
                // becomes the current time.
                var bankTransactionInfo = new BankTransactionInfo
                {
                    Slip = resultString,
                    RRN = new string(answerAuth9.RRN).Replace("\0", "").Trim(),
                    DateTime = ParseDate(new string(answerAuth9.TransDate)),
                    Amount = (decimal) answerAuth9.auth_answ.Amount/100,
                    ResponseCode = answerAuth9.ErrorCode.ToString(),
                    ResponseText = new string(answerAuth9.auth_answ.AMessage).Replace("\0", "").Trim(),
                    AuthCode = new string(answerAuth9.AuthCode).Replace("\0", "").Trim(),
                    CardNo = new string(answerAuth9.CardID).Replace("\0", "").Trim(),
                    CardValidThru = string.Empty,
                    Cardholder = string.Empty,
                    MerchantCode = string.Empty,
                    ReceiptNumber = (long) answerAuth9.TransNumber,
                    TerminalNo = (TerminalNumber ?? string.Empty).Replace("\0", "").Trim()
                };
                // A zero native result with a non-zero ErrorCode is a refusal. It is reported as
                // declined, with an error text built from the response text and the code, and it
                // still carries the slip.
                if (answerAuth9.ErrorCode != 0)
                    bankTransactionInfo.Error = string.Format(Literals.RESULT_CODE_FORMAT, bankTransactionInfo.ResponseText, answerAuth9.ErrorCode);
                // BuildSlip takes the native slip if it is over 100 characters, else the response
                // file, else a receipt composed from these fields.
                bankTransactionInfo.Slip = BuildSlip(bankTransactionInfo, eCommandType.Payment);
                // Checked only after the native call and the slip building. A cancel from
                // CancelOperation or the watchdog turns a finished transaction into an exception,
                // which the catch below reports as a failure.
                if (mTaskCanceler.IsCancellationRequested)
                {
                    mCurrentLogger.Error(Literals.OPERATION_CANCELLED);
                    throw new BankProcessingException(eBankProcessingOperationEvents.aBeOperationCancelled,
                        string.Format(Literals.PRINTING_RESULT_XX_MESSAGE, resultCode));
                }
                NotifyAboutOperation(answerAuth9.ErrorCode != 0
                    ? eBankProcessingOperationEvents.aBePaymentDeclined
                    : eBankProcessingOperationEvents.aBePaymentDone, bankTransactionInfo, aOperationNumber);
            }
            // Reached only when the lock block ends normally. It releases the gate after
            // SetTerminalState's one-second pause.
            SetTerminalState(eCommandType.Payment, true);
            mCurrentLogger.Debug(Literals.PROCESS_WAS_FINISHED_WITHOUT_EXCEPTIONS);
        }
        catch (Exception ex)
        {
            // Any exception, the cancellation one included, becomes a failure event with the
            // exception message. The gate is released here as well.
            mCurrentLogger.Warn(ex, "Transaction launching error");
            var failedInfo = new BankTransactionInfo();
            ((BaseDeviceResult) failedInfo).Error = ex.Message;
            NotifyAboutOperation(eBankProcessingOperationEvents.aBeOperationFailed, failedInfo, aOperationNumber);
            RetryCount++;
            SetTerminalState(eCommandType.Payment, false);
        }
    }

    private void ExecuteSlipPayment(int aAmount, string aAuthCode, Guid? operationNumber)
    {
        try
        {
            lock (mOperationIsRunningSemaphore)
            {
                mCurrentLogger.Debug(Literals.ANNULATION_STARTED);
                uint sMessageLength = 65535;
                StringBuilder sMessageStringBuilder = new StringBuilder((int) sMessageLength);
                // Built like the payment request, except that the transaction type comes from
                // NativeLoader.ProcSlot2.
                AuthAnswer6 authAnswer6 = new AuthAnswer6();
                authAnswer6.auth_answ = new AuthAnswer
                {
                    TType = NativeLoader.ProcSlot2,
                    Amount = (uint) aAmount
                };
                // The aAuthCode value goes into the RRN field, padded with NULs to 13 characters,
                // so "12345" becomes 5 characters plus 8 NULs. Null or empty input leaves the
                // field null.
                authAnswer6.RRN = string.IsNullOrEmpty(aAuthCode) ? null : aAuthCode.PadRight(13, '\0').ToCharArray();
                IntPtr pointerAnswer = Marshal.AllocHGlobal(Marshal.SizeOf(authAnswer6));
                if (pointerAnswer == IntPtr.Zero)
                {
                    throw new Exception(Literals.CANT_ALLOCATE_X_BYTES_FOR_THE_OPERATION_ANSWER);
                }
                Marshal.StructureToPtr(authAnswer6, pointerAnswer, false);
                int resultCode = NativeLoader.NativeProcedureL(sMessageStringBuilder, pointerAnswer);
                AuthAnswer6 authAnswer = (AuthAnswer6) Marshal.PtrToStructure(pointerAnswer, typeof (AuthAnswer6));
                Helpers.FreeHGlobalSafety(pointerAnswer);
                mCurrentLogger.Debug("Implicit marshalling: {0}", authAnswer);
                string resultString = string.Empty;
                // Same Check handling as the payment path: free and FixSlip only for text over 100
                // characters, and only when FreeHandle returns true.
                if (authAnswer.auth_answ.Check != IntPtr.Zero)
                {
                    resultString = Marshal.PtrToStringAnsi(authAnswer.auth_answ.Check);
                    mCurrentLogger.Debug(Literals.MARSHALAS_XXXXXX + (String.IsNullOrEmpty(resultString) ? "NULL" : resultString));
                    if (!String.IsNullOrEmpty(resultString) && resultString.Length > mStateProcedureMaxStringLength &&
                        Kernel32Native.FreeHandle(authAnswer.auth_answ.Check))
                    {
                        mCurrentLogger.Debug(Literals.CONVERTING_SLIP_ENCODING, resultString);
                        resultString = FixSlip(resultString);
                    }
                }
                string resultStringByResult;
                // A non-zero native result code ends the operation before the answer fields are
                // read, with a failure event and the gate released.
                if (TryGetErrorMessage(resultCode, out resultStringByResult))
                {
                    mCurrentLogger.Warn(Literals.TRANSACTION_RESULT_XXXXXX + resultStringByResult);
                    var failedInfo = new BankTransactionInfo();
                    ((BaseDeviceResult) failedInfo).Error = resultStringByResult;
                    NotifyAboutOperation(eBankProcessingOperationEvents.aBeOperationFailed, failedInfo, operationNumber);
                    RetryCount++;
                    SetTerminalState(eCommandType.Annulation, false);
                    return;
                }
                var bankTransactionInfo = new BankTransactionInfo
                {
                    Slip = resultString,
                    RRN = new string(authAnswer.RRN).Replace("\0", "").Trim(),
                    DateTime = ParseDate(new string(authAnswer.TransDate)),
                    Amount = (decimal) authAnswer.auth_answ.Amount/100,
                    ResponseCode = authAnswer.ErrorCode.ToString(),
                    ResponseText = new string(authAnswer.auth_answ.AMessage).Replace("\0", "").Trim(),
                    AuthCode = new string(authAnswer.AuthCode).Replace("\0", "").Trim(),
                    CardNo = new string(authAnswer.CardID).Replace("\0", "").Trim(),
                    CardValidThru = string.Empty,
                    Cardholder = string.Empty,
                    MerchantCode = string.Empty,
                    ReceiptNumber = (long) authAnswer.TransNumber,
                    TerminalNo = (TerminalNumber ?? string.Empty).Replace("\0", "").Trim()
                };
                if (authAnswer.ErrorCode != 0)
                    bankTransactionInfo.Error = string.Format(Literals.RESULT_CODE_FORMAT, bankTransactionInfo.ResponseText, authAnswer.ErrorCode);
                bankTransactionInfo.Slip = BuildSlip(bankTransactionInfo, eCommandType.Annulation);
                // A cancel requested by the watchdog or CancelOperation is noticed only here,
                // after the native call and slip are done, and turns the result into a
                // BankProcessingException.
                if (mTaskCanceler.IsCancellationRequested)
                {
                    mCurrentLogger.Error(Literals.OPERATION_CANCELLED);
                    throw new BankProcessingException(eBankProcessingOperationEvents.aBeOperationCancelled,
                        string.Format(Literals.PRINTING_RESULT_XX_MESSAGE, resultCode));
                }

                // Unlike the payment path, a non-zero ErrorCode is reported as a plain failure
                // rather than a decline, and success is reported as aBeOperationDone.
                NotifyAboutOperation(authAnswer.ErrorCode != 0
                    ? eBankProcessingOperationEvents.aBeOperationFailed
                    : eBankProcessingOperationEvents.aBeOperationDone,
                    bankTransactionInfo, operationNumber);
            }
            SetTerminalState(eCommandType.Annulation, true);
            mCurrentLogger.Debug(Literals.PROCESS_WAS_FINISHED_WITHOUT_EXCEPTIONS);
        }
        catch (BankProcessingException ex)
        {
            // The cancellation exception lands here. Its error text joins the event carried by the
            // exception with its message through OPERATION_ERROR_FORMAT, while other exceptions
            // use the plain message below.
            mCurrentLogger.Warn(ex, "Transaction launching error");
            var failedInfo = new BankTransactionInfo();
            ((BaseDeviceResult) failedInfo).Error = string.Format(Literals.OPERATION_ERROR_FORMAT, ex.Operation, ex.Message);
            NotifyAboutOperation(eBankProcessingOperationEvents.aBeOperationFailed, failedInfo, operationNumber);
            RetryCount++;
            SetTerminalState(eCommandType.Annulation, false);
        }
        catch (Exception ex)
        {
            mCurrentLogger.Warn(ex, "Transaction launching error");
            var failedInfo = new BankTransactionInfo();
            ((BaseDeviceResult) failedInfo).Error = ex.Message;
            NotifyAboutOperation(eBankProcessingOperationEvents.aBeOperationFailed, failedInfo, operationNumber);
            RetryCount++;
            SetTerminalState(eCommandType.Annulation, false);
        }
    }

    private bool ExecuteReport(eAcquiringReportType aPrintReportType, Guid? aOperationNumber)
    {
        bool result = false;
        try
        {
            lock (mOperationIsRunningSemaphore)
            {
                mCurrentLogger.Debug(Literals.REPORT_STARTED);
                int messageType;
                // The report type picks the transaction type: Cash uses ProcSlot15, CashAndCards
                // uses ProcSlot14, and anything else, None included, uses ProcSlot4.
                if (aPrintReportType == eAcquiringReportType.Cash)
                {
                    messageType = NativeLoader.ProcSlot15;
                }
                else if (aPrintReportType == eAcquiringReportType.CashAndCards)
                {
                    messageType = NativeLoader.ProcSlot14;
                }
                else
                {
                    messageType = NativeLoader.ProcSlot4;
                }
                // This path uses the bare AuthAnswer structure instead of AuthAnswer6, and it
                // passes no message buffer.
                AuthAnswer authAnswer = new AuthAnswer();
                authAnswer.TType = messageType;
                IntPtr pointerAnswer = Marshal.AllocHGlobal(Marshal.SizeOf(authAnswer));
                Marshal.StructureToPtr(authAnswer, pointerAnswer, false);
                // None goes through NativeProcedureH; every other report type goes through
                // NativeProcedureI.
                int resultCode = aPrintReportType == eAcquiringReportType.None
                    ? NativeLoader.NativeProcedureH(pointerAnswer)
                    : NativeLoader.NativeProcedureI(pointerAnswer);
                string resultStringByResult;
                // Report results go out through the overload that takes the info first, so
                // subscribers of TransactionEvent receive them rather than ProcessingEvent.
                if (TryGetErrorMessage(resultCode, out resultStringByResult))
                {
                    mCurrentLogger.Warn(Literals.TRANSACTION_RESULT_XXXXXX + resultStringByResult);
                    var failedInfo = new BankTransactionInfo();
                    ((BaseDeviceResult) failedInfo).Error = resultStringByResult;
                    NotifyAboutOperation(failedInfo, eBankProcessingOperationEvents.aBeOperationFailed, aOperationNumber);
                    RetryCount++;
                    SetTerminalState(eCommandType.DayEnd, false);
                    return false;
                }
                // A zero pointer is reported as a failure with its own error text, and the gate is
                // released.
                if (pointerAnswer == IntPtr.Zero)
                {
                    mCurrentLogger.Warn(Literals.NULL_POINTER_ANSWER);
                    var failedInfo = new BankTransactionInfo();
                    ((BaseDeviceResult) failedInfo).Error = Literals.NULL_POINTER_ERROR;
                    NotifyAboutOperation(failedInfo, eBankProcessingOperationEvents.aBeOperationFailed, aOperationNumber);
                    RetryCount++;
                    SetTerminalState(eCommandType.DayEnd, false);
                    return false;
                }
                AuthAnswer authAnswer9 = (AuthAnswer) Marshal.PtrToStructure(pointerAnswer, typeof (AuthAnswer));
                mCurrentLogger.Debug("Implicit marshalling: {0}", authAnswer9);
                // Only a non-null Check yields a successful report. Its text is read and shortened
                // with FixSlip under the same 100-character rule, wrapped with the response text
                // and amount, and passed through BuildSlip as DayEnd before the success event.
                if (authAnswer9.Check != IntPtr.Zero)
                {
                    string resultString = Marshal.PtrToStringAnsi(authAnswer9.Check);
                    mCurrentLogger.Debug(Literals.MARSHALAS_XXXXXX + (String.IsNullOrEmpty(resultString) ? "NULL" : resultString));
                    if (!String.IsNullOrEmpty(resultString) && resultString.Length > mStateProcedureMaxStringLength &&
                        Kernel32Native.FreeHandle(authAnswer9.Check))
                    {
                        mCurrentLogger.Debug(Literals.CONVERTING_SLIP_ENCODING, resultString);
                        resultString = FixSlip(resultString);
                    }
                    BankTransactionInfo bankTransactionInfo = new BankTransactionInfo
                    {
                        ResponseText = new string(authAnswer9.AMessage)
                            .Replace("\0", "")
                            .Trim(),
                        Slip = resultString,
                        Amount = (decimal) authAnswer9.Amount/100,
                        TerminalNo = (TerminalNumber ?? string.Empty).Replace("\0", "").Trim()
                    };
                    bankTransactionInfo.Slip = BuildSlip(bankTransactionInfo, eCommandType.DayEnd);
                    NotifyAboutOperation(bankTransactionInfo, eBankProcessingOperationEvents.aBeOperationDone, aOperationNumber);
                }
                // Freed after authAnswer9 has been copied out. Both the success path and the
                // no-Check path pass through here.
                Helpers.FreeHGlobalSafety(pointerAnswer);
                // Without Check the report fails with the native response text as its error. A
                // null AMessage becomes an empty string instead of throwing.
                if (authAnswer9.Check == IntPtr.Zero)
                {
                    var failedInfo = new BankTransactionInfo();
                    ((BaseDeviceResult) failedInfo).Error = new string(authAnswer9.AMessage ?? new char[0]);
                    NotifyAboutOperation(failedInfo, eBankProcessingOperationEvents.aBeOperationFailed, aOperationNumber);
                    RetryCount++;
                    SetTerminalState(eCommandType.DayEnd, false);
                    return false;
                }
                // The success path releases the gate while still inside the lock and sets the
                // return value, which StartReport discards.
                SetTerminalState(eCommandType.DayEnd, true);
                mCurrentLogger.Debug(Literals.PROCESS_WAS_FINISHED_WITHOUT_EXCEPTIONS);
                result = true;
            }
        }
        catch (Exception ex)
        {
            // Any exception reports a failure with an empty info object, so subscribers get no
            // error text on this path.
            mCurrentLogger.Warn(ex, "Transaction launching error");
            NotifyAboutOperation(new BankTransactionInfo(), eBankProcessingOperationEvents.aBeOperationFailed, aOperationNumber);
            RetryCount++;
            result = false;
            SetTerminalState(eCommandType.DayEnd, false);
        }
        return result;
    }

    private static string FixSlip(string aInputString)
    {
        // Null or empty input gives an empty string, never null.
        if (string.IsNullOrEmpty(aInputString))
        {
            return string.Empty;
        }
        // Leading and trailing CR and LF are removed only when the first line break found lies
        // after index 0. Text that starts with a break, or has none, comes back unchanged. With
        // "ab\r\n" the break is at 2, so the result is "ab".
        string[] lines = new[] {"\r", "\n", "\n\r"};
        int indexString = aInputString.IndexOfAny(lines);
        if (indexString > 0)
        {
            return aInputString.Trim(new[] {'\n', '\r'});
        }
        return aInputString;
    }

    /// <summary>
    ///     Преобразует код результата операции в строковое сообщение
    /// </summary>
    /// <param name="aResultCode">Код результата выполнения операции</param>
    /// <param name="aResultStringOut">Строка-описание выполнения операции</param>
    /// <returns>true, если код означает ошибку</returns>
    private bool TryGetErrorMessage(int aResultCode, out string aResultStringOut)
    {
        // Zero means success and returns false with an empty message. Every other code, known or
        // not, returns true with text formatted by RESULT_CODE_FORMAT together with the numeric
        // code.
        aResultStringOut = string.Empty;
        if (aResultCode == 0)
        {
            return false;
        }
        switch (aResultCode)
        {
            case SberbankWrapper.STS_NOINIT:
                aResultStringOut = Literals.STS_NOINIT;
                break;
            case SberbankWrapper.STS_WRONG_CMD:
                aResultStringOut = Literals.STS_WRONG_CMD;
                break;
            case SberbankWrapper.STS_CAN_NOT_CONNECT:
                aResultStringOut = Literals.STS_CAN_NOT_CONNECT;
                break;
            case SberbankWrapper.STS_COM_PORT_ERR:
                aResultStringOut = Literals.STS_COM_PORT_ERR;
                break;
            case SberbankWrapper.STS_BUSY:
                aResultStringOut = Literals.STS_BUSY;
                break;
            case SberbankWrapper.STS_NETWORK_ERROR:
                aResultStringOut = Literals.STS_NETWORK_ERROR;
                break;
            case SberbankWrapper.STS_INIT_FILE_NOT_FOUND:
                aResultStringOut = Literals.STS_INIT_FILE_NOT_FOUND;
                break;
            case SberbankWrapper.STS_NO_DEVICES:
                aResultStringOut = Literals.STS_NO_DEVICES;
                break;
            case SberbankWrapper.STS_BUFF_TOO_SMALL:
                aResultStringOut = Literals.STS_BUFF_TOO_SMALL;
                break;
            case SberbankWrapper.STS_MEMORY_FAIL:
                aResultStringOut = Literals.STS_MEMORY_FAIL;
                break;
            case SberbankWrapper.STS_MULTI_ID_NOT_ACTIVE:
                aResultStringOut = Literals.STS_MULTI_ID_NOT_ACTIVE;
                break;
            case SberbankWrapper.STS_ERR_OPEN_POS_DEV:
                aResultStringOut = Literals.STS_ERR_OPEN_POS_DEV;
                break;
            case SberbankWrapper.STS_PP_TO:
                aResultStringOut = Literals.STS_PP_TO;
                break;
            case SberbankWrapper.STS_PP_NOCARD:
                aResultStringOut = Literals.STS_PP_NOCARD;
                break;
            case SberbankWrapper.STS_PP_BADCARD:
                aResultStringOut = Literals.STS_PP_BADCARD;
                break;
            case SberbankWrapper.STS_HOST_TO:
                aResultStringOut = Literals.STS_HOST_TO;
                break;
            case SberbankWrapper.STS_HOST_INV_REC:
                aResultStringOut = Literals.STS_HOST_INV_REC;
                break;
            case SberbankWrapper.STS_HOST_INV_CARD:
                aResultStringOut = Literals.STS_HOST_INV_CARD;
                break;
            case SberbankWrapper.STS_HOST_ERROR:
                aResultStringOut = Literals.STS_HOST_ERROR;
                break;
            case SberbankWrapper.STS_ERROR:
                aResultStringOut = Literals.STS_ERROR;
                break;
            case SberbankWrapper.STS_BAD_RESP:
                aResultStringOut = Literals.STS_BAD_RESP;
                break;
            case SberbankWrapper.STS_MONEY_OUT:
                aResultStringOut = Literals.STS_MONEY_OUT;
                break;
            case SberbankWrapper.STS_CHECK_TERMINAL:
                aResultStringOut = Literals.STS_CHECK_TERMINAL;
                break;
            case SberbankWrapper.STS_WRONG_SIGN:
                aResultStringOut = Literals.STS_WRONG_SIGN;
                break;
            case SberbankWrapper.STS_HOST_NADO_SVERKA:
                aResultStringOut = Literals.STS_HOST_NADO_SVERKA;
                break;
            case SberbankWrapper.STS_PIN_BLOCK:
                aResultStringOut = Literals.STS_PIN_BLOCK;
                break;
            case SberbankWrapper.STS_SOCK_NOT_INIT:
                aResultStringOut = Literals.STS_SOCK_NOT_INIT;
                break;
            case SberbankWrapper.STS_SOCK_CREATE_ERR:
                aResultStringOut = Literals.STS_SOCK_CREATE_ERR;
                break;
            case SberbankWrapper.STS_SOCK_CONN_ERR:
                aResultStringOut = Literals.STS_SOCK_CONN_ERR;
                break;
            case SberbankWrapper.STS_SOCK_SEND_ERR:
                aResultStringOut = Literals.STS_SOCK_SEND_ERR;
                break;
            case SberbankWrapper.STS_SOCK_TIMEOUT:
                aResultStringOut = Literals.STS_SOCK_TIMEOUT;
                break;
            case SberbankWrapper.STS_SOCK_RECV_ERR:
                aResultStringOut = Literals.STS_SOCK_RECV_ERR;
                break;
            case SberbankWrapper.STS_SBNK_IPADDR_FORMAT:
                aResultStringOut = Literals.STS_SBNK_IPADDR_FORMAT;
                break;
            case SberbankWrapper.STS_SOCK_ALREADY_OPENED:
                aResultStringOut = Literals.STS_SOCK_ALREADY_OPENED;
                break;
            case SberbankWrapper.STS_NOT_IMPL:
                aResultStringOut = Literals.STS_NOT_IMPL;
                break;
            // This second code maps to the same message text as STS_SBNK_IPADDR_FORMAT.
            case SberbankWrapper.STS_SBNK_IPADDR_FORMAT1:
                aResultStringOut = Literals.STS_SBNK_IPADDR_FORMAT;
                break;
            default:
                // Codes not listed get UNKNOWN_ERROR. They are still formatted with their number
                // below, so different unknown codes stay distinguishable in the message.
                aResultStringOut = Literals.UNKNOWN_ERROR;
                break;
        }
        aResultStringOut = string.Format(Literals.RESULT_CODE_FORMAT, aResultStringOut, aResultCode);
        return true;
    }

    private String CreateReceipt(BankTransactionInfo aBankTransactionInfo, eCommandType aCommandType)
    {
        mCurrentLogger.Debug(string.Format("CreateReceipt:aCommandType:{0},aBankTransactionInfo:{1}", aCommandType, aBankTransactionInfo));
        // The receipt is laid out 44 characters wide. The header depends on the command, and
        // DayEnd or any unlisted command falls back to RECEIPT.
        ReceiptBuilder receiptBuilder = new ReceiptBuilder(44);
        string tranTypeHeader;
        switch (aCommandType)
        {
            case eCommandType.Payment:
                tranTypeHeader = Literals.PAY;
                break;
            case eCommandType.Annulation:
                tranTypeHeader = Literals.RETUEN;
                break;
            case eCommandType.Refund:
                tranTypeHeader = Literals.REFUND;
                break;
            default:
                tranTypeHeader = Literals.RECEIPT;
                break;
        }
        // An unset date (DateTime.MinValue) falls back to the current time. This is the case for
        // day-end reports, where ExecuteReport never fills in a date.
        DateTime lDateTime = aBankTransactionInfo.DateTime == DateTime.MinValue
            ? DateTime.Now
            : aBankTransactionInfo.DateTime;
        receiptBuilder.AppendLine(lDateTime.ToString(Literals.DATE_FORMAT), tranTypeHeader, true);
        receiptBuilder.AppendLine(Literals.SBANK, TerminalNumber, true);
        receiptBuilder.AppendLine(Literals.FORM_OF_PAYMENT_CARD, eAlignType.Left);
        // Transaction commands get card, amount, codes and receipt number. A DayEnd receipt shows
        // only the response text, or a fixed try-again text when that response contains
        // UNMARSHALLING_ERROR.
        if (aCommandType != eCommandType.DayEnd)
        {
            receiptBuilder.AppendLine(Literals.CARD_BIN, aBankTransactionInfo.CardNo, true);
            receiptBuilder.AppendLine(Literals.SUM, aBankTransactionInfo.Amount.ToString(), true);
            receiptBuilder.AppendDashesLine();
            receiptBuilder.AppendLine(Literals.RETURN_CODE, aBankTransactionInfo.ResponseText, true);
            receiptBuilder.AppendLine(Literals.AUTH_CODE, aBankTransactionInfo.AuthCode, true);
            receiptBuilder.AppendLine(Literals.RRN, aBankTransactionInfo.RRN, true);
            receiptBuilder.AppendLine(Literals.CHECK, aBankTransactionInfo.ReceiptNumber.ToString(), true);
            receiptBuilder.AppendEqualsLine();
        }
        else if (aBankTransactionInfo.ResponseText.Contains(Literals.UNMARSHALLING_ERROR))
        {
            receiptBuilder.AppendLine(Literals.PAYMENT_UNSUCSESSFUL, eAlignType.Left);
            receiptBuilder.AppendDashesLine();
            receiptBuilder.AppendLine(Literals.RETURN_CODE, Literals.CANCELLED_DUE_TO_TERMINAL_ERROR_TRY_AGAIN, true);
        }
        else
        {
            receiptBuilder.AppendLine(Literals.RETURN_CODE, aBankTransactionInfo.ResponseText, true);
        }
        return receiptBuilder.Receipt;
    }

    private string ReadTerminalNumber(bool aLockSession = false)
    {
        mCurrentLogger.Debug("FLoadAnswerAhtFile");
        try
        {
            // With aLockSession, IsSessionOpen stays true for the duration, and the finally block
            // clears it on every exit, including timeouts and exceptions.
            if (aLockSession)
            {
                IsSessionOpen = true;
            }
            int exitCode = -1;
            uint sMessageLength = 65535;
            StringBuilder output = new StringBuilder((int) sMessageLength);
            // The native read runs on a pool task, so the caller waits at most 30000 ms. After a
            // timeout the task is left running, and its late exit code and buffer are ignored.
            Task readTask = Task.Factory.StartNew(() =>
            {
                exitCode = NativeLoader.NativeProcedureJ(output);
                mCurrentLogger.Debug(Literals.TERMINAL_NUMBER_RESULT, exitCode);
            });
            if (!readTask.Wait(mOperationCheckTimeoutMsec))
            {
                mCurrentLogger.Error("Failed to get an answer");
                return string.Empty;
            }
            // Only exit code 0 yields the buffer text. Any other code gives an empty string, which
            // CheckTerminalReady treats as not ready.
            return exitCode == 0 ? output.ToString() : string.Empty;
        }
        catch (Exception sExept)
        {
            mCurrentLogger.Warn(sExept, "W-FLoadAnswerAhtFile");
            return string.Empty;
        }
        finally
        {
            if (aLockSession)
            {
                IsSessionOpen = false;
            }
        }
    }

    private bool CheckTerminalReady()
    {
        mCurrentLogger.Debug(Literals.CHECK_TERMINAL_STATE);
        bool isReady = false;
        try
        {
            byte terminalState = NativeLoader.NativeProcedureR();
            // Only the two lowest bits of the state byte are checked, and both 3 and 2 pass, so
            // readiness depends on the bit with value 2. A state of 6 gives 6 & 3 = 2 and counts
            // as ready; 5 gives 1 and does not.
            isReady = (terminalState & 3) == 3 || (terminalState & 3) == 2;
            mCurrentLogger.Log(isReady ? LogLevel.Trace : LogLevel.Debug, Literals.TERMINAL_STATE_FORMAT, terminalState);
            if (isReady)
            {
                // A ready state must also yield a non-empty terminal number. The number is not
                // stored, and the session flag is left alone because ExecuteCommand already set
                // it.
                string terminalNumber = ReadTerminalNumber(false);
                isReady = !string.IsNullOrEmpty(terminalNumber);
                mCurrentLogger.Log(isReady ? LogLevel.Trace : LogLevel.Debug, Literals.TERMINAL_NUMBER_FORMAT, terminalNumber);
            }
        }
        catch (Exception ex)
        {
            mCurrentLogger.Warn(ex, Literals.CHECK_TERMINAL_STATE_ERROR);
            RetryCount++;
            isReady = false;
        }
        // Called on every path, so the gate that ExecuteCommand took for Init is released before
        // the result returns, one second later because of SetTerminalState's pause.
        SetTerminalState(eCommandType.Init, isReady);
        mCurrentLogger.Debug(Literals.CHECK_TERMINAL_STATE_DONE);
        return isReady;
    }

    private DateTime ParseDate(string aDate)
    {
        // Empty input, or text that does not match TRANS_DATE_FORMAT in the TRANS_DATE_CULTURE
        // culture, falls back to the current time, so a transaction always carries a date.
        if (string.IsNullOrEmpty(aDate))
        {
            return DateTime.Now;
        }
        // NULs from the fixed char array are removed before parsing. An all-NUL array becomes
        // empty, fails to parse and also yields the current time.
        aDate = aDate.Replace("\0", "").Trim();
        DateTime parsedDate;
        if (DateTime.TryParseExact(aDate, Literals.TRANS_DATE_FORMAT, new CultureInfo(Literals.TRANS_DATE_CULTURE),
            DateTimeStyles.None, out parsedDate))
        {
            return parsedDate;
        }
        return DateTime.Now;
    }

    private string BuildSlip(BankTransactionInfo aBankTransactionInfo, eCommandType aCommandType)
    {
        try
        {
            // Sources are tried in order. A native slip over 100 characters wins. Otherwise the
            // response file is used if its directory and the file both exist, and otherwise
            // CreateReceipt composes one.
            if (!string.IsNullOrEmpty(aBankTransactionInfo.Slip) && aBankTransactionInfo.Slip.Length > mStateProcedureMaxStringLength)
            {
                return aBankTransactionInfo.Slip;
            }
            string directory = Path.GetDirectoryName(mConnectionString);
            if (!Directory.Exists(directory) || !File.Exists(mPathToTheResponseFile))
            {
                return CreateReceipt(aBankTransactionInfo, aCommandType);
            }
            mCurrentLogger.Info(Literals.RESPONSE_FILE_FOUND_START + mPathToTheResponseFile + Literals.RESPONSE_FILE_FOUND_END);
            // The file is decoded with the SLIP_ENCODING encoding. Empty content falls back to
            // CreateReceipt, and anything else goes through FixSlip.
            Encoding slipEncoding = Encoding.GetEncoding(Literals.SLIP_ENCODING);
            byte[] slipBytes = File.ReadAllBytes(mPathToTheResponseFile);
            string slip = slipEncoding.GetString(slipBytes);
            mCurrentLogger.Info(Literals.RESPONSE_FILE_CONTENT +
                                (string.IsNullOrEmpty(slip) ? Literals.EMPTY_RESPONSE : Literals.RESPONSE_TEXT_PREFIX + slip));
            return string.IsNullOrEmpty(slip) ? CreateReceipt(aBankTransactionInfo, aCommandType) : FixSlip(slip);
        }
        catch (Exception ex)
        {
            // Any failure here yields an empty slip rather than an exception, so the calling
            // Execute method still sends its result event.
            mCurrentLogger.Warn(ex, Literals.BUILD_SLIP_ERROR);
            return string.Empty;
        }
    }

    private void DeleteResponseFile()
    {
        try
        {
            // Failures are only logged; the operation starts regardless.
            if (File.Exists(mPathToTheResponseFile))
            {
                File.Delete(mPathToTheResponseFile);
            }
        }
        catch (Exception ex)
        {
            mCurrentLogger.Warn(ex, "Failed to clean the response file");
        }
    }

    /// <summary>
    ///     Оповещение пользователя о выполненном/проваленом выполнении операции
    /// </summary>
    /// <param name="aResultValue">Результат выполнения операции</param>
    /// <param name="aBankTransactionInfo">Информация о результатах выполнения операции</param>
    /// <param name="oNo"></param>
    private void NotifyAboutOperation(eBankProcessingOperationEvents aResultValue,
        BankTransactionInfo aBankTransactionInfo = null, Guid? oNo = null)
    {
        // The handler is copied to a local before the null check, so an unsubscribe on another
        // thread between check and call cannot lead to invoking null. Handlers run on the calling
        // thread: a pool thread for results, or the caller of HandleCallback.
        EventHandler<BankProcessingEventArgs> sDelegateEventInstance = ProcessingEvent;
        if (sDelegateEventInstance == null)
        {
            return;
        }
        sDelegateEventInstance(this, new BankProcessingEventArgs(aResultValue, aBankTransactionInfo, oNo));
    }

    private void NotifyAboutOperation(BankTransactionInfo aBankTransactionInfo, eBankProcessingOperationEvents aResultValue, Guid? oNo = null)
    {
        // Logs every result before checking for subscribers, then raises TransactionEvent with the
        // same snapshot pattern.
        mCurrentLogger.Debug(Literals.DBP_2, aResultValue, aBankTransactionInfo);
        EventHandler<BankProcessingEventArgs> stoppedEvent = TransactionEvent;
        if (stoppedEvent == null)
        {
            return;
        }
        stoppedEvent.Invoke(this, new BankProcessingEventArgs(aResultValue, aBankTransactionInfo, oNo));
    }

    private void SetTerminalState(eCommandType aOperationType, bool aSaveFlagAfterSucessOperaionExec)
    {
        mCurrentLogger.Debug("SetTerminalState:typ" + aOperationType + ",flag:" + aSaveFlagAfterSucessOperaionExec);
        try
        {
            // Waits one second before freeing the gate, so the next ExecuteCommand can proceed at
            // the earliest one second after an operation ends. The flag argument is only written
            // to the log.
            Thread.Sleep(1000);
            // Release on an already free gate throws SemaphoreFullException. The catch below logs
            // it at Debug level, and IsSessionOpen then keeps its current value.
            mOperationIsFinishedToken.Release();
            IsSessionOpen = false;
        }
        catch (Exception ex)
        {
            mCurrentLogger.Debug(ex, string.Format(Literals.SET_TERMINAL_STATE_ERROR_FORMAT, aOperationType, aSaveFlagAfterSucessOperaionExec));
        }
    }

    public int HandleCallback(int aMsgType, IntPtr aPInfo, int aParametrsCount)
    {
        // aPInfo is read as an ANSI string, and a zero pointer gives null. The method returns 0
        // whatever the message type.
        string slip = Marshal.PtrToStringAnsi(aPInfo);
        mCurrentLogger.Debug(Literals.CALLBACK_FORMAT, aMsgType, slip, aParametrsCount);
        switch (aMsgType)
        {
            case 1:
                if (String.IsNullOrEmpty(slip))
                    break;

                // Type 1 carries an action marker that is lowercased and trimmed before
                // comparison. The EXCLAMATION_Y marker raises PIN requested and PIN entered back
                // to back, and unknown markers raise nothing.
                String actionType = slip.ToLower().Trim();
                switch (actionType)
                {
                    case Literals.EXCLAMATION_X:
                        NotifyAboutOperation(eBankProcessingOperationEvents.aBeCardInserted);
                        break;

                    case Literals.EXCLAMATION_Y:
                        NotifyAboutOperation(eBankProcessingOperationEvents.aBePinRequested);
                        NotifyAboutOperation(eBankProcessingOperationEvents.aBePinEntered);
                        break;

                    case Literals.EXCLAMATION_Z:
                        NotifyAboutOperation(eBankProcessingOperationEvents.aBeCardRemoved);
                        break;
                }
                break;

            case 2:
                if (slip == null) break;

                // Type 2 reports display changes by length alone. Longer text than last time
                // raises lines added, shorter raises lines removed, and equal length raises
                // nothing. Lengths 0, 20, 20, 10 raise added, nothing, removed.
                if (slip.Length > mDisplayTextLength)
                {
                    NotifyAboutOperation(eBankProcessingOperationEvents.aBeDisplayLinesAdded);
                    mDisplayTextLength = slip.Length;
                }
                else if (slip.Length < mDisplayTextLength)
                {
                    NotifyAboutOperation(eBankProcessingOperationEvents.aBeDisplayLinesRemoved);
                    mDisplayTextLength = slip.Length;
                }
                break;

            case 3:
                // Type 3 raises the clean event but does not reset the remembered length.
                NotifyAboutOperation(eBankProcessingOperationEvents.aBeDisplayClean);
                break;

            case 4:
                // Type 4 resets the remembered length without an event, so the next non-empty type
                // 2 text counts as lines added.
                mDisplayTextLength = 0;
                break;
        }
        return 0;
    }

    public void Dispose()
    {
        // The native shutdown procedure runs first while the procedures are still loaded. The
        // managed cancel source and gate are disposed next, and the native procedures are unloaded
        // last.
        NativeLoader.NativeProcedureQ();
        if (mTaskCanceler != null)
        {
            mTaskCanceler.Dispose();
        }
        if (mOperationIsFinishedToken != null)
        {
            mOperationIsFinishedToken.Dispose();
        }
        NativeLoader.UnloadNativeProcs();
    }

    #endregion //"Methods"
}
