// Stand-in for a VikiPrint fiscal register with its fiscal drive: the device state behind the frames of the Melmebex
// VikiPrint driver, written from the request and reply layouts the driver uses. Only the commands the driver sends.
// Request: ID, command (2 hex), password "PIRI", fields each ended by FS, ETX, XOR of the bytes after ID through ETX (2 hex).
// Reply: STX, ID, command (2 hex), error (2 hex), data, ETX, XOR (2 hex); data ends with the separator the driver drops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VikiPrintDevice
{
    internal class Device
    {
        public const byte STX = 0x02, ETX = 0x03, ENQ = 0x05, ACK = 0x06, FS = 0x1C;

        // коды ошибок ККТ
        private const int InvalidState = 0x01, UnknownCommand = 0x02, InvalidFormat = 0x03, WrongPassword = 0x06, WrongCheck = 0x07,
            ShiftExpired = 0x0A, DateTooEarly = 0x0C, NoCash = 0x0E, CloseShiftFirst = 0x0F, OfdError = 0x12, FnState = 0x42,
            NoFnData = 0x48, NotRegisteredValue = 0x59, MarkNotChecked = 0x7E;

        private static readonly Encoding Text = Encoding.GetEncoding(1251);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private class DeviceError : Exception
        {
            public readonly int Code;
            public DeviceError(int code) { Code = code; }
        }

        private class Document
        {
            public int Number, Type, Shift;
            public DateTime Date;
            public string Sign;
            public decimal Amount;
            public List<byte[]> Tlv;
        }

        private class OpenDocument
        {
            public int Type, Phase;
            public bool Print;
            public string Cashier, Mark, Attribute;
            public decimal Amount;
            public readonly List<(string Name, decimal Quantity, decimal Price, int Tax, int Method, int Subject, string Mark)> Positions = new List<(string, decimal, decimal, int, int, int, string)>();
            public readonly List<(int Type, decimal Amount)> Payments = new List<(int, decimal)>();
            public decimal Total => Positions.Sum(p => Math.Round(p.Price * p.Quantity, 2, MidpointRounding.AwayFromZero));
        }

        private readonly TextWriter paper;
        private readonly string serial = "0012345678", model = "ВИКИ ПРИНТ 57 Ф", firmware = "2.5.3", fnNumber = "9999078900001234";
        private readonly DateTime fnEnd = DateTime.Now.AddDays(400);
        private readonly List<Document> documents = new List<Document>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<int, (int Count, decimal Sum)> totals = new Dictionary<int, (int, decimal)>();
        private readonly HashSet<string> checkedMarks = new HashSet<string>();

        private TimeSpan clock;
        private bool session, registered, shiftOpen;
        private string regNumber = string.Empty, inn = string.Empty, company, address, place, ofdName, ofdInn, email;
        private int taxation, ffd = 4, fnPhase = 1, shift, sentUpTo, lastError;
        private DateTime shiftOpened;
        private OpenDocument doc;
        private decimal cash;
        private Document tlvDocument;
        private int tlvIndex;

        public Device(bool registeredDevice, TextWriter paper)
        {
            this.paper = paper;
            if (!registeredDevice)
                return;
            clock = TimeSpan.FromDays(-30);
            Register(new[] { "0", "0000000001012345", "7701234567", "3", "0", "", "", "", "ООО Ромашка", "", "Москва, ул. Ленина, 1", "", "Магазин", "", "ОФД", "7704211201", "kkt@example.com", "", "0", "4" });
            clock = TimeSpan.Zero;
            sentUpTo = 1;
        }

        private DateTime Now => DateTime.Now + clock;

        #region Кадр

        public byte[] Answer(byte[] frame)
        {
            int etx = frame.Length - 3;
            int command = 0, error = 0;
            byte[] data = new byte[0];
            try
            {
                command = Convert.ToInt32(Encoding.ASCII.GetString(frame, 1, 2), 16);
                int check = frame.Skip(1).Take(etx).Aggregate(0, (x, b) => x ^ b);
                if (check.ToString("x2") != Encoding.ASCII.GetString(frame, etx + 1, 2))
                    throw new DeviceError(WrongCheck);
                if (Encoding.ASCII.GetString(frame, 3, 4) != "PIRI")
                    throw new DeviceError(WrongPassword);
                data = Handle(command, frame.Skip(7).Take(etx - 7).ToArray());
            }
            catch (DeviceError e)
            {
                error = e.Code;
            }
            catch (Exception)
            {
                error = InvalidFormat;
            }
            lastError = error;

            var reply = new List<byte> { STX, frame[0] };
            reply.AddRange(Encoding.ASCII.GetBytes(command.ToString("X2") + error.ToString("X2")));
            reply.AddRange(data);
            reply.Add(ETX);
            reply.AddRange(Encoding.ASCII.GetBytes(reply.Skip(1).Aggregate(0, (x, b) => x ^ b).ToString("x2")));
            return reply.ToArray();
        }

        private byte[] Handle(int command, byte[] parameters)
        {
            int end = parameters.Length > 0 && parameters[parameters.Length - 1] == FS ? parameters.Length - 1 : parameters.Length;
            string[] f = Text.GetString(parameters, 0, end).Split((char)FS);
            switch (command)
            {
                case 0x00: return Fields(0, Flags(), doc == null ? 0 : (doc.Payments.Sum(p => p.Amount) >= doc.Total && doc.Positions.Any() ? 0x80 : 0x10) | doc.Type);
                case 0x02: return KktInfo(int.Parse(f[0]));
                case 0x03: return LastDocument();
                case 0x04: return Text.GetBytes("0\t");
                case 0x06: return Fields(1, 0, lastError.ToString("D4"));
                case 0x10: session = true; return None;
                case 0x11: return Fields(Setting(f[0], f[1]));
                case 0x12: settings[f[0] + "," + f[1]] = f[2]; return None;
                case 0x13: return Fields(Now.ToString("dd-MM-yyyy"), Now.ToString("HH:mm:ss.f"));
                case 0x14: return SetClock(DateTime.ParseExact(f[1], "ddMMyyHHmmss", Invariant));
                case 0x20: return XReport();
                case 0x21: return CloseShift(f[0]);
                case 0x23: return OpenShift(f[0]);
                case 0x24: Require(receipt: true); return None;
                case 0x30: return OpenDocumentOf(f);
                case 0x31: return CloseDocument(f);
                case 0x32: Require(receipt: false); doc = null; return None;
                case 0x34: Print("[отрезка]"); return None;
                case 0x40: Require(receipt: false); Print(f[0].TrimEnd()); return None;
                case 0x41: Require(receipt: false); Print($"[штрихкод {f[3]}: {f[4]}]"); return None;
                case 0x42: return AddPosition(f);
                case 0x47: Require(receipt: true); doc.Payments.Add((int.Parse(f[0]), Amount(f[1]))); return None;
                case 0x48: return CashAmount(Amount(f[1]));
                case 0x59: return OfdReport();
                case 0x60: return Register(f);
                case 0x63: settings.Clear(); FillSettings(); return None;
                case 0x78: return FnData(int.Parse(f[0]), f.Length > 1 && f[1] != "" ? int.Parse(f[1]) : 0);
                case 0x79: return Marking(Text.GetString(parameters, 0, end));
                case 0x80: Print("[денежный ящик открыт]"); return None;
                default: throw new DeviceError(UnknownCommand);
            }
        }

        private static byte[] None => new byte[0];

        private static string Format(object value) => value is decimal amount ? amount.ToString("0.00", Invariant) : Convert.ToString(value, Invariant);

        /// <summary>Поля через FS, в конце FS</summary>
        private static byte[] Fields(params object[] values) => Text.GetBytes(string.Concat(values.Select(v => Format(v) + (char)FS)));

        /// <summary>Сведения о ККТ: номер и значения через TAB, в конце TAB</summary>
        private static byte[] Info(int number, params object[] values) => Text.GetBytes(number + "\t" + string.Concat(values.Select(v => Format(v) + "\t")));

        private static decimal Amount(string text) => decimal.Parse(text, Invariant);

        /// <summary>Печать строки, если документ печатается и в таблице 1 не стоит бит 128 "не печатать документы"</summary>
        private void Print(string line)
        {
            if ((doc == null || doc.Print) && (Setting("1", "0") == "" || (int.Parse(Setting("1", "0")) & 128) == 0))
                paper.WriteLine(line);
        }

        private void Require(bool receipt)
        {
            if (doc == null || receipt && !IsReceipt(doc.Type))
                throw new DeviceError(InvalidState);
        }

        private static bool IsReceipt(int type) => type == 2 || type == 3 || type == 6 || type == 7;

        #endregion

        #region Состояние, сведения, настройки

        private bool Expired => shiftOpen && Now - shiftOpened > TimeSpan.FromHours(24);

        private int Flags() => (session ? 0 : 1) | (shiftOpen ? 4 : 0) | (Expired ? 8 : 0) | (registered ? 0 : 32) | (doc != null ? 64 : 0);

        private byte[] KktInfo(int number)
        {
            var last = documents.LastOrDefault();
            switch (number)
            {
                case 1: return Info(1, serial);
                case 2: return Info(2, firmware);
                case 3: return Info(3, inn);
                case 4: return Info(4, regNumber);
                case 5: return Info(5, last?.Date.ToString("ddMMyy") ?? "", last?.Date.ToString("HHmmss") ?? "");
                case 7: return Info(7, cash);
                case 17: return Info(17, fnEnd.ToString("ddMMyy"));
                case 21: return Info(21, model);
                case 22: return Info(22, 48);
                case 23: return Info(23, taxation, 0, ffd);
                default: throw new DeviceError(InvalidFormat);
            }
        }

        private byte[] LastDocument()
        {
            var last = documents.LastOrDefault();
            return Fields(2, totals.Where(t => IsReceipt(t.Key)).Sum(t => t.Value.Count), last?.Type ?? 0, 0, 0, last?.Amount ?? 0m, cash, shift, last?.Sign ?? "", last?.Number ?? 0);
        }

        private string Setting(string table, string index) => settings.TryGetValue(table + "," + index, out var value) ? value : string.Empty;

        private void FillSettings()
        {
            var values = new Dictionary<string, string> { { "1,0", "0" }, { "18,2", address }, { "22,0", company }, { "25,0", email }, { "26,0", place }, { "27,0", ofdInn }, { "28,0", ofdName } };
            foreach (var value in values.Where(v => !settings.ContainsKey(v.Key)))
                settings[value.Key] = value.Value ?? string.Empty;
        }

        private byte[] SetClock(DateTime value)
        {
            if (shiftOpen)
                throw new DeviceError(CloseShiftFirst);
            if (documents.Any() && value < documents.Last().Date)
                throw new DeviceError(DateTooEarly);
            clock = value - DateTime.Now;
            return None;
        }

        #endregion

        #region Смена, документы

        private Document AddDocument(int type, decimal amount, string title, params byte[][] tags)
        {
            var document = new Document { Number = documents.Count + 1, Type = type, Shift = shift, Date = Now, Amount = amount };
            document.Sign = ((uint)(document.Number * 2654435761u ^ (uint)document.Date.Ticks)).ToString("D10");
            document.Tlv = new List<byte[]>
            {
                Tlv.Time(1012, document.Date), Tlv.Int(1038, shift), Tlv.Int(1040, document.Number), Tlv.String(1041, fnNumber),
                Tlv.String(1018, inn), Tlv.String(1048, company), Tlv.Byte(1209, ffd)
            };
            document.Tlv.AddRange(tags);
            document.Tlv.Add(Tlv.String(1077, document.Sign));
            documents.Add(document);
            Print(title);
            Print($"ФД {document.Number} ФП {document.Sign} {document.Date:dd.MM.yyyy HH:mm}");
            return document;
        }

        private byte[] OpenShift(string cashier)
        {
            if (!registered)
                throw new DeviceError(FnState);
            if (shiftOpen || doc != null)
                throw new DeviceError(InvalidState);
            shift++;
            shiftOpen = true;
            shiftOpened = Now;
            totals.Clear();
            AddDocument(0, 0m, $"ОТКРЫТИЕ СМЕНЫ {shift} {cashier}");
            return None;
        }

        private byte[] CloseShift(string cashier)
        {
            if (!shiftOpen || doc != null)
                throw new DeviceError(InvalidState);
            XReport();
            AddDocument(0, 0m, $"ЗАКРЫТИЕ СМЕНЫ {shift} {cashier}");
            shiftOpen = false;
            return None;
        }

        private byte[] XReport()
        {
            Print($"ОТЧЁТ О СОСТОЯНИИ СЧЁТЧИКОВ, СМЕНА {shift}");
            foreach (var total in totals)
                Print($"ТИП {total.Key}: {total.Value.Count} НА {Format(total.Value.Sum)}");
            Print($"НАЛИЧНЫХ В КАССЕ {Format(cash)}");
            return None;
        }

        private byte[] OpenDocumentOf(string[] f)
        {
            int flags = int.Parse(f[0]);
            var opened = new OpenDocument { Type = flags & 0x7F, Print = (flags & 0x80) == 0, Cashier = f[2], Phase = f[4] == "" ? 0 : int.Parse(f[4]) };
            if (doc != null || opened.Type < 1 || opened.Type > 7)
                throw new DeviceError(InvalidState);
            if (opened.Type > 1)
            {
                if (!shiftOpen)
                    throw new DeviceError(InvalidState);
                if (Expired)
                    throw new DeviceError(ShiftExpired);
                if ((taxation & (1 << opened.Phase)) == 0)
                    throw new DeviceError(NotRegisteredValue);
            }
            doc = opened;
            Print(opened.Type == 1 ? "" : $"ДОКУМЕНТ {opened.Type} КАССИР {opened.Cashier}");
            return None;
        }

        private byte[] AddPosition(string[] f)
        {
            Require(receipt: true);
            var position = (f[0], Amount(f[2]), Amount(f[3]), int.Parse(f[4]), int.Parse(f[10]), int.Parse(f[11]), doc.Mark);
            doc.Mark = null;
            doc.Positions.Add(position);
            Print($"{position.Item1} {Format(position.Item2)} x {Format(position.Item3)}" + (position.Mark == null ? "" : " [КМ]"));
            return None;
        }

        private byte[] CashAmount(decimal amount)
        {
            if (doc == null || doc.Type != 4 && doc.Type != 5)
                throw new DeviceError(InvalidState);
            if (doc.Type == 5 && amount > cash)
                throw new DeviceError(NoCash);
            doc.Amount = amount;
            return None;
        }

        private byte[] CloseDocument(string[] f)
        {
            Require(receipt: false);
            var closing = doc;
            Document document = null;
            if (IsReceipt(closing.Type))
            {
                decimal total = closing.Total, paid = closing.Payments.Sum(p => p.Amount);
                if (!closing.Positions.Any() || paid < total)
                    throw new DeviceError(InvalidState);
                decimal cashPaid = closing.Payments.Where(p => p.Type == 0).Sum(p => p.Amount) - (paid - total);
                cash += closing.Type == 2 || closing.Type == 7 ? cashPaid : -cashPaid;
                var tags = new List<byte[]> { Tlv.Byte(1054, new[] { 0, 0, 1, 2, 0, 0, 3, 4 }[closing.Type]) };
                tags.AddRange(closing.Positions.Select(p => Tlv.Stlv(1059, new[] { Tlv.String(1030, p.Name), Tlv.Money(1079, p.Price), Tlv.Quantity(1023, p.Quantity),
                    Tlv.Money(1043, Math.Round(p.Price * p.Quantity, 2, MidpointRounding.AwayFromZero)), Tlv.Byte(1199, p.Tax), Tlv.Byte(1214, p.Method), Tlv.Byte(1212, p.Subject) }
                    .Concat(p.Mark == null ? new byte[0][] : new[] { Tlv.String(2000, p.Mark) }).ToArray())));
                tags.Add(Tlv.Money(1020, total));
                tags.Add(Tlv.Money(1031, cashPaid));
                tags.Add(Tlv.Money(1081, closing.Payments.Where(p => p.Type == 1).Sum(p => p.Amount)));
                tags.Add(Tlv.Money(1215, closing.Payments.Where(p => p.Type == 13).Sum(p => p.Amount)));
                tags.Add(Tlv.Money(1216, closing.Payments.Where(p => p.Type == 14).Sum(p => p.Amount)));
                tags.Add(Tlv.Money(1217, closing.Payments.Where(p => p.Type != 0 && p.Type != 1 && p.Type != 14 && p.Type != 13).Sum(p => p.Amount)));
                if (closing.Attribute != null)
                    tags.Add(Tlv.String(1192, closing.Attribute));
                if (f.Length > 7 && f[7] != "")
                    tags.Add(Tlv.Stlv(1084, Tlv.String(1085, f[6]), Tlv.String(1086, f[7])));
                Print($"ИТОГ {Format(total)}");
                document = AddDocument(closing.Type, total, "КАССОВЫЙ ЧЕК", tags.ToArray());
            }
            else if (closing.Type != 1)
            {
                cash += closing.Type == 4 ? closing.Amount : -closing.Amount;
                document = AddDocument(closing.Type, closing.Amount, closing.Type == 4 ? $"ВНЕСЕНИЕ {Format(closing.Amount)}" : $"ВЫПЛАТА {Format(closing.Amount)}");
            }
            if (document != null)
            {
                totals.TryGetValue(closing.Type, out var total);
                totals[closing.Type] = (total.Count + 1, total.Sum + document.Amount);
            }
            doc = null;
            return Fields(0, "", "", document?.Number ?? 0, document?.Sign ?? "", shift, 0, (document?.Date ?? Now).ToString("ddMMyy"), (document?.Date ?? Now).ToString("HHmmss"));
        }

        private byte[] OfdReport()
        {
            if (Now > fnEnd)
                throw new DeviceError(OfdError);
            var unsent = documents.Count(d => d.Number > sentUpTo);
            AddDocument(0, 0m, $"ОТЧЁТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЁТОВ, НЕПЕРЕДАННЫХ ФД {unsent}");
            return None;
        }

        private byte[] Register(string[] f)
        {
            bool first = f[0] == "0";
            if (shiftOpen)
                throw new DeviceError(CloseShiftFirst);
            if (first == registered)
                throw new DeviceError(FnState);
            regNumber = f[1];
            inn = f[2];
            taxation = int.Parse(f[3]);
            company = f[8] + f[9];
            address = f[10] + f[11];
            place = f[12];
            ofdName = f[14];
            ofdInn = f[15];
            email = f[16];
            ffd = int.Parse(f[19]);
            registered = true;
            fnPhase = 3;
            foreach (var key in new[] { "18,2", "22,0", "25,0", "26,0", "27,0", "28,0" })
                settings.Remove(key);
            FillSettings();
            var document = AddDocument(0, 0m, first ? "ОТЧЁТ О РЕГИСТРАЦИИ" : "ОТЧЁТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ", Tlv.String(1037, regNumber), Tlv.Byte(1062, taxation));
            return Text.GetBytes($"{document.Number}\r{document.Sign}\r{document.Date:yyMMdd}\r{document.Date:HH:mm:ss}\r");
        }

        #endregion

        #region Фискальный накопитель

        private byte[] FnData(int request, int parameter)
        {
            var last = documents.LastOrDefault();
            switch (request)
            {
                case 1: return Fields(1, fnNumber);
                case 7: return Fields(7, last?.Number ?? 0);
                case 9: return Fields(9, fnPhase, 0, Now > fnEnd ? 2 : 0);
                case 13:
                    tlvDocument = documents.FirstOrDefault(d => d.Number == parameter) ?? throw new DeviceError(NoFnData);
                    tlvIndex = 0;
                    return Fields(13, parameter);
                case 14:
                    if (tlvDocument == null)
                        throw new DeviceError(NoFnData);
                    return tlvIndex < tlvDocument.Tlv.Count ? Encoding.ASCII.GetBytes(BitConverter.ToString(tlvDocument.Tlv[tlvIndex++]).Replace("-", "")) : None;
                case 17: return Fields(17, ffd == 4 ? "1.2" : "1.05", 0, fnPhase == 3 ? 9 : 0, "", 0);
                case 19:
                    var unsent = documents.Where(d => d.Number > sentUpTo).ToList();
                    var first = unsent.FirstOrDefault();
                    return Fields(19, 0, unsent.Count, first?.Number ?? 0, first?.Date.ToString("ddMMyy") ?? "", first?.Date.ToString("HHmmss") ?? "");
                case 20:
                    totals.TryGetValue(parameter, out var total);
                    var counters = Enumerable.Repeat((object)0, 18).ToArray();
                    counters[10] = total.Count;
                    counters[17] = total.Sum;
                    return Fields(new object[] { 20 }.Concat(counters).ToArray());
                case 21: return Fields(21, shift, shiftOpen ? 1 : 0, 0);
                default: throw new DeviceError(InvalidFormat);
            }
        }

        private byte[] Marking(string text)
        {
            if (text.StartsWith("33 "))
            {
                Require(receipt: true);
                doc.Attribute = text.Split(new[] { ' ' }, 4)[3];
                return None;
            }
            string[] parts = text.Split('\0');
            switch (parts[0])
            {
                case "73":
                    // проверка КМ: код GS1 "01" + GTIN (14 цифр) + "21" + серийный номер
                    string code = parts[1];
                    bool valid = code.Length > 18 && code.StartsWith("01") && code.Substring(2, 14).All(char.IsDigit) && code.Substring(16, 2) == "21";
                    checkedMarks.Add(code);
                    return Fields(valid ? 1 : 0, valid ? 0 : 1, 0, 0, 0, valid ? 1 : 2);
                case "72":
                    Require(receipt: true);
                    if (!checkedMarks.Contains(parts[1]))
                        throw new DeviceError(MarkNotChecked);
                    doc.Mark = parts[1];
                    return None;
                default:
                    throw new DeviceError(UnknownCommand);
            }
        }

        #endregion
    }
}
