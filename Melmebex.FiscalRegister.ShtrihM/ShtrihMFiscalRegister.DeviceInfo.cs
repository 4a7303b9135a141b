/*
 * Reads identifying and fiscal-storage details from the register's driver, caches them in
 * lastResult, and copies them into result objects together with the live cash balance and device
 * clock. ReadDeviceInfo makes a series of driver calls through InvokeDeviceFunction and fills a
 * field only when its call returns true. GetLastResult and UpdateResult run ReadDeviceInfo the
 * first time the cache is empty. The register readers set driver.RegisterNumber before the query
 * call and return 0 when the query fails. WaitUntilReady polls the device modes until it leaves
 * coupon or report printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.FiscalRegister.ShtrihM.Enums;
using NLog;
using Newtonsoft.Json;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        /// <summary>
        /// Polls GetEcrModes every 10 ms while the advanced mode is IssuingCoupon or PrintReport,
        /// and returns true on any other mode. With a null timeout the loop only ends when the mode
        /// changes. With a timeout of 500 it gives up once more than 500 ms have elapsed and
        /// returns false.
        /// </summary>
        private bool WaitUntilReady(int? timeout = null)
        {
            logger.Debug("WaitForDeviceReady");

            Stopwatch sWatch = new Stopwatch();
            sWatch.Start();

            do
            {
                Tuple<eMode, eAdvancedMode> allMode = GetEcrModes();

                // Only the advanced mode decides readiness; the main mode is just logged.
                switch (allMode.Item2)
                {
                    case eAdvancedMode.IssuingCoupon:
                    case eAdvancedMode.PrintReport:
                        break;
                    default:
                        {
                            logger.Debug($"WaitForDeviceReady. Device is Ready... Mode1: [{allMode.Item1}] Mode2: [{allMode.Item2}]");
                            return true;
                        }
                }

                Thread.Sleep(10);
            }
            while (timeout == null || sWatch.ElapsedMilliseconds <= timeout.Value);

            logger.Warn($"WaitForDeviceReady. Timeout: [{timeout.Value}]");
            return false;
        }

        /// <summary>
        /// Fails with comErrorMessage, which is also stored in Error, once the COM link is marked
        /// faulted. It also fails with the current Error when no driver exists and
        /// Settings.ReleaseConnection is off. Otherwise it succeeds with an empty error.
        /// </summary>
        private bool TryConnect(out string error)
        {
            if (isComFaulted)
            {
                Error = comErrorMessage;
                error = Error;
                return false;
            }

            // With ReleaseConnection on, a null driver is not treated as a failure here.
            if (driver == null && !Settings.ReleaseConnection)
            {
                error = Error;
                return false;
            }

            error = String.Empty;
            return true;
        }

        /// <summary>
        /// The driver calls are independent of each other: a failed call leaves its fields at their
        /// defaults and the next call still runs, reusing the same error string. An exception
        /// anywhere abandons the read and leaves lastResult unchanged.
        /// </summary>
        private void ReadDeviceInfo()
        {
            BaseFiscalRegisterResult fnResult = new BaseFiscalRegisterResult();

            try
            {
                string error = String.Empty;

                // regRequestResult is the same object as fnResult, so setting Kkm here sets it on
                // the cached result.
                BaseFiscalRegisterResult regRequestResult = fnResult;
                regRequestResult.Kkm = Name;

                if (InvokeDeviceFunction(driver.GetDeviceMetrics, ref error, false, null))
                {
                    fnResult.ModelName = driver.UDescription;
                }

                if (InvokeDeviceFunction(driver.GetECRStatus, ref error, false, null))
                {
                    fnResult.DriverVersion = driver.DriverVersion;
                    fnResult.FirmwareVersion = $"{driver.ECRBuild}.{driver.ECRSoftVersion}";
                    fnResult.CompanyInn = driver.INN.GetCorrectINN();
                }

                if (InvokeDeviceFunction(driver.FNGetFiscalizationResult, ref error, false, null))
                {
                    fnResult.RegNumber = driver.KKTRegistrationNumber;
                }

                if (InvokeDeviceFunction(driver.FNGetSerial, ref error, false, null))
                {
                    fnResult.FnNumber = driver.SerialNumber;
                }

                if (InvokeDeviceFunction(driver.FNGetExpirationTime, ref error, false, null))
                {
                    fnResult.FnEnd = driver.Date;
                }

                // The font type is set before GetFontMetrics, so the widths read below describe
                // font 1.
                driver.FontType = 1;

                if (InvokeDeviceFunction(driver.GetFontMetrics, ref error, false, null))
                {
                    // Characters per line are the print width divided by the character width; for
                    // example, 576 / 12 gives 48.
                    fnResult.LineLength = (uint)(driver.PrintWidth / driver.CharWidth);
                }

                // The serial number, install address, OFD INN and OFD name are all read with
                // ReadFieldString, using the same first two arguments and a different third
                // argument.
                fnResult.SerialNumber = ReadFieldString(0x12, 1, 1);

                fnResult.InstallAdress = ReadFieldString(0x12, 1, 0x11);

                // The raw format code from ReadFnValue is turned into display text by
                // GetFfdVersionName.
                int fnFormatVersion = ReadFnValue(0x0D, 1, 0x0D);
                fnResult.FfdVersion = GetFfdVersionName(fnFormatVersion);

                fnResult.OfdInn = ReadFieldString(0x12, 1, 0x13).GetCorrectINN();
                fnResult.OfdName = ReadFieldString(0x12, 1, 9);

                logger.Info($"Results of fiscal information request: {fnResult}");

                // The cache is set only after every read has finished without an exception.
                lastResult = fnResult;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"GetInitialRegInfo");
            }
        }
        /// <summary>
        /// Codes 0 to 3 map to fixed strings, 4 maps to resource string 767, and any other code
        /// gets the default string.
        /// </summary>
        private string GetFfdVersionName(int version)
        {
            switch (version)
            {
                case 0:
                    return "0x02";
                case 1:
                    return "0x0503";
                case 2:
                    return "0x105";
                case 3:
                    return "0x010D";
                case 4:
                    return ResourceStringLoader.GetString(767);
                default:
                    return "0x0003";
            }
        }

        /// <summary>
        /// Fills the cache on first use. It can still return null when ReadDeviceInfo threw.
        /// </summary>
        private BaseFiscalRegisterResult GetLastResult()
        {
            var savedFnResult = lastResult;
            if (savedFnResult is null)
            {
                ReadDeviceInfo();
            }

            return lastResult;
        }

        /// <summary>
        /// Copies the cached, rarely changing fields into fnResult, then adds fresh values for the
        /// cash balance and the device date-time. Exceptions are logged and swallowed.
        /// </summary>
        private void UpdateResult(BaseFiscalRegisterResult fnResult, bool getPowerInfo)
        {
            try
            {
                if (lastResult is null)
                {
                    ReadDeviceInfo();
                }

                BaseFiscalRegisterResult savedFnResult = lastResult;
                // If the cache is still empty after a read attempt, fnResult is returned with
                // nothing copied into it.
                if (savedFnResult is null)
                {
                    logger.Warn("GetDynamicRegInfo -> Late request. Paused.");
                    return;
                }

                fnResult.DriverVersion = lastResult.DriverVersion;
                fnResult.FirmwareVersion = lastResult.FirmwareVersion;
                fnResult.ModelName = lastResult.ModelName;
                fnResult.CompanyInn = lastResult.CompanyInn;
                fnResult.RegNumber = lastResult.RegNumber;
                fnResult.FnNumber = lastResult.FnNumber;
                fnResult.FnEnd = lastResult.FnEnd;
                fnResult.Kkm = lastResult.Kkm;
                fnResult.LineLength = lastResult.LineLength;
                fnResult.SerialNumber = lastResult.SerialNumber;

                fnResult.InstallAdress = lastResult.InstallAdress;
                fnResult.FfdVersion = lastResult.FfdVersion;
                fnResult.OfdInn = lastResult.OfdInn;
                fnResult.OfdName = lastResult.OfdName;

                // Reads register 66 when getPowerInfo is set and 29 otherwise. Because isPutNeed
                // is false, only GetCashReg is used.
                fnResult.CashBalance = ReadCashBalance(getPowerInfo ? 66 : 29, false);

                string error = String.Empty;

                // A fresh status call refreshes driver.Date and driver.Time before they are read.
                if (InvokeDeviceFunction(driver.GetECRStatus, ref error, false, null))
                {
                    DateTime regDate = driver.Date;
                    DateTime regTime = driver.Time;
                    // Takes the calendar date from Date and the time of day from Time; a date at
                    // midnight plus 14:30:05 gives that date at 14:30:05.
                    fnResult.DateTimeKkm = regDate.Add(regTime.TimeOfDay);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"GetRegInfo");
            }
        }

        /// <summary>
        /// Selects the operation register by number and then calls GetOperationReg. A failed call
        /// returns 0, which looks the same as a register holding zero.
        /// </summary>
        private int ReadOperationRegister(int operType)
        {
            string error;

            logger.Info($"GetTotalAmount. OperType: {operType}");

            error = String.Empty;

            driver.RegisterNumber = operType;

            if (InvokeDeviceFunction(driver.GetOperationReg, ref error, false, null))
            {
                int registerValue = driver.ContentsOfOperationRegister;

                logger.Info($"GetTotalAmount. OperType: {operType} RegValue: {registerValue}");

                return registerValue;
            }

            return 0;
        }

        /// <summary>
        /// Maps each non-empty agent or operator string of the position to its OperationParametrTag
        /// code. Null or empty values are left out, so an empty dictionary means the position has
        /// none of these details.
        /// </summary>
        private Dictionary<int, string> BuildAgentFields(CheckPosition position)
        {
            var paramsToRegister = new Dictionary<int, string>();

            if (!String.IsNullOrEmpty(position.TransferOperatorAddress))
            {
                paramsToRegister.Add((int)OperationParametrTag.TransferOperatorAddress, position.TransferOperatorAddress);
            }

            if (!String.IsNullOrEmpty(position.TransferOperatorInn))
            {
                paramsToRegister.Add((int)OperationParametrTag.TransferOperatorInn, position.TransferOperatorInn);
            }

            if (!String.IsNullOrEmpty(position.TransferOperatorName))
            {
                paramsToRegister.Add((int)OperationParametrTag.TransferOperatorName, position.TransferOperatorName);
            }

            if (!String.IsNullOrEmpty(position.PaymentAgentOperation))
            {
                paramsToRegister.Add((int)OperationParametrTag.PaymentAgentOperation, position.PaymentAgentOperation);
            }

            if (!String.IsNullOrEmpty(position.PaymentAgentPhone))
            {
                paramsToRegister.Add((int)OperationParametrTag.PaymentAgentPhone, position.PaymentAgentPhone);
            }

            if (!String.IsNullOrEmpty(position.ReceivePaymentsOperatorPhone))
            {
                paramsToRegister.Add((int)OperationParametrTag.ReceivePaymentsOperatorPhone, position.ReceivePaymentsOperatorPhone);
            }

            if (!String.IsNullOrEmpty(position.TransferOperatorPhone))
            {
                paramsToRegister.Add((int)OperationParametrTag.TransferOperatorPhone, position.TransferOperatorPhone);
            }

            return paramsToRegister;
        }
        /// <summary>
        /// When isPutNeed is set, it tries GetCashRegEx first and falls back to GetCashReg if that
        /// fails. It returns 0 when every attempt fails.
        /// </summary>
        private decimal ReadCashBalance(int reg, bool isPutNeed = false)
        {
            string error;

            logger.Info($"GetCashBalance. Register: {reg} Put Needed: {(isPutNeed ? "Yes" : String.Empty)}");

            error = String.Empty;

            // The register number must be set before either query, because both read
            // driver.ContentsOfCashRegister for the selected register.
            driver.RegisterNumber = reg;

            if (isPutNeed)
            {
                if (InvokeDeviceFunction(driver.GetCashRegEx, ref error, false, null))
                {
                    decimal registerValue = driver.ContentsOfCashRegister;

                    logger.Info($"GetCashBalance. Register: {reg} RegValue: {registerValue}");

                    return registerValue;
                }
            }

            if (InvokeDeviceFunction(driver.GetCashReg, ref error, false, null))
            {
                decimal registerValue = driver.ContentsOfCashRegister;

                logger.Info($"GetCashBalance. Register: {reg} RegValue: {registerValue}");

                return registerValue;
            }

            return 0;
        }
    }
}
