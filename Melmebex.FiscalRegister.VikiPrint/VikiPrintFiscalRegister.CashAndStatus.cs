/*
 * Reprints a stored fiscal document, records cash deposits and withdrawals, and collects a full
 * device status for this fiscal register driver. Each public method logs its call and takes
 * syncLock, which serializes it with any other code that locks the same object on the shared
 * connection. When Settings.ReleaseConnection is set, a method connects through TryConnect first
 * and calls connection.CanRead in its finally block. Failures come back as result objects with
 * Error filled in, and caught exceptions are logged as warnings and turned into such results.
 * GetFullInformation sends a fixed series of queries and stops at the first reply that
 * ValidateResult rejects. It then copies device data from lastResult after ReadDeviceInfo.
 */
#region

using System;
using System.Collections.Generic;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

#endregion

namespace Melmebex.FiscalRegister.VikiPrint
{
	public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister, IDevice, IDisposable
	{
		/// <summary>
		/// Reads the TLV records of the document with the given number through ReadTlvRecords and
		/// turns them into text with BuildReceipt. It prints that text left-aligned and wrapped
		/// through PrintText, then passes the print result to FillResult.
		/// </summary>
		public BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
		{
            logger.Debug(LogStrings.PrintDocumentByNumberNo.FormatString(number));

            lock (syncLock)
			{
			    BaseFiscalRegisterResult result;
			    try
			    {
			        // The connection is opened here only when ReleaseConnection is set. Otherwise
			        // the existing connection is used as it is.
			        if (Settings.ReleaseConnection)
			        {
			            string error;
			            if (!TryConnect(out error))
			            {
			                // This early return is inside the try, so the finally block still runs
			                // and calls CanRead when connection is not null, even though the
			                // connect attempt failed.
			                return new BaseFiscalRegisterResult { Error = error };
			            }
			        }
			        // msg must be initialised because ReadTlvRecords takes it by ref. On failure
			        // its value becomes the returned Error.
			        string msg = String.Empty;
			        List<TLVData> tlv;
			        if (!ReadTlvRecords(number, true, out tlv, ref msg))
			        {
			            return new BaseFiscalRegisterResult { Error = msg };
			        }

			        var textResult = BuildReceipt(tlv);

                    // The whole receipt text is logged before printing, so a failed print can be
                    // compared with the text that was sent.
                    logger.Debug(LogStrings.PrintedDocument + textResult);

                    result = PrintText(textResult, eAlignType.Left, eWrapType.Wrap, 1, true);
                    FillResult(result, false);
			    }
			    catch (Exception ex)
			    {
			        logger.Warn(ex, "Unknown error");
			        result = new BaseFiscalRegisterResult() { Error = LogStrings.NotificationErrorDuringExecution + ex.Message };
			    }
			    finally
			    {
			        // finally runs on every exit from the try, including the early returns, so
			        // CanRead is called on each path once a connection object exists.
			        if (Settings.ReleaseConnection && connection != null)
			        {
			            connection.CanRead();
			        }
			    }

			    return result;
			}
		}

		
		#region ICashRegister

		/// <summary>
		/// Sequence: connect if needed, check device status, send a LineItemCommand flagged
		/// IncomeDocument with the cashier name and INN, then send the sum through SendAmount. The
		/// SendAmount result is what the caller gets.
		/// </summary>
		public BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn)
		{
            logger.Debug(LogStrings.CashIncome.FormatString(sum, cashierName, cashierInn));

            lock (syncLock)
			{
			    BaseFiscalRegisterResult result;
			    try
			    {
			        string error;

			        if (Settings.ReleaseConnection)
			        {
			            if (!TryConnect(out error))
			            {
			                return new BaseFiscalRegisterResult { Error = error };
			            }
			        }

			        // No command is sent unless TryReadStatus succeeds. Its error text is returned
			        // as it is.
			        if (!TryReadStatus(out error))
			        {
			            return new BaseFiscalRegisterResult { Error = error };
			        }

			        FiscalMessage message;
			        BaseFiscalRegisterResult res = ExecuteCommand(new LineItemCommand(AttributeFlags.IncomeDocument, cashierName, cashierInn, null, null), out message);
			        // If the header command fails, its own result is returned and SendAmount is
			        // not called, so no amount reaches the device.
			        if (!res.Success)
			        {
			            return res;
			        }
			        result = SendAmount(sum);
			}
			   
			    catch (Exception ex)
			    {
			        // The exception is logged with a fixed label, and its message is appended to
			        // the notification text in the returned Error.
			        logger.Warn(ex, "CashIncome");
			        result = new BaseFiscalRegisterResult() { Error = LogStrings.NotificationErrorDuringExecution + ex.Message };
			    }
			    finally
			    {
			        if (Settings.ReleaseConnection && connection != null)
			        {
			            connection.CanRead();  
			        }
			    }

                return result;
			}
		}

		
		/// <summary>
		/// Same sequence as CashIncome, except that the LineItemCommand carries the InvestDocument
		/// flag. Connect, status check, header command, then SendAmount with the sum.
		/// </summary>
		public BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn)
		{
            logger.Debug(LogStrings.CashOutcome.FormatString(sum, cashierName, cashierInn));

            lock (syncLock)
			{
			    BaseFiscalRegisterResult result;
			    try
			    {
			        if (Settings.ReleaseConnection)
			        {
			            string error;
			            if (!TryConnect(out error))
			            {
			                return new BaseFiscalRegisterResult { Error = error };
			            }
			        }

			        string err;
			        if (!TryReadStatus(out err))
			        {
			            return new BaseFiscalRegisterResult { Error = err };
			        }

			        FiscalMessage message;
			        BaseFiscalRegisterResult res = ExecuteCommand(
			            new LineItemCommand(AttributeFlags.InvestDocument, cashierName, cashierInn, null, null), out message);
			        // A failed header command ends the operation with that command's result,
			        // before any amount is sent.
			        if (!res.Success)
			        {
			            return res;
			        }

			        result = SendAmount(sum);
                }
			    catch (Exception ex)
			    {
			        logger.Warn(ex, LogStrings.NotificationErrorCashOutcome);
			        result = new BaseFiscalRegisterResult() { Error = LogStrings.NotificationErrorDuringExecution + ex.Message };
			    }
			    finally
			    {
			        if (Settings.ReleaseConnection && connection != null)
			        {
			            connection.CanRead(); 
			        }
			    }

                return result;
			}
		}

        /// <summary>
        /// Builds a FullStatus by querying the device one value at a time. Each reply that fails
        /// ValidateResult returns a new FullStatus holding only the error, and every field already
        /// gathered is discarded.
        /// </summary>
        public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
		{
            logger.Debug(LogStrings.GetFullInformation);

            lock (syncLock)
			{
			    FullStatus result;
			    try
			    {
			        string connectError;
			        if (Settings.ReleaseConnection && !TryConnect(out connectError))
			        {
			            return new FullStatus() { Error = connectError };
			        }

			        // error is passed by ref to every ValidateResult call. Whatever value it holds
			        // after the last query is stored in fullStatus.Error near the end.
			        string error = String.Empty;
			        var fullStatus = new FullStatus();
			        fullStatus.Kkm = Name;

			            #region CashBalance

			            // Every query goes through connection.Process with the same arguments
			            // (false, false, 6). A reply that passes validation but is not IsSuccess
			            // leaves its field at the default, and the method moves on.
			            var reply = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.CashBalance, null), false, false, 6));
			            if (!ValidateResult(reply.Packet, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (reply.Packet.IsSuccess)
			            {
                            // A missing amount in a successful reply becomes 0.
                            fullStatus.CashBalance = reply.Amount.GetValueOrDefault();
			            }

			            #endregion

			            #region TaxationType, AgentSign

			            reply = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.RegistrationParameters, null), false, false, 6));
			            if (!ValidateResult(reply.Packet, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            // Taxation type and agent sign are filled in only when the reply carries
			            // Details. GetAgentSign derives the sign from Details.Request.
			            if (reply.Packet.IsSuccess && reply.Details != null)
			            {
			                fullStatus.TaxationType = reply.Details.TaxationType;
			                fullStatus.AgentSign = GetAgentSign(reply.Details.Request);
			            }

			            #endregion

			            #region ShiftState

			            // ReadStatus may return null, and that case is checked below before its
			            // flags are read.
			            var status = ReadStatus();
			            var fiscalResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(21, 0, 0), false, false, 6), 0);
			            if (!ValidateResult(fiscalResponse.Frame, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (fiscalResponse.Frame.IsSuccess)
			            {
			                // If the status read above has the OpenShift flag, the shift is
			                // reported Open whatever the device reply says. Otherwise the state
			                // comes from the reply and is null when it has no Shift.
			                fullStatus.ShiftState = status != null && status.Details.HasFlag(Features.OpenShift) ? eShiftState.Open : fiscalResponse.Shift?.State;
			                // The shift number falls back to 0 when the reply has no Shift part.
			                fullStatus.ShiftNumber = fiscalResponse.Shift?.Number ?? 0;
			            }

			            #endregion

			            #region FdUnsend

			            fiscalResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(19, 0, 0), false, false, 6), 0);
			            if (!ValidateResult(fiscalResponse.Frame, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (fiscalResponse.Frame.IsSuccess)
			            {
                            // With no ShiftDetails in the reply, the unsent count is 0 and the
                            // from-date stays null.
                            fullStatus.FdUnsendCount = fiscalResponse.ShiftDetails?.BackupId ?? 0;
                            fullStatus.FdUnsendFrom = fiscalResponse.ShiftDetails?.BackupDate;
			            }

			            #endregion

			            #region FdLastDoc

			            fiscalResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(7, 0, 0), false, false, 6), 0);
			            if (!ValidateResult(fiscalResponse.Frame, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (fiscalResponse.Frame.IsSuccess)
			            {
			                // FdLastDoc is changed only when the reply carries a Sequence, so
			                // otherwise it keeps its default.
			                if (fiscalResponse.Sequence.HasValue)
			                {
			                    fullStatus.FdLastDoc = fiscalResponse.Sequence.Value;
			                }
			            }
			            #endregion

			            #region FdNumber, FiscalSign

			            var record = new ResponseRecord(connection.Process(new StatusRequestCommand(), false, false, 6));
			            if (!ValidateResult(record.Frame, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (record.Frame.IsSuccess)
			            {
                            // A missing Reference gives FdNumber 0, and FiscalSign takes
                            // Description as it is, including null.
                            fullStatus.FdNumber = record.Reference.GetValueOrDefault();
                            fullStatus.FiscalSign = record.Description;
			            }

			            #endregion

			            #region FdDate

			            reply = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.DateTime, null), false, false, 6));
			            if (!ValidateResult(reply.Packet, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (reply.Packet.IsSuccess)
			            {
                            // When the reply has no timestamp, FdDate falls back to the local
                            // clock of this computer, not the device's.
                            fullStatus.FdDate = reply.Timestamp ?? DateTime.Now;
			            }

			            #endregion

			            #region CompanyName

			            // The company name is read in two parts, index 0 and then index 1, and the
			            // second query appends to the first.
			            var parser = new ReplyParser(connection.Process(new IntegerCommand(22, 0), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (parser.Request.IsSuccess)
			            {
			                fullStatus.CompanyName = parser.Text?.Trim();
			            }
                        
			            #endregion

			            #region + CompanyName

			            parser = new ReplyParser(connection.Process(new IntegerCommand(22, 1), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }

			            if (parser.Request.IsSuccess && !string.IsNullOrEmpty(parser.Text))
			            {
			                // Example: parts "ABC" and " Ltd " give "ABC Ltd". If the first part
			                // is empty, only "Ltd" is kept. An empty second part leaves the name
			                // unchanged.
			                fullStatus.CompanyName = string.IsNullOrEmpty(fullStatus.CompanyName) ? parser.Text.Trim() : fullStatus.CompanyName + @" " + parser.Text.Trim();
			            }
			            #endregion

			            #region OfdServer

			            parser = new ReplyParser(connection.Process(new IntegerCommand(23, 0), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (parser.Request.IsSuccess)
			            {
			                fullStatus.OfdServer = parser.Text;
			            }

			            #endregion

			            #region OfdPort

			            parser = new ReplyParser(connection.Process(new IntegerCommand(24, 0), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (parser.Request.IsSuccess)
			            {
			                fullStatus.OfdPort = parser.Text;
			            }

			            #endregion

			            #region OfdEmailSender

			            parser = new ReplyParser(connection.Process(new IntegerCommand(25, 0), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (parser.Request.IsSuccess)
			            {
			                fullStatus.OfdEmailSender = parser.Text;
			            }

			            #endregion

			            #region InstallPlace

			            parser = new ReplyParser(connection.Process(new IntegerCommand(26, 0), false, false, 6));
			            if (!ValidateResult(parser.Request, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (parser.Request.IsSuccess)
			            {
			                fullStatus.InstallPlace = parser.Text;
			            }

			            #endregion

			            #region DateTime

			            // The device clock is read with an Info print command that has an empty
			            // payload.
			            var timestampRecord = new TimestampRecord(connection.Process(new PrintCommand(eCommandType.Info, new byte[0]), false, false, 6));
			            if (!ValidateResult(timestampRecord.Frame, ref error))
			            {
			                return new FullStatus() { Error = error };
			            }
			            if (timestampRecord.Frame.IsSuccess)
			            {
                            // A reply without a timestamp yields DateTime.MinValue rather than
                            // null.
                            fullStatus.DateTimeKkm = timestampRecord.Timestamp ?? DateTime.MinValue;
			            }

			            #endregion

                        // The fields below are copied from lastResult as it stands after
                        // ReadDeviceInfo returns. Moving this call after the copies would report
                        // the values lastResult held before.
                        ReadDeviceInfo();

                        fullStatus.DriverVersion = lastResult.DriverVersion;
                        fullStatus.CompanyInn = lastResult.CompanyInn;
                        fullStatus.SerialNumber = lastResult.SerialNumber;
                        fullStatus.ModelName = lastResult.ModelName;
                        fullStatus.FirmwareVersion = lastResult.FirmwareVersion;
                        fullStatus.FnEnd = lastResult.FnEnd;
                        fullStatus.FnNumber = lastResult.FnNumber;
                        fullStatus.FfdVersion = lastResult.FfdVersion;
                        fullStatus.RegNumber = lastResult.RegNumber;
                        fullStatus.OfdInn = lastResult.OfdInn;
                        fullStatus.OfdName = lastResult.OfdName;
                        fullStatus.InstallAdress = lastResult.InstallAdress;
                        fullStatus.LineLength = lastResult.LineLength;

			        // The final value of error is stored even on success. This lets a message from
			        // a passed validation reach the caller alongside the data.
			        fullStatus.Error = error;

                    // The complete status is logged at Info level before it is returned.
                    logger.Info(LogStrings.FullStatusLog.FormatString(fullStatus));
			        
			        result = fullStatus;
			    }
			    catch (Exception ex)
			    {
			        logger.Warn(ex, LogStrings.NotificationErrorUnknown);
			        // Any exception discards the partial status and returns only the error text
			        // with the exception message.
			        result = new FullStatus() { Error = LogStrings.NotificationErrorGettingFull + ex.Message };
			    }
			    finally
			    {
			        if (Settings.ReleaseConnection && connection != null)
			        {
			            connection.CanRead();
			        }
			    }
			    return result;

            }
		}
		#endregion
	}
}
