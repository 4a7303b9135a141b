/*
 * Runs four operations on the fiscal register through the DrvFR driver: a report printed without
 * cleaning, a reprint of a stored fiscal document by number, and a cash deposit and withdrawal.
 * Each method follows the same sequence. It first calls TryConnect outside the lock. Then, under
 * lockObject, it reconnects if Settings.ReleaseConnection is set, calls ResolvePendingDocument,
 * sets the driver's input properties and calls InvokeDeviceFunction, then UpdateResult and
 * LogDeviceMessage. The driver's description string becomes the result's Error, and a caught
 * exception becomes an Error prefixed with a label.
 */
using System;

using Melmebex.Core.Devices.Interfaces;
using DrvFRLib;
using NLog;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : Melmebex.Core.Models.Devices.GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        public Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult XReport()
        {
            logger.Debug("XReport");
            string error;
            // The first connection check runs before lockObject is taken, so a failed connect
            // returns at once without waiting for another operation to finish.
            if (!this.TryConnect(out error))
                return new BaseFiscalRegisterResult { Error = error };
            // lockObject serialises use of the shared driver, so one thread's input properties and
            // device call cannot interleave with another's.
            lock (lockObject)
            {
                Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult res;
                try
                {
                    // With ReleaseConnection the driver is disconnected after every operation, so
                    // it must be reopened here inside the lock. An early return from here still
                    // passes through the finally block below.
                    if (this.Settings.ReleaseConnection &&
                        !this.TryConnect2(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    // A document left open on the device is resolved before the report is printed.
                    // If that fails, the operation stops and returns the resolver's error.
                    if (!this.ResolvePendingDocument(out error))
                        return new FiscalRegisterDocumentResult { Error = error };

                    string description = string.Empty;
                    this.InvokeDeviceFunction(this.driver.PrintReportWithoutCleaning, ref description, false, null);
                    // The description filled in by InvokeDeviceFunction is carried unchanged in
                    // Error before UpdateResult sees the result.
                    res = new BaseFiscalRegisterResult { Error = description };
                    this.UpdateResult(res, false);
                    this.LogDeviceMessage("XReport", description);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "XReport");
                    res = new BaseFiscalRegisterResult { Error = "XReport:" + ex.Message };
                }
                finally
                {
                    // This disconnects on every exit path from the try block, including the early
                    // returns and the exception path.
                    if (this.Settings.ReleaseConnection)
                        this.DisconnectDriver();
                }
                return res;
            }
        }

        public Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
        {
            logger.Debug("PrintDocumentByNumber("+number+")");
            string error;
            if (!this.TryConnect(out error))
                return new BaseFiscalRegisterResult { Error = error };
            lock (lockObject)
            {
                Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult res;
                try
                {
                    if (this.Settings.ReleaseConnection &&
                        !this.TryConnect2(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    if (!this.ResolvePendingDocument(out error))
                        return new FiscalRegisterDocumentResult { Error = error };
                    string description = string.Empty;
                    // The uint is cast to int. In the default unchecked context, numbers above
                    // int.MaxValue wrap to negative, so 3000000000 becomes -1294967296. In a
                    // checked context the cast throws, and the catch below returns that error.
                    this.driver.DocumentNumber = (int)number;
                    // FNPrintDocument reads the DocumentNumber set just above, which is why both
                    // steps stay inside the same lock.
                    this.InvokeDeviceFunction(this.driver.FNPrintDocument, ref description, false, null);
                    this.LogDeviceMessage("PrintDocumentByNumber", description);
                    res = new BaseFiscalRegisterResult { Error = description };
                    this.UpdateResult(res, false);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "PrintDocumentByNumber");
                    res = new BaseFiscalRegisterResult { Error = "XReport:" + ex.Message };
                }
                finally
                {
                    if (this.Settings.ReleaseConnection)
                        this.DisconnectDriver();
                }
                return res;
            }
        }

        public Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn )
        {
            logger.Debug("CashIncome(" + sum + "," + cashierName + "," + cashierInn + ")");
            string error;
            if (!this.TryConnect(out error))
                return new BaseFiscalRegisterResult { Error = error };
            lock (lockObject)
            {
                Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult res;
                try
                {
                    if (this.Settings.ReleaseConnection &&
                        !this.TryConnect2(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    string description = string.Empty;
                    // The pending document is resolved before Summ1 is set, so the deposit never
                    // goes out while another document is still open.
                    if (!this.ResolvePendingDocument(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    // Summ1 is the driver input that CashIncome reads, and the sum is passed to
                    // the device exactly as given.
                    this.driver.Summ1 = sum;
                    this.InvokeDeviceFunction(this.driver.CashIncome, ref description, false, null);
                    res = new BaseFiscalRegisterResult { Error = description };
                    // Both cash operations pass true to UpdateResult, while the report and the
                    // reprint pass false.
                    this.UpdateResult(res, true);
                    // The operation label for the device log is loaded as a resource string
                    // instead of a literal.
                    this.LogDeviceMessage(ResourceStringLoader.GetString(7362), description);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "CashIncome");
                    res = new BaseFiscalRegisterResult { Error = "CashIncome:" + ex.Message };
                }
                finally
                {
                    if (this.Settings.ReleaseConnection)
                        this.DisconnectDriver();
                }
                return res;
            }
        }

        public Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn)
        {
            logger.Debug("CashOutcome(" + sum + "," + cashierName + "," + cashierInn + ")");
            string error;
            if (!this.TryConnect(out error))
                return new BaseFiscalRegisterResult { Error = error };
            lock (lockObject)
            {
                Melmebex.Core.Models.Devices.FiscalRegister.BaseFiscalRegisterResult res;
                try
                {
                    if (this.Settings.ReleaseConnection &&
                        !this.TryConnect2(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    if (!this.ResolvePendingDocument(out error))
                        return new BaseFiscalRegisterResult { Error = error };
                    string description = string.Empty;
                    // CashOutcome reads the withdrawal amount from the same Summ1 property that
                    // CashIncome uses, so the value must be set under the lock just before the
                    // call.
                    this.driver.Summ1 = sum;
                    this.InvokeDeviceFunction(this.driver.CashOutcome, ref description, false, null);
                    res = new BaseFiscalRegisterResult { Error = description };
                    this.UpdateResult(res, true);
                    this.LogDeviceMessage(ResourceStringLoader.GetString(7241), description);
                }
                catch (Exception ex)
                {
                    // Driver or connection exceptions are logged as warnings and turned into an
                    // Error prefixed with "CashOutcome:", so callers get a result instead of an
                    // exception.
                    logger.Warn(ex, "CashOutcome");
                    res = new BaseFiscalRegisterResult { Error = "CashOutcome:" + ex.Message };
                }
                finally
                {
                    if (this.Settings.ReleaseConnection)
                        this.DisconnectDriver();
                }
                return res;
            }
        }
    }
}
