// Stand-in for the Shtrih-M COM driver DrvFRLib.DrvFR ("ДРАЙВЕР ККТ" of Shtrih-M), which cannot be had here.
// Only the members the Shtrih-M driver of Melmebex calls. Each int method returns 0 on success, otherwise an error
// code, and sets ResultCode/ResultCodeDescription; the device state lives in Ecr (one device per connection address).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrvFRLib
{
    public class DrvFR
    {
        private Ecr ecr;
        private List<byte[]> stlv;

        #region Свойства

        public int ResultCode { get; private set; }
        public string ResultCodeDescription { get; private set; } = string.Empty;

        public int Password { get; set; }
        public int ProtocolType { get; set; }
        public int Timeout { get; set; }
        public int ConnectionType { get; set; }
        public int ComNumber { get; set; }
        public int BaudRate { get; set; }
        public int TCPPort { get; set; }
        public string IPAddress { get; set; }
        public bool UseIPAddress { get; set; }

        public string UDescription { get; private set; }
        public string DriverVersion { get; private set; } = "5.17.0.1171";
        public int ECRBuild { get; private set; }
        public string ECRSoftVersion { get; private set; }
        public string INN { get; set; }
        public string KKTRegistrationNumber { get; set; }
        public string SerialNumber { get; private set; }
        public bool IsFM24HoursOver { get; private set; }
        public int ECRMode { get; private set; }
        public int ECRAdvancedMode { get; private set; }
        public DateTime Date { get; set; }
        public DateTime Time { get; set; }

        public int FNCurrentDocument { get; private set; }
        public int FNLifeState { get; private set; }
        public int FNSessionState { get; private set; }
        public int SessionNumber { get; private set; }
        public int DocumentNumber { get; set; }
        public string FiscalSignAsString { get; private set; }
        public int MessageCount { get; private set; }
        public string TLVDataHex { get; set; }

        public int TableNumber { get; set; }
        public int RowNumber { get; set; }
        public int FieldNumber { get; set; }
        public bool FieldType { get; private set; }
        public string ValueOfFieldString { get; set; }
        public int ValueOfFieldInteger { get; set; }

        public int RegisterNumber { get; set; }
        public decimal ContentsOfCashRegister { get; private set; }
        public int ContentsOfOperationRegister { get; private set; }

        public int TagNumber { get; set; }
        public int TagType { get; set; }
        public int TagValueInt { set { tagValue = BitConverter.GetBytes(value).Take(TagType == 0 ? 1 : 4).ToArray(); } }
        public string TagValueStr { set { tagValue = Ecr.Tlv(0, value).Skip(4).ToArray(); } }
        public DateTime TagValueDateTime { set { tagValue = BitConverter.GetBytes((uint)(value - new DateTime(1970, 1, 1)).TotalSeconds); } }
        private byte[] tagValue = new byte[0];

        public int CheckType { get; set; }
        public decimal Price { get; set; }
        public double Quantity { get; set; }
        public int MeasureUnit { get; set; }
        public bool TaxValueEnabled { get; set; }
        public int Tax1 { get; set; }
        public bool Summ1Enabled { get; set; }
        public int Department { get; set; }
        public int PaymentTypeSign { get; set; }
        public int PaymentItemSign { get; set; }
        public string StringForPrinting { get; set; }
        public int TaxType { get; set; }
        public int WorkMode { get; set; }
        public int RegistrationReasonCode { get; set; }
        public int ReportTypeInt { get; set; }
        public int CalculationSign { get; set; }
        public int CorrectionType { get; set; }
        public string CustomerEmail { get; set; }
        public decimal Summ1 { get; set; }
        public decimal Summ2 { get; set; }
        public decimal Summ3 { get; set; }
        public decimal Summ4 { get; set; }
        public decimal Summ5 { get; set; }
        public decimal Summ6 { get; set; }
        public decimal Summ7 { get; set; }
        public decimal Summ8 { get; set; }
        public decimal Summ9 { get; set; }
        public decimal Summ10 { get; set; }
        public decimal Summ11 { get; set; }
        public decimal Summ12 { get; set; }
        public decimal Summ14 { get; set; }
        public decimal Summ15 { get; set; }
        public decimal Summ16 { get; set; }

        public string BarCode { get; set; }
        public int ItemStatus { get; set; }
        public int CheckItemMode { get; set; }
        public int KMServerCheckingStatus { get; private set; }
        public int KMServerErrorCode { get; private set; }
        public int CheckItemLocalResult { get; private set; }
        public bool ItemSaleServerAllowed { get; private set; }

        public int FontType { get; set; }
        public int PrintWidth { get; private set; }
        public int CharWidth { get; private set; }
        public int CharHeight { get; private set; }
        public bool UseReceiptRibbon { get; set; }
        public bool UseSlipDocument { get; set; }
        public int StringQuantity { get; set; }
        public int LineNumber { get; set; }
        public int BarcodeType { get; set; }
        public int BarcodeDataLength { get; set; }
        public int BarcodeStartBlockNumber { get; set; }
        public int BarcodeParameter3 { get; set; }
        public int BarcodeParameter5 { get; set; }
        public int PrintBarcodeText { get; set; }
        public Enum BarcodeAlignment { get; set; }
        public int BlockType { get; set; }
        public int BlockNumber { get; set; }
        public string BlockDataHex { get; set; }

        #endregion

        #region Выполнение команд

        private static readonly Dictionary<int, string> errors = new Dictionary<int, string>
        {
            { -1, "Нет связи" },
            { 2, "Неверное состояние ФН" },
            { 8, "Нет запрошенных данных" },
            { 18, "Исчерпан ресурс ФН" },
            { 22, "Смена открыта – операция невозможна" },
            { 51, "Некорректные параметры в команде" },
            { 69, "Cумма всех типов оплаты меньше итога чека" },
            { 70, "Не хватает наличности в кассе" },
            { 74, "Открыт чек – операция невозможна" },
            { 78, "Смена превысила 24 часа" },
            { 97, "Смена не открыта – операция невозможна" },
            { 115, "Команда не поддерживается в данном режиме" },
        };

        /// <summary>Выполняет команду на устройстве; команда возвращает код ошибки</summary>
        private int Run(Func<Ecr, int> command)
        {
            int code = -1;
            if (ecr != null)
                lock (ecr)
                    code = command(ecr);
            ResultCode = code;
            ResultCodeDescription = code == 0 ? "Ошибок нет" : errors[code];
            return code;
        }

        private int InShift(Func<Ecr, int> command) =>
            Run(e => !e.SessionOpen ? 97 : e.Expired ? 78 : command(e));

        /// <summary>Новый фискальный документ: ФН с истёкшим сроком документы не формирует</summary>
        private int NewDocument(Func<Ecr, int> command) => Run(e => e.Now > e.FnExpiry ? 18 : e.OpenDocument != 0 ? 2 : command(e));

        #endregion

        #region Связь и состояние

        public int Connect()
        {
            string address = ConnectionType == 0 ? (ComNumber > 0 ? "COM" + ComNumber : null)
                : (string.IsNullOrEmpty(IPAddress) || TCPPort <= 0 ? null : IPAddress + ":" + TCPPort);
            ecr = address == null ? null : Ecr.At(address);
            return Run(e => 0);
        }

        public int Disconnect()
        {
            ecr = null;
            ResultCode = 0;
            return 0;
        }

        public int CheckConnection() => Run(e => 0);

        public int GetDeviceMetrics() => Run(e => { UDescription = "ШТРИХ-М-01Ф"; return 0; });

        public int GetShortECRStatus() => Run(e => { ECRMode = e.Mode; ECRAdvancedMode = 0; return 0; });

        public int GetECRStatus() => Run(e =>
        {
            ECRMode = e.Mode;
            ECRAdvancedMode = 0;
            Date = e.Now.Date;
            Time = OleTime(e.Now);
            ECRBuild = 22117;
            ECRSoftVersion = "C.1";
            INN = e.Inn;
            IsFM24HoursOver = e.Expired;
            return 0;
        });

        public int GetFontMetrics() => Run(e =>
        {
            PrintWidth = 576;
            CharWidth = FontType == 2 ? 24 : 12;
            CharHeight = FontType == 2 ? 2 : 1;
            return 0;
        });

        public int SetDate() => Run(e => e.SessionOpen ? 22 : Do(() => e.PendingDate = Date.Date));

        public int ConfirmDate() => Run(e => e.PendingDate != Date.Date ? 51 : Do(() =>
        {
            e.ClockShift = Date.Date + e.Now.TimeOfDay - DateTime.Now;
            e.PendingDate = null;
        }));

        public int SetTime() => Run(e => e.SessionOpen ? 22 : Do(() => e.ClockShift = e.Now.Date + Time.TimeOfDay - DateTime.Now));

        /// <summary>Время суток, как его отдаёт COM-драйвер: на нулевую дату OLE</summary>
        private static DateTime OleTime(DateTime dateTime) => new DateTime(1899, 12, 30).Add(dateTime.TimeOfDay);

        private static int Do(Action action)
        {
            action();
            return 0;
        }

        #endregion

        #region Таблицы

        private string Field => TableNumber + "," + RowNumber + "," + FieldNumber;

        /// <summary>Номер таблицы передаётся одним байтом</summary>
        private int InTable(Func<Ecr, int> command) => Run(e => TableNumber < 1 || TableNumber > 255 ? 51 : command(e));

        public int GetFieldStruct() => InTable(e => { FieldType = !Ecr.IntFields.Contains(Field); return 0; });

        public int ReadTable() => InTable(e =>
        {
            e.Table.TryGetValue(Field, out object value);
            ValueOfFieldString = value as string ?? string.Empty;
            ValueOfFieldInteger = value is int i ? i : 0;
            return 0;
        });

        public int WriteTable() => InTable(e => Do(() => e.Table[Field] = Ecr.IntFields.Contains(Field) ? (object)ValueOfFieldInteger : ValueOfFieldString ?? string.Empty));

        public int ResetSettings() => Run(e => e.SessionOpen ? 22 : Do(() =>
        {
            foreach (string key in e.Table.Keys.Where(k => !k.StartsWith("18,") && k != "20,1,1").ToList())
                e.Table.Remove(key);
        }));

        #endregion

        #region Регистры

        public int GetCashReg() => Run(e =>
        {
            // наличность в кассе: регистры 241, 29 и 66
            ContentsOfCashRegister = RegisterNumber == 241 || RegisterNumber == 29 || RegisterNumber == 66 ? e.Cash : e.CashRegisters.TryGetValue(RegisterNumber, out decimal v) ? v : 0;
            return 0;
        });

        public int GetCashRegEx() => GetCashReg();

        public int GetOperationReg() => Run(e =>
        {
            ContentsOfOperationRegister = e.OperationRegisters.TryGetValue(RegisterNumber, out int v) ? v : 0;
            return 0;
        });

        public int CashIncome() => InShift(e => e.OpenDocument != 0 ? 74 : Summ1 <= 0 ? 51 : Do(() => CashMove(e, Summ1, 69)));

        public int CashOutcome() => InShift(e => e.OpenDocument != 0 ? 74 : Summ1 <= 0 ? 51 : Summ1 > e.Cash ? 70 : Do(() => CashMove(e, -Summ1, 71)));

        private static void CashMove(Ecr e, decimal sum, int register)
        {
            e.Cash += sum;
            e.Count(register);
            e.Add(e.CashRegisters, register + 1, Math.Abs(sum));
        }

        #endregion

        #region ФН: статус и документы

        public int FNGetStatus() => Run(e =>
        {
            FNLifeState = 3;
            FNCurrentDocument = e.OpenDocument;
            FNSessionState = e.SessionOpen ? 1 : 0;
            DocumentNumber = e.Documents.Count;
            return 0;
        });

        public int FNGetCurrentSessionParams() => Run(e =>
        {
            FNSessionState = e.SessionOpen ? 1 : 0;
            SessionNumber = e.SessionNumber;
            FNCurrentDocument = e.OpenDocument;
            return 0;
        });

        public int FNGetSerial() => Run(e => { SerialNumber = e.FnSerial; return 0; });

        public int FNGetExpirationTime() => Run(e => { Date = e.FnExpiry; return 0; });

        public int FNGetFiscalizationResult() => Run(e =>
        {
            KKTRegistrationNumber = e.RegNumber;
            INN = e.Inn;
            TaxType = e.TaxType;
            WorkMode = e.WorkMode;
            return 0;
        });

        public int FNGetInfoExchangeStatus() => Run(e =>
        {
            var first = e.Find(e.SentToOfd + 1);
            MessageCount = e.Documents.Count - e.SentToOfd;
            DocumentNumber = first?.Number ?? 0;
            Date = first?.DateTime.Date ?? new DateTime(2000, 1, 1);
            Time = OleTime(first?.DateTime ?? DateTime.MinValue);
            return 0;
        });

        public int FNFindDocument() => Run(e =>
        {
            var doc = e.Find(DocumentNumber);
            if (doc == null)
                return 8;
            Date = doc.DateTime.Date;
            Time = OleTime(doc.DateTime);
            FiscalSignAsString = doc.FiscalSign;
            return 0;
        });

        public int FNPrintDocument() => Run(e =>
        {
            var doc = e.Find(DocumentNumber);
            return doc == null ? 8 : 0;
        });

        public int FNRequestFiscalDocumentTLV() => Run(e =>
        {
            var doc = e.Find(DocumentNumber);
            if (doc == null)
                return 8;
            e.DataOutput = new Queue<string>(doc.Tlv.Select(t => BitConverter.ToString(t).Replace("-", " ")));
            return 0;
        });

        public int FNReadFiscalDocumentTLV() => Run(e => e.DataOutput.Count == 0 ? 8 : Do(() => TLVDataHex = e.DataOutput.Dequeue()));

        public int FNCancelDocument() => Run(e => Do(() =>
        {
            e.OpenDocument = 0;
            e.Tags.Clear();
        }));

        #endregion

        #region ФН: теги

        public int FNSendTag() => Run(e => e.OpenDocument == 0 ? 115 : Do(() => e.Tags.Add(Ecr.Tlv(TagNumber, tagValue))));

        public int FNSendTagOperation() => Run(e => e.Positions.Count == 0 ? 115 : 0);

        public int FNBeginSTLVTag() => Run(e => Do(() => stlv = new List<byte[]> { BitConverter.GetBytes((ushort)TagNumber) }));

        public int FNAddTag() => Run(e => stlv == null ? 115 : Do(() => stlv.Add(Ecr.Tlv(TagNumber, tagValue))));

        public int FNSendSTLVTag() => Run(e =>
        {
            if (stlv == null || e.OpenDocument == 0)
                return 115;
            e.Tags.Add(Ecr.Tlv(BitConverter.ToUInt16(stlv[0], 0), stlv.Skip(1).SelectMany(t => t).ToArray()));
            stlv = null;
            return 0;
        });

        public int FNSendSTLVTagOperation() => Run(e => Do(() => stlv = null));

        public int FNSendCustomerEmail() => Run(e => e.OpenDocument != 4 ? 115 : Do(() => e.Tags.Add(Ecr.Tlv(1008, CustomerEmail))));

        #endregion

        #region ФН: смена

        public int FNBeginOpenSession() => NewDocument(e => e.SessionOpen ? 22 : Do(() => e.OpenDocument = 2));

        public int FNOpenSession() => Run(e => e.OpenDocument != 2 ? 2 : Do(() =>
        {
            e.SessionOpen = true;
            e.SessionNumber++;
            e.SessionOpenedAt = e.Now;
            e.ReceiptNumber = 0;
            e.CashRegisters.Clear();
            e.OperationRegisters.Clear();
            e.AddDocument(2, e.Tags);
        }));

        public int FNBeginCloseSession() => Run(e => !e.SessionOpen ? 97 : e.OpenDocument != 0 ? 2 : Do(() => e.OpenDocument = 8));

        /// <summary>Закрытие смены: отчёт о закрытии смены, сменные регистры обнуляются</summary>
        public int FNCloseSession() => Run(e => e.OpenDocument != 8 ? 2 : Do(() =>
        {
            e.AddDocument(5, e.Tags);
            e.SessionOpen = false;
            e.CashRegisters.Clear();
            e.OperationRegisters.Clear();
        }));

        public int PrintReportWithoutCleaning() => Run(e => e.OpenDocument != 0 ? 74 : 0);

        public int FNBeginCalculationStateReport() => NewDocument(e => Do(() => e.OpenDocument = 17));

        public int FNBuildCalculationStateReport() => Run(e =>
        {
            if (e.OpenDocument != 17)
                return 2;
            int unsent = e.Documents.Count - e.SentToOfd;
            var doc = e.AddDocument(21, new List<byte[]> { Ecr.Tlv(1097, BitConverter.GetBytes(unsent)) });
            DocumentNumber = doc.Number;
            FiscalSignAsString = doc.FiscalSign;
            return 0;
        });

        #endregion

        #region ФН: чек

        public int OpenCheck() => InShift(e => e.Now > e.FnExpiry ? 18 : e.OpenDocument != 0 ? 74 : Do(() =>
        {
            e.OpenDocument = 4;
            e.CheckType = CheckType;
            e.Positions.Clear();
        }));

        public int FNOpenCheckCorrection() => OpenCheck();

        public int FNBeginCorrectionReceipt() => OpenCheck();

        public int FNOperation() => Run(e => e.OpenDocument != 4 ? 115 : Price < 0 || Quantity <= 0 ? 51 : Do(() =>
            e.Positions.Add(Math.Round(Price * (decimal)Quantity, 2))));

        public int FNSendItemBarcode() => Run(e => e.Positions.Count == 0 || string.IsNullOrEmpty(BarCode) ? 51 : 0);

        public int FNCheckItemBarcode() => Run(e => string.IsNullOrEmpty(BarCode) ? 51 : Do(() =>
        {
            CheckItemLocalResult = 1;
            KMServerErrorCode = 0;
            KMServerCheckingStatus = 0;
            ItemSaleServerAllowed = false;
        }));

        public int FNAcceptMakringCode() => Run(e => string.IsNullOrEmpty(BarCode) ? 51 : 0);

        public int CancelCheck() => Run(e => e.OpenDocument != 4 ? 115 : Do(() =>
        {
            e.OpenDocument = 0;
            e.Tags.Clear();
        }));

        /// <summary>Закрытие чека: оплаты (Summ1 наличные, Summ2 безналичные, Summ14-16), сдача, регистры, ФД с TLV</summary>
        public int FNCloseCheckEx() => CloseCheck(Summ1, Summ2, Summ14, Summ15, Summ16);

        public int FNBuildCorrectionReceipt2() => CloseCheck(Summ2, Summ3, Summ4, Summ5, Summ6);

        private int CloseCheck(decimal cash, decimal card, decimal prepaid, decimal credit, decimal other) => InShift(e =>
        {
            if (e.OpenDocument != 4)
                return 115;
            decimal total = e.Positions.Count > 0 ? e.Positions.Sum() : Summ1;
            if (cash + card + prepaid + credit + other < total)
                return 69;
            cash = total - card - prepaid - credit - other;
            if (cash < 0)
                return 51;
            // 0 приход, 1 расход, 2 возврат прихода, 3 возврат расхода; регистры 73-78, 79-84, 85-90, 91-96
            bool income = e.CheckType == 0 || e.CheckType == 3;
            if (!income && cash > e.Cash)
                return 70;
            e.Cash += income ? cash : -cash;
            int first = 73 + 6 * Math.Max(0, Math.Min(3, e.CheckType));
            decimal[] sums = { cash, card, prepaid, credit, other };
            for (int i = 0; i < sums.Length; i++)
                e.Add(e.CashRegisters, first + i, sums[i]);
            e.Count(first + 5);
            e.ReceiptNumber++;
            var tlv = new List<byte[]>
            {
                Ecr.Tlv(1054, new[] { new byte[] { 1, 3, 2, 4 }[(first - 73) / 6] }),
                Ecr.Tlv(1020, total), Ecr.Tlv(1031, cash), Ecr.Tlv(1081, card),
                Ecr.Tlv(1215, prepaid), Ecr.Tlv(1216, credit), Ecr.Tlv(1217, other),
                Ecr.Tlv(1042, BitConverter.GetBytes(e.ReceiptNumber)),
            };
            tlv.AddRange(e.Tags);
            e.AddDocument(3, tlv);
            e.Positions.Clear();
            return 0;
        });

        #endregion

        #region Регистрация

        public int FNBeginRegistrationReport() => NewDocument(e => e.SessionOpen ? 22 : Do(() => e.OpenDocument = 1));

        public int FNBuildRegistrationReport() => Run(e => e.Documents.Count > 0 ? 2 : Register(e, 1));

        public int FNBuildReregistrationReport() => Run(e => Register(e, 11));

        private int Register(Ecr e, int type)
        {
            if (e.OpenDocument != 1 || string.IsNullOrEmpty(INN) || string.IsNullOrEmpty(KKTRegistrationNumber))
                return e.OpenDocument != 1 ? 2 : 51;
            e.Inn = INN;
            e.RegNumber = KKTRegistrationNumber;
            e.TaxType = TaxType;
            e.WorkMode = WorkMode;
            e.Tags.Add(Ecr.Tlv(1018, INN));
            e.Tags.Add(Ecr.Tlv(1037, KKTRegistrationNumber));
            e.AddDocument(type, e.Tags);
            return 0;
        }

        public int WaitForPrinting() => Run(e => 0);

        #endregion

        #region Печать

        public int PrintStringWithFont() => Run(e => StringForPrinting == null ? 51 : 0);

        public int FeedDocument() => Run(e => StringQuantity < 0 ? 51 : 0);

        public int CutCheck() => Run(e => 0);

        public int ContinuePrint() => Run(e => 0);

        public int OpenDrawer() => Run(e => 0);

        public int LoadBlockData() => Run(e => string.IsNullOrEmpty(BlockDataHex) ? 51 : 0);

        public int Print2DBarcode() => PrintBarcode();

        public int PrintBarCode() => PrintBarcode();

        public int PrintBarcodeLine() => PrintBarcode();

        public int PrintBarcodeGraph() => PrintBarcode();

        public int PrintBarcodeUsingPrinter() => PrintBarcode();

        private int PrintBarcode() => Run(e => string.IsNullOrEmpty(BarCode) ? 51 : 0);

        #endregion
    }
}
