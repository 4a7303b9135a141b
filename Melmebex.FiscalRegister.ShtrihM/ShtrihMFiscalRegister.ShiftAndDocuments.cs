/*
 * Implements the Shtrih-M fiscal register's barcode printing, shift closing, connection setup and
 * reading of fiscal documents as TLV, all through one shared DrvFR driver instance. Each operation
 * works by setting driver properties and then calling a driver method through
 * InvokeDeviceFunction, which reports success and fills an error string. Closing a shift resolves
 * any pending document, checks the session state, begins the close, sends the cashier data,
 * snapshots the shift totals and only then sends the final close command. Reading TLV calls the
 * driver repeatedly while the register mode reports DataPartsLeft.
 */
using DrvFRLib;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System;
using System.Collections.Generic;
using System.Text;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        /// <summary>
        /// Prints a barcode and returns false with errorString set on failure. Only PDF417 reaches
        /// the alignment and Print2DBarcode step at the end; every other supported type returns
        /// from its own driver call inside the switch.
        /// </summary>
        private bool PrintBarcodeWithAlignment(string codeString, eBarcodeType barcodeType, eAlignType aligmentType, ref string errorString)
        {
            // A symbology of Token.Unsupported stops the method before any driver property is
            // touched.
            Token barcodeSymbology = FiscalExtensions.ToBarcodeSymbology(barcodeType);
            if (barcodeSymbology == Token.Unsupported) {
                errorString = string.Format("Тип штрих-кода {0} не поддерживается: {1}", barcodeType, codeString);
                return false;
            }
            Version installedVersion;
            // The minimum driver version check runs only when DriverVersion parses; an unparsable
            // version string skips it and printing proceeds.
            if (Version.TryParse(driver.DriverVersion, out installedVersion)) {
                switch (barcodeType) {
                    case eBarcodeType.EAN8:
                    case eBarcodeType.QR:
                        // Compares against the driverVersion field, so EAN8 and QR are refused
                        // when the installed driver is older than that value.
                        if (installedVersion < driverVersion) {
                            errorString = "Версия драйвера ФР не поддерживает работу с QR-кодами. Обновите драйвер ФР до версии не ниже 1.0.31.0";
                            return false;
                        }
                        break;
                }
            }
            // BarCode is set for every type, including PDF417, which also sends its data as a
            // block.
            driver.BarCode = codeString;
            switch (barcodeType) {
                case eBarcodeType.PDF417:
                    driver.BlockType = 0;
                    // The code string is sent as UTF-8 bytes in space-separated hex, for example
                    // "AB" becomes "41 42".
                    driver.BlockDataHex = BitConverter.ToString(Encoding.UTF8.GetBytes(codeString)).Replace("-", " ");
                    driver.BlockNumber = 0;
                    // The data is loaded into block 0 first; if that fails, the 2D print is never
                    // attempted.
                    if (!InvokeDeviceFunction(driver.LoadBlockData, ref errorString, false, null)) {
                        return false;
                    }
                    driver.BarcodeParameter3 = 18;
                    driver.BarcodeParameter5 = 2;
                    driver.PrintBarcodeText = 0;
                    break;
                case eBarcodeType.EAN8:
                case eBarcodeType.UPCA:
                    driver.LineNumber = 10;
                    driver.BarcodeType = (int)FiscalExtensions.ToBarcodeKind(barcodeType);
                    // EAN8 and UPCA use the linear print path with a barcode kind mapped from the
                    // enum rather than the symbology token.
                    return InvokeDeviceFunction(driver.PrintBarcodeLine, ref errorString, false, null);
                case eBarcodeType.Graph:
                    driver.LineNumber = 10;
                    return InvokeDeviceFunction(driver.PrintBarcodeGraph, ref errorString, false, null);
                case eBarcodeType.EAN13:
                    return InvokeDeviceFunction(driver.PrintBarCode, ref errorString, false, null);
                default:
                    // The default path passes the symbology token as the barcode type and starts
                    // at block 0, with the length counted in characters of codeString.
                    driver.BarcodeType = (int)barcodeSymbology;
                    driver.BarcodeDataLength = codeString.Length;
                    driver.BarcodeStartBlockNumber = 0;
                    return InvokeDeviceFunction(driver.PrintBarcodeUsingPrinter, ref errorString, false, null);
            }
            // LEFT maps to baLeft, RIGHT maps to baRight, and any other value, including CENTER,
            // falls back to baCenter.
            driver.BarcodeAlignment = (aligmentType == eAlignType.LEFT) ? TBarcodeAlignment.baLeft : ((aligmentType == eAlignType.RIGHT) ? TBarcodeAlignment.baRight : TBarcodeAlignment.baCenter);
            return InvokeDeviceFunction(driver.Print2DBarcode, ref errorString, false, null);
        }

        /// <summary>
        /// Builds the shift totals from the device registers. Counts come from operation registers
        /// and amounts come from cash registers 69 to 96, read in a fixed order, one group for each
        /// receipt type.
        /// </summary>
        private ShiftOperations BuildShiftOperations()
        {
            ShiftOperations shiftOperations = new ShiftOperations();
            int cashIncomeCount = ReadOperationRegister(69);
            decimal cashIncomeSum = ReadCashBalance(70, false);
            int cashOutcomeCount = ReadOperationRegister(71);
            decimal cashOutcomeSum = ReadCashBalance(72, false);
            decimal saleCash = ReadCashBalance(73, false);
            decimal saleCard = ReadCashBalance(74, false);
            decimal salePrepaid = ReadCashBalance(75, true);
            decimal saleCredit = ReadCashBalance(76, true);
            decimal saleOther = ReadCashBalance(77, true);
            int saleCount = ReadOperationRegister(78);
            decimal buyCash = ReadCashBalance(79, false);
            decimal buyCard = ReadCashBalance(80, false);
            decimal buyPrepaid = ReadCashBalance(81, true);
            decimal buyCredit = ReadCashBalance(82, true);
            decimal buyOther = ReadCashBalance(83, true);
            int buyCount = ReadOperationRegister(84);
            decimal retSaleCash = ReadCashBalance(85, false);
            decimal retSaleCard = ReadCashBalance(86, false);
            decimal retSalePrepaid = ReadCashBalance(87, true);
            decimal retSaleCredit = ReadCashBalance(88, true);
            decimal retSaleOther = ReadCashBalance(89, true);
            int retSaleCount = ReadOperationRegister(90);
            decimal retBuyCash = ReadCashBalance(91, false);
            decimal retBuyCard = ReadCashBalance(92, false);
            decimal retBuyPrepaid = ReadCashBalance(93, true);
            decimal retBuyCredit = ReadCashBalance(94, true);
            decimal retBuyOther = ReadCashBalance(95, true);
            int retBuyCount = ReadOperationRegister(96);
            // Each Sum is the total of the five payment amounts; for example, cash 100 plus card
            // 50 with the other three at 0 gives 150.
            shiftOperations.ReceiptSell = new SellTotal()
            {
                Count = saleCount,
                CardAmount = saleCard,
                CashAmount = saleCash,
                PrepaidAmount = salePrepaid,
                CreditAmount = saleCredit,
                OtherAmount = saleOther,
                Sum = saleCash + saleCard + salePrepaid + saleCredit + saleOther
            };
            shiftOperations.CashIncome = new ShiftOperationItemBase()
            {
                Count = cashIncomeCount,
                Sum = cashIncomeSum
            };
            shiftOperations.CashOutcome = new ShiftOperationItemBase()
            {
                Count = cashOutcomeCount,
                Sum = cashOutcomeSum
            };
            shiftOperations.ReceiptBuy = new SellTotal()
            {
                Count = buyCount,
                CardAmount = buyCard,
                CashAmount = buyCash,
                PrepaidAmount = buyPrepaid,
                CreditAmount = buyCredit,
                OtherAmount = buyOther,
                Sum = buyCash + buyCard + buyPrepaid + buyCredit + buyOther
            };
            shiftOperations.ReceiptReturnBuy = new SellTotal()
            {
                Count = retBuyCount,
                CardAmount = retBuyCard,
                CashAmount = retBuyCash,
                PrepaidAmount = retBuyPrepaid,
                CreditAmount = retBuyCredit,
                OtherAmount = retBuyOther,
                Sum = retBuyCash + retBuyCard + retBuyPrepaid + retBuyCredit + retBuyOther
            };
            shiftOperations.ReceiptReturnSell = new SellTotal()
            {
                Count = retSaleCount,
                CardAmount = retSaleCard,
                CashAmount = retSaleCash,
                PrepaidAmount = retSalePrepaid,
                CreditAmount = retSaleCredit,
                OtherAmount = retSaleOther,
                Sum = retSaleCard + retSaleCash + retSalePrepaid + retSaleCredit + retSaleOther
            };
            return shiftOperations;
        }

        /// <summary>
        /// Returns a CloseShiftResult in every case. Failures and exceptions come back as a result
        /// whose Error is set, never as a thrown exception.
        /// </summary>
        private CloseShiftResult CloseShift2(string cashierName, string cashierINN, bool checkShiftState)
        {
            CloseShiftResult result = null;
            logger.Debug($"cashierName={cashierName},cashierINN={cashierINN},checkShiftState={checkShiftState}");
            try
            {
                string errorString;
                // A pending document must be resolved first, or the shift is not closed at all.
                if (!ResolvePendingDocument(out errorString)) {
                    result = new CloseShiftResult() { Error = errorString };
                    return result;
                }
                // result1 carries the error text of every following driver call, so each failure
                // branch returns the message from the step that failed.
                string result1 = string.Empty;
                // If the session parameters cannot be read, the state check is skipped and closing
                // continues.
                if (InvokeDeviceFunction(driver.FNGetCurrentSessionParams, ref result1, false, null)) {
                    // When EnsureReadyState returns true the state is treated as Expired;
                    // otherwise the state reported by the driver is used, and only Closed is
                    // rejected.
                    eShiftState shiftState = EnsureReadyState() ? eShiftState.Expired : (eShiftState)driver.FNSessionState;
                    if (shiftState == eShiftState.Closed) {
                        result = new CloseShiftResult() { Error = "Нельзя закрыть не открытую смену" };
                        return result;
                    }
                }
                if (!checkShiftState) {
                    WriteDefaultField(ref result1);
                }
                if (!InvokeDeviceFunction(driver.FNBeginCloseSession, ref result1, false, null)) {
                    result = new CloseShiftResult() { Error = result1 };
                    return result;
                }
                // The cashier name and INN are sent after the close has begun and before the final
                // close command.
                if (!SendCustomerContacts(cashierName, cashierINN, ref result1)) {
                    result = new CloseShiftResult() { Error = result1 };
                    return result;
                }
                // The totals are read between beginning the close and sending FNCloseSession, so
                // the returned figures are captured before the session is finished.
                ShiftOperations shiftOperations = BuildShiftOperations();
                if (!InvokeDeviceFunction(driver.FNCloseSession, ref result1, false, null)) {
                    result = new CloseShiftResult() { Error = result1 };
                    return result;
                }
                // The result is built from the last document data, and then the totals read
                // earlier are attached to it.
                CloseShiftResult shiftResult = new CloseShiftResult(GetLastDocumentResult(result1));
                shiftResult.ShiftOperations = shiftOperations;
                logger.Debug($"Требуются повторные попытки {nameof(CloseShift2)}: " + Extensions.ToJson(shiftResult.ShiftOperations, false, false, false, true));
                UpdateResult(shiftResult, false);
                logger.Info(string.Format("Есть незаполненные данные в {0}", shiftResult));
                result = shiftResult;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ошибка закрытия смены");
                result = new CloseShiftResult() { Error = $"Ошибка ФР: {ex.Message}" };
            }
            return result;
        }

        /// <summary>
        /// Reconnects to the register and returns true only when errorString is still empty after
        /// the connection check. The do/while(false) block lets break leave early on a connect
        /// failure while keeping one exit point.
        /// </summary>
        private bool TryConnect2(out string errorString)
        {
            bool result = false;
            logger.Debug("Establish");
            errorString = string.Empty;
            try
            {
                string errorMsg;
                do
                {
                    // The existing connection is dropped first, and a new DrvFR is created only
                    // when none exists.
                    DisconnectDriver();
                    if (driver == null)
                    {
                        driver = new DrvFR();
                    }
                    if (!TryConnect(out errorMsg))
                    {
                        errorString = errorMsg;
                        logger.Debug("Не удалось подключиться к ККМ: " + errorMsg);
                        result = false;
                        break;
                    }
                    ConfigureConnection();
                    if (!InvokeDeviceFunction(driver.CheckConnection, ref errorString, true, null))
                    {
                        // On a failed check, the driver's result description replaces whatever
                        // InvokeDeviceFunction wrote into errorString.
                        errorString = driver.ResultCodeDescription;
                    }
                    else
                    {
                        UpdateModelName();
                    }
                    bool isConnected = string.IsNullOrEmpty(errorString);
                    // Device info is read only on the first successful connection, while
                    // lastResult is still null.
                    if (isConnected && lastResult == null)
                    {
                        ReadDeviceInfo();
                    }
                    // State is set to ConnectionEstablished or Error only on paths that reach the
                    // check; a TryConnect failure or an exception leaves it unchanged.
                    base.State = (isConnected ? eDeviceStatus.ConnectionEstablished : eDeviceStatus.Error);
                    result = isConnected;
                    logger.Debug($"isConnected={isConnected}");
                }
                while (false);
            }
            catch (Exception ex)
            {
                errorString = $"Не удалось узнать состояние подключения к ККМ.{ex.Message}";
                result = false;
                logger.Warn("Ошибка подключения к ККМ");
            }
            return result;
        }

        /// <summary>
        /// Returns null for document number 0, an empty list when the request fails, and otherwise
        /// the parsed TLV, which may be partial if a later read fails.
        /// </summary>
        private List<TLVData> GetFiscalDocumentTlv(uint fiscalReceiptNumber, ref string errorString)
        {
            logger.Debug($"FiscalHelper.GetDataByFiscalDocNumber: {fiscalReceiptNumber}");
            if (fiscalReceiptNumber == 0u) {
                return null;
            }
            driver.DocumentNumber = (int)fiscalReceiptNumber;
            if (!InvokeDeviceFunction(driver.FNRequestFiscalDocumentTLV, ref errorString, false, null)) {
                return new List<TLVData>();
            }
            StringBuilder strTLVPacketHex = new StringBuilder();
            while (true)
            {
                try
                {
                    if (!InvokeDeviceFunction(driver.FNReadFiscalDocumentTLV, ref errorString, false, null)) {
                        break;
                    }
                    string tlvDataHex = driver.TLVDataHex;
                    if (!string.IsNullOrEmpty(tlvDataHex)) {
                        // Parts are joined with single spaces, so "01 02" followed by "03" becomes
                        // "01 02 03".
                        strTLVPacketHex.Append((strTLVPacketHex.Length == 0) ? tlvDataHex : (" " + tlvDataHex));
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and swallowed, and the mode check below still decides
                    // whether to read another part.
                    logger.Error(ex, $"Ошибка получения TLV фискального документа {fiscalReceiptNumber}");
                }
                Tuple<Enums.eMode, Enums.eAdvancedMode> modes = GetEcrModes();
                // The loop keeps reading while the register reports DataPartsLeft, and stops on
                // any other mode.
                if (modes.Item1 == Enums.eMode.DataPartsLeft) {
                    continue;
                }
                break;
            }
            return TLVHelper.ParseTLVFromHEX(strTLVPacketHex.ToString());
        }

        /// <summary>
        /// Reads and discards the remaining TLV parts of a requested document until the mode leaves
        /// DataPartsLeft, or until a read call fails, in which case it returns with errorString set
        /// by that call.
        /// </summary>
        private void ReadFiscalDocument(ref string errorString)
        {
            logger.Info("FiscalRegistr.ForceDatetimeBasedPercision");
            while (true)
            {
                try
                {
                    if (!InvokeDeviceFunction(driver.FNReadFiscalDocumentTLV, ref errorString, false, null)) {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Ошибка получения TLV фискального документа");
                }
                Tuple<Enums.eMode, Enums.eAdvancedMode> resultTuple = GetEcrModes();
                if (resultTuple.Item1 != Enums.eMode.DataPartsLeft) {
                    break;
                }
            }
        }
    }
}
