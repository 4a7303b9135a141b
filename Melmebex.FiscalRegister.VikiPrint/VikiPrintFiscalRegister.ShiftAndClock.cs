using System;
using System.Collections.Generic;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;

namespace Melmebex.FiscalRegister.VikiPrint
{
    public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        /// <summary>
        /// Таблица настроек печатающего устройства (<see cref="ePUParams"/>)
        /// </summary>
        private const int PrintParamsTable = 1;

        /// <summary>
        /// Закрывает смену, результат - документ закрытия и итоги смены.
        /// </summary>
        public CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            logger.Debug(string.Format("CloseShift START: cashierName = {0}, cashierInn = {1}, print = {2}", cashierName, cashierInn, print));

            lock (syncLock)
            {
                try
                {
                    string error;
                    if (Settings.ReleaseConnection && !TryConnect(out error))
                        return new CloseShiftResult() { Error = error };

                    if (Melmebex.Core.Helpers.Helpers.HasDatetimeDifference(GetDeviceDateTime, TrySetDateTime, checkTimeDifferenceInfo, out error, GetLastDateTime, true)
                        || !TryReadStatus(out error))
                        return new CloseShiftResult() { Error = error };

                    var shiftOperations = ReadShiftOperations();
                    var result = CloseShift(cashierName, cashierInn, print);
                    if (result.Success)
                        result.ShiftOperations = shiftOperations;

                    logger.Info(string.Format("CloseShift RESULT = {0}", result.ToJson(false, false, false, true)));
                    return result;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "CloseShift Exception.");
                    return new CloseShiftResult() { Error = "Неизвестный формат данных: " + ex.Message };
                }
                finally
                {
                    if (Settings.ReleaseConnection && connection != null)
                        connection.CanRead();
                }
            }
        }

        /// <summary>
        /// Итоги смены: число и сумма документов каждого типа по счётчикам ФН
        /// </summary>
        private ShiftOperations ReadShiftOperations()
        {
            return new ShiftOperations()
            {
                ReceiptSell = ReadSellTotal(AttributeFlags.DOC_CHECK_ZE),
                ReceiptReturnSell = ReadSellTotal(AttributeFlags.DOC_CHECK_VS),
                ReceiptBuy = ReadSellTotal(AttributeFlags.DOC_CHECK_POS),
                ReceiptReturnBuy = ReadSellTotal(AttributeFlags.DOC_CHECK_SV),
                CashIncome = ReadOperationTotal(AttributeFlags.IncomeDocument),
                CashOutcome = ReadOperationTotal(AttributeFlags.InvestDocument)
            };
        }

        private SellTotal ReadSellTotal(AttributeFlags documentType)
        {
            var total = ReadOperationTotal(documentType);
            return total == null ? null : new SellTotal() { Count = total.Count, Sum = total.Sum };
        }

        private ShiftOperationItemBase ReadOperationTotal(AttributeFlags documentType)
        {
            var command = new NumericParamsCommand(Constants.ach(20), (int)documentType, 0);
            return new FiscalResponse(connection.Process(command, false, false, Constants.ach(6)), 0).OperationItem;
        }

        /// <summary>
        /// Открывает порт, если он был освобождён после прошлой операции
        /// </summary>
        private bool TryConnect(out string error)
        {
            if (connection == null)
                Ping(true);

            if (connection != null && connection.IsCompleted())
            {
                error = string.Empty;
                return true;
            }

            error = string.IsNullOrEmpty(Error) ? "Устройство не подключено" : Error;
            return false;
        }

        /// <summary>
        /// Дата и время ККТ
        /// </summary>
        private DateTime? GetDeviceDateTime()
        {
            return new TimestampRecord(connection.Process(new PrintCommand(eCommandType.ReadDateTime, new byte[0]), false, false, Constants.ach(6))).Timestamp;
        }

        /// <summary>
        /// Дата и время последнего фискального документа
        /// </summary>
        private DateTime? GetLastDateTime()
        {
            return new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.LastDocumentDate, null), false, false, Constants.ach(6))).Timestamp;
        }

        /// <summary>
        /// Устанавливает дату и время ККТ (<see cref="Melmebex.Core.Helpers.Helpers.SetDateTimeDelegate"/>)
        /// </summary>
        private bool TrySetDateTime(DateTime dateTime, out string error)
        {
            error = string.Empty;
            return ValidateResult(connection.Process(new SetDateTimeCommand(dateTime), false, false, Constants.ach(6)), ref error);
        }

        /// <summary>
        /// Документы не печатаются до <see cref="ClearPrintFlags"/>
        /// </summary>
        private void SetPrintFlags()
        {
            ChangePrintParams(flags => flags | ePUParams.DoNotPrintDocuments);
        }

        private void ClearPrintFlags()
        {
            ChangePrintParams(flags => flags & ~ePUParams.DoNotPrintDocuments);
        }

        private void ChangePrintParams(Func<ePUParams, ePUParams> change)
        {
            var current = new ReplyParser(connection.Process(new IntegerCommand(PrintParamsTable, 0), false, false, Constants.ach(6)));
            if (!current.Request.IsSuccess)
                return;

            var value = (int)change((ePUParams)current.Number);
            connection.Process(new FormattedTextCommand(PrintParamsTable, value.ToString(), 0), false, false, Constants.ach(6));
        }

        /// <summary>
        /// Проверяет коды маркировки позиций в ККТ и запоминает результат проверки
        /// </summary>
        private bool ValidatePositions(List<CheckPosition> positions, ref string error)
        {
            foreach (var position in positions)
            {
                var markError = string.Empty;
                position.Nomenclature.ValidationResult = ValidateMarkingCode(ByteConversionExtensions.EscapeString(position.Nomenclature.InitialCode), ref markError);
                if (!string.IsNullOrEmpty(markError))
                {
                    error = markError;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Версия драйвера
        /// </summary>
        private string ExtractTextFromZip()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        private string GetRegistrationTypeName(eFiscalizationType registrationType)
        {
            return registrationType.GetDescription();
        }
    }
}
