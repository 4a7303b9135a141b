/*
 * Drives the DrvFR driver object for a fiscal register, where each driver operation returns an int
 * code and exchanges its data through properties on the shared driver. InvokeDeviceFunction runs
 * one operation, treats zero as success and otherwise asks GetLastErrorInfo for the description,
 * appending it to a caller-owned error string. ReportOfdExchangeStatus connects, takes lockObject,
 * optionally reconnects, resolves any pending document and then runs a fixed chain of driver
 * calls, reading results back from driver properties after each step. Tag sending, table reads and
 * last-document queries follow the same pattern: set input properties, invoke, then read output
 * properties before another call can overwrite them.
 */
using System;
using System.Linq;

using DrvFRLib;
using NLog;

using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : Melmebex.Core.Models.Devices.GenericDevice<IFiscalRegister>, IFiscalRegister, IDevice, System.IDisposable
    {
        #region "Methods"

        /// <summary>Возвращает статус обмена с ОФД</summary>
        /// <returns>Статус обмена с ОФД</returns>
        public Melmebex.Core.Models.Devices.FiscalRegister.OfdExchangeStatusResult ReportOfdExchangeStatus()
        {
            OfdExchangeStatusResult result = default(OfdExchangeStatusResult);
            ShtrihMFiscalRegister.logger.Debug("Возвращает статус обмена с ОФД");
            string connectError;
            // This first connection check runs outside the lock, and on failure the driver is
            // never touched.
            if (!this.TryConnect(out connectError))
            {
                result = (new OfdExchangeStatusResult
                {
                    Error = connectError
                });
                return result;
            }
            // lockObject serializes the multi-step sequence below, because each call reads
            // properties left by the previous one.
            lock (lockObject)
            {
                try
                {
                    string error = string.Empty;
                    // With ReleaseConnection the connection is reopened here and closed in the
                    // finally block, so the device is held only for this request.
                    if (Settings.ReleaseConnection)
                    {
                        if (!this.TryConnect2(out error))
                        {
                            result = (new OfdExchangeStatusResult
                            {
                                Error = error
                            });
                            return result;
                        }
                    }
                    // A pending document must be resolved before a report is started; on failure
                    // its message is returned and no report call is made.
                    if (!this.ResolvePendingDocument(out error))
                    {
                        result = (new OfdExchangeStatusResult
                        {
                            Error = error
                        });
                        return result;
                    }
                    // driverError is shared by every call below; InvokeDeviceFunction only writes
                    // it on failure, appending each message on a new line.
                    string driverError = String.Empty;
                    // Begin must succeed before Build, and either failure returns only the
                    // accumulated text, without fiscal sign or document number.
                    if (!this.InvokeDeviceFunction(this.driver.FNBeginCalculationStateReport, ref driverError))
                    {
                        result = (new OfdExchangeStatusResult
                        {
                            Error = driverError
                        });
                        return result;
                    }
                    if (!this.InvokeDeviceFunction(this.driver.FNBuildCalculationStateReport, ref driverError))
                    {
                        result = (new OfdExchangeStatusResult
                        {
                            Error = driverError
                        });
                        return result;
                    }
                    // After both calls succeed, driverError is still empty, so Error is empty
                    // here.
                    OfdExchangeStatusResult result2 = (new OfdExchangeStatusResult
                    {
                        Error = driverError
                    });
                    // FiscalSign and DocumentNumber are read immediately after the report is
                    // built, before FNGetInfoExchangeStatus replaces the driver's output
                    // properties.
                    result2.FiscalSign = this.driver.FiscalSignAsString;
                    result2.FdNumber = new uint?((uint)this.driver.DocumentNumber);

                    // A failure here is not fatal: the unsent-document fields stay null, and its
                    // message is added to driverError, which is logged below, while result2.Error
                    // keeps the text copied earlier.
                    if (this.InvokeDeviceFunction(this.driver.FNGetInfoExchangeStatus, ref driverError))
                    {
                        result2.FdUnsendCount = new uint?((uint)this.driver.MessageCount);
                        // The driver gives date and time as separate values; only the time of day
                        // of Time is added to Date, so a Date at midnight plus a Time of 14:30
                        // gives that day at 14:30, and a combined DateTime.MinValue is reported as
                        // null.
                        DateTime date = this.driver.Date.Add(this.driver.Time.TimeOfDay);
                        result2.FdUnsendFirstAt = ((date == DateTime.MinValue) ? null : new DateTime?(date));
                        // DocumentNumber now holds the value produced by the exchange-status
                        // query, not the report number read above.
                        result2.FdUnsendFirstNumber = new uint?((uint)this.driver.DocumentNumber);
                    }
                    this.UpdateResult(result2, true);
                    // Logged at Info when driverError is empty, otherwise at Warn with the
                    // accumulated text.
                    this.LogDeviceMessage("Возвращает статус обмена с ОФД", driverError);
                    result = result2;
                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception inside the lock becomes an error result carrying its message,
                    // and the finally block still runs.
                    ShtrihMFiscalRegister.logger.Warn(ex, "Ошибка во время получения статуса обмена с ОФД");
                    result = (new OfdExchangeStatusResult
                    {
                        Error = "Ошибка во время получения статуса обмена с ОФД: " + ex.Message
                    });
                    return result;
                }
                finally
                {
                    // A finally block runs on every exit from the try, including the early
                    // returns, so the reconnect above is always followed by a disconnect.
                    if (Settings.ReleaseConnection)
                    {
                        this.DisconnectDriver();
                    }
                }
            }
        }

        /// <summary>
        /// Both values are optional: name may have at most 64 characters and inn must be exactly 12
        /// digits, so "12345" or a 65-character name returns false before any driver call. When
        /// both are empty nothing is sent. SendFnTag skips an empty value, so either one can be
        /// sent alone. The result is judged only by errors being empty afterwards, so text already
        /// in errors on entry also gives false.
        /// </summary>
        private bool SendCustomerContacts(string name, string inn, ref string errors)
        {
            if (!string.IsNullOrEmpty(name) && name.Length > 64)
            {
                errors = "Не удалось подключиться к устройству: ";
                return false;
            }
            if (!string.IsNullOrEmpty(inn))
            {
                if (inn.Length != 12 || inn.Any(c => !char.IsDigit(c)))
                {
                    errors = "ИНН кассира может состоять только из 12 цифр";
                    return false;
                }
            }
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(inn))
            {
                return true;
            }
            this.SendFnTag(1021, eFnTagType.String, name, false, ref errors);
            this.SendFnTag(1203, eFnTagType.String, inn, false, ref errors);
            return string.IsNullOrEmpty(errors);
        }

        /// <summary>
        /// Converts the baud enum to the driver's speed index, counting up from 0 for 2400 to 6 for
        /// 115200; any other value falls back to 1, the same code as 4800.
        /// </summary>
        private int ConvertBaudRateToCode(Melmebex.Core.Enums.eBaudValues baudRate)
        {
            int result;
            switch (baudRate)
            {
                case Melmebex.Core.Enums.eBaudValues.B2400:
                    result = 0;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B4800:
                    result = 1;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B9600:
                    result = 2;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B19200:
                    result = 3;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B38400:
                    result = 4;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B57600:
                    result = 5;
                    break;
                case Melmebex.Core.Enums.eBaudValues.B115200:
                    result = 6;
                    break;
                default:
                    result = 1;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns true when the driver returns zero or a code listed in emptyResultCode. For any
        /// other code it appends "MethodName: description" to error, or starts error with it when
        /// empty, and returns false. For example, two failing calls sharing one empty string leave
        /// it as "FNSendTag: …" followed by a newline and the second message. An exception from the
        /// call is appended the same way using its message.
        /// </summary>
        private bool InvokeDeviceFunction(Func<int> driverMethod, ref string error, bool log = false, int[] emptyResultCode = null)
        {
            bool result;
            try
            {
                // The log flag selects Trace when true and Debug when false.
                ShtrihMFiscalRegister.logger.Log((!log) ? NLog.LogLevel.Debug : NLog.LogLevel.Trace, "****************" + driverMethod.Method.Name);
                int driverResult = driverMethod();
                if (driverResult != 0)
                {
                    // This is queried before the tolerated-code check, so even codes in
                    // emptyResultCode log a warning and set base.Error.
                    ErrorInfo errorInfo = this.GetLastErrorInfo();
                    if (emptyResultCode == null || !emptyResultCode.Contains(driverResult))
                    {
                        if (string.IsNullOrEmpty(error))
                        {
                            error = driverMethod.Method.Name + ": " + errorInfo.Descripttion;
                        }
                        else
                        {
                            error = error + Environment.NewLine + driverMethod.Method.Name + ": " + errorInfo.Descripttion;
                        }
                        result = false;
                        return result;
                    }
                    ShtrihMFiscalRegister.logger.Debug(string.Format("Код ошибки драйвера: {0} в методе драйвера: {1}", driverResult, driverMethod.Method.Name));
                }
                else
                {
                    // Only a zero code clears base.Error; a tolerated nonzero code leaves the text
                    // written by GetLastErrorInfo.
                    base.Error = string.Empty;
                }
                result = true;
            }
            catch (Exception ex)
            {
                ShtrihMFiscalRegister.logger.Warn(ex, "Ошибка во время выполенения метода драйвера");
                if (string.IsNullOrEmpty(error))
                {
                    error = driverMethod.Method.Name + ": " + ex.Message;
                }
                else
                {
                    error = error + Environment.NewLine + driverMethod.Method.Name + ": " + ex.Message;
                }
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads the code and description from the driver after a failed call. base.Error gets a
        /// fallback text when the description is empty, while the returned ErrorInfo keeps the raw
        /// text. If reading the properties throws, a default ErrorInfo is returned and base.Error
        /// is left unchanged.
        /// </summary>
        private ErrorInfo GetLastErrorInfo()
        {
            ErrorInfo result;
            try
            {
                int driverResultCode = this.driver.ResultCode;
                string text = this.driver.ResultCodeDescription;
                ShtrihMFiscalRegister.logger.Warn(string.Format("Ошибка драйвера. Code: {0}, Error: {1}", driverResultCode, text));
                base.Error = (string.IsNullOrEmpty(text) ? "Неопознанная ошибка драйвера" : text);
                result = new ErrorInfo(driverResultCode, text);
            }
            catch (Exception ex)
            {
                ShtrihMFiscalRegister.logger.Warn(ex, "Ошибка получения ошибки драйвера");
                result = new ErrorInfo();
            }
            return result;
        }

        /// <summary>
        /// Null values and empty strings are skipped without touching the driver. TagNumber and
        /// TagType are set before the value, and isTransaction chooses FNSendTagOperation over
        /// FNSendTag. For a type outside the switch, no value property is set but the send still
        /// runs. Driver failures reach error through InvokeDeviceFunction. A conversion exception,
        /// such as Convert.ToInt32 on non-numeric text, is only logged and leaves error unchanged.
        /// </summary>
        private void SendFnTag(int tagId, eFnTagType valueType, object value, bool isTransaction, ref string error)
        {
            if (value == null)
            {
                return;
            }
            string text = value as string;
            if (text != null)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
            }
            ShtrihMFiscalRegister.logger.Debug(string.Format("SetFiscalRegisterDriverProperty(tagId: {0}, valueType: {1}, value: {2})", tagId, valueType, value));
            try
            {
                this.driver.TagNumber = tagId;
                this.driver.TagType = (int)valueType;
                switch (valueType)
                {
                    case eFnTagType.Byte:
                    case eFnTagType.UInt16:
                    case eFnTagType.UInt32:
                        this.driver.TagValueInt = Convert.ToInt32(value);
                        break;
                    case eFnTagType.UnixTime:
                        this.driver.TagValueDateTime = Convert.ToDateTime(value);
                        break;
                    case eFnTagType.String:
                        this.driver.TagValueStr = Convert.ToString(value);
                        break;
                }
                if (isTransaction)
                {
                    this.InvokeDeviceFunction(this.driver.FNSendTagOperation, ref error, false, null);
                }
                else
                {
                    this.InvokeDeviceFunction(this.driver.FNSendTag, ref error, false, null);
                }
            }
            catch (Exception ex)
            {
                ShtrihMFiscalRegister.logger.Warn(ex, "Ошибка записи данных на фискальный аккумулятор");
            }
        }

        /// <summary>
        /// Three independent queries each fill their own fields only when they succeed, so a
        /// partial result is possible. Their failure messages are appended to the error passed in,
        /// which becomes Error. FNFindDocument runs directly after FNGetStatus, with no driver
        /// property changed in between. An exception discards everything gathered and returns only
        /// its message.
        /// </summary>
        private FiscalRegisterDocumentResult GetLastDocumentResult(string error = null)
        {
            ShtrihMFiscalRegister.logger.Debug("Запрос информации об операции");
            FiscalRegisterDocumentResult result;
            try
            {
                FiscalRegisterDocumentResult fiscalRegisterDocumentResult = new FiscalRegisterDocumentResult();
                if (InvokeDeviceFunction(this.driver.FNGetStatus, ref error, false, null))
                {
                    fiscalRegisterDocumentResult.FdNumber = new uint?((uint)driver.DocumentNumber);
                }

                if (InvokeDeviceFunction(this.driver.FNFindDocument, ref error, false, null))
                {
                    fiscalRegisterDocumentResult.FdDate = (this.driver.Date.Add(this.driver.Time.TimeOfDay));
                    fiscalRegisterDocumentResult.FiscalSign = this.driver.FiscalSignAsString;
                }

                if (InvokeDeviceFunction(this.driver.FNGetCurrentSessionParams, ref error, false, null))
                {
                    fiscalRegisterDocumentResult.ShiftNumber = ((uint)this.driver.SessionNumber);
                }

                fiscalRegisterDocumentResult.Error = error;
                result = fiscalRegisterDocumentResult;
            }
            catch (Exception ex)
            {
                ShtrihMFiscalRegister.logger.Warn(ex, "Ошибка получения информации об операции");
                result = new FiscalRegisterDocumentResult
                {
                    Error = "Ошибка получения информации об операции: " + ex.Message
                };
            }
            return result;
        }

        /// <summary>
        /// Empty descriptions log at Info with the text "null"; any other description logs at Warn.
        /// </summary>
        private void LogDeviceMessage(string division, string description)
        {
            ShtrihMFiscalRegister.logger.Log(string.IsNullOrEmpty(description) ? NLog.LogLevel.Info : NLog.LogLevel.Warn, division + " ==> " + (string.IsNullOrEmpty(description) ? "null" : description));
        }

        /// <summary>
        /// Row, table and field are set on the driver before ReadTable, which consumes them. On
        /// failure -1 is returned and the error text is discarded, though base.Error is still set
        /// by GetLastErrorInfo.
        /// </summary>
        private int ReadFnValue(int tableNumber, int rowNumber, int fieldNumber)
        {
            ShtrihMFiscalRegister.logger.Debug(string.Format("GetFieldStructParam(tableNumber: {0}, rowNumber: {1}, fieldNumber: {2})", tableNumber, rowNumber, fieldNumber));
            int result;
            this.driver.TableNumber = tableNumber;
            this.driver.RowNumber = rowNumber;
            this.driver.FieldNumber = fieldNumber;
            string error = string.Empty;
            if (this.InvokeDeviceFunction(this.driver.ReadTable, ref error, false, null))
            {
                result = this.driver.ValueOfFieldInteger;
            }
            else
            {
                result = -1;
            }
            return result;
        }

        #endregion

    }
}
