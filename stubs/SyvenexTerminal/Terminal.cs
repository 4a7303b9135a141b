// Stand-in for the Syvenex (Ingenico) bank card terminal on a serial line, which cannot be had here. A program: it opens
// a pseudo-terminal, prints the path of its serial end on the first line of standard output, and answers each frame of
// the driver (0x01, length high, length low, payload) with frames of TLV records (tags: ResponseTag, shared with the
// driver; the record Result ends an answer). It keeps a batch: a sale above the card's balance is declined; a cancel
// (by auth code) or a refund (by RRN and auth code) whose sale is not in the batch is declined; X report,
// reconciliation and Z report print the batch totals, Z clears the batch. A command that comes while a sale works with
// the card is declined as busy. "--silent": reads, never answers.
// Ends when its standard input closes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace SyvenexTerminal
{
    internal class Terminal
    {
        private const string TerminalNo = "10293847", MerchantCode = "780000123456", CardNo = "427638******1234", Cardholder = "IVANOV/IVAN";
        private const string SaleKind = "ОПЛАТА", CancelKind = "ОТМЕНА", RefundKind = "ВОЗВРАТ";
        private const int MaxFrame = 1000, CardTime = 200;

        private readonly Pty line = new Pty();
        private readonly Encoding enc = Encoding.GetEncoding(ConfigValues.gx(0));
        private readonly List<Operation> batch = new List<Operation>();
        private readonly Random random = new Random();
        private decimal balance = 10000m;
        private long receiptNumber;

        private class Operation
        {
            public string Kind, Rrn, AuthCode;
            public decimal Amount, Refunded;
            public long ReceiptNumber;
            public bool Cancelled;
        }

        private static void Main(string[] args)
        {
            var terminal = new Terminal();
            Console.WriteLine(terminal.line.SlavePath);
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
            while (true)
            {
                string[] fields = terminal.ReadText().Split((char)ConfigValues.gx(15));
                if (!args.Contains("--silent"))
                    terminal.Execute(int.Parse(fields[0].Substring(0, 2)), int.Parse(fields[0].Substring(2, 2)),
                        fields.Length > 1 && fields[1].Length > 0 ? decimal.Parse(fields[1], CultureInfo.InvariantCulture) : 0m);
            }
        }

        private void Execute(int rc, int lc, decimal amount)
        {
            if (rc == 2 && lc == ConfigValues.gx(20))
                Answer(0, "ТЕРМИНАЛ ГОТОВ", new List<string>());
            else if (rc == 1 && lc == 1)
                Sale(amount);
            else if (rc == 1 && lc == ConfigValues.gx(22))
                Cancel(amount, Ask(ResponseTag.JourRequest, "КОД АВТОРИЗАЦИИ"));
            else if (rc == 1 && lc == ConfigValues.gx(47))
                Refund(amount, Ask(ResponseTag.JourRequest, "RRN"), Ask(ResponseTag.CodePadRequest, "КОД АВТОРИЗАЦИИ"));
            else if (rc == 2 && lc == ConfigValues.gx(17))
                Report("X-ОТЧЕТ", "ОТЧЕТ СФОРМИРОВАН");
            else if (rc == 2 && lc == 0)
                Report("Z-ОТЧЕТ", "СМЕНА ЗАКРЫТА");
            else if (rc == 2 && (lc == 1 || lc == ConfigValues.gx(4) || lc == ConfigValues.gx(5)))
                Report("СВЕРКА ИТОГОВ " + (lc == 1 ? "VISA" : lc == ConfigValues.gx(4) ? "MASTERCARD" : "МИР"), "ИТОГИ СОВПАЛИ");
            else
                Answer(113, "ОПЕРАЦИЯ НЕ ПОДДЕРЖИВАЕТСЯ", new List<string>());
        }

        #region Операции

        private void Sale(decimal amount)
        {
            Send(Record(ResponseTag.Display, "ПРИЛОЖИТЕ КАРТУ"));
            Busy();
            Send(Record(ResponseTag.Display, "СВЯЗЬ С БАНКОМ"));
            Busy();
            var sale = new Operation { Kind = SaleKind, Amount = amount, Rrn = NewRrn() };
            if (amount > balance)
            {
                Finish(sale, 122, "51", "НЕДОСТАТОЧНО СРЕДСТВ");
                return;
            }
            balance -= amount;
            Approve(sale, NewAuthCode());
        }

        private void Cancel(decimal amount, string authCode)
        {
            var sale = batch.FirstOrDefault(o => o.Kind == SaleKind && o.AuthCode == authCode && !o.Cancelled && o.Refunded == 0 && amount <= o.Amount);
            var cancel = new Operation { Kind = CancelKind, Amount = amount, Rrn = sale?.Rrn };
            if (sale == null)
            {
                Finish(cancel, 127, "25", "ОПЕРАЦИЯ НЕ НАЙДЕНА");
                return;
            }
            sale.Cancelled = true;
            balance += amount;
            Approve(cancel, authCode);
        }

        private void Refund(decimal amount, string rrn, string authCode)
        {
            var sale = batch.FirstOrDefault(o => o.Kind == SaleKind && o.Rrn == rrn && o.AuthCode == authCode && !o.Cancelled && o.Refunded + amount <= o.Amount);
            var refund = new Operation { Kind = RefundKind, Amount = amount, Rrn = NewRrn() };
            if (sale == null)
            {
                Finish(refund, 127, "25", "ОПЕРАЦИЯ НЕ НАЙДЕНА");
                return;
            }
            sale.Refunded += amount;
            balance += amount;
            Approve(refund, NewAuthCode());
        }

        /// <summary>
        /// Работа с картой и банком: команду, пришедшую в это время, терминал отклоняет
        /// </summary>
        private void Busy()
        {
            if (!line.Poll(CardTime))
                return;
            ReadText();
            Answer(118, "ТЕРМИНАЛ ЗАНЯТ", new List<string>());
        }

        private void Approve(Operation operation, string authCode)
        {
            operation.AuthCode = authCode;
            batch.Add(operation);
            Finish(operation, 0, "00", "ОДОБРЕНО");
        }

        private void Finish(Operation operation, int result, string responseCode, string responseText)
        {
            operation.ReceiptNumber = ++receiptNumber;
            var slip = new List<string>
            {
                operation.Kind, "Чек: " + operation.ReceiptNumber, "Карта: " + CardNo,
                "Сумма: " + Money(operation.Amount) + " RUB", "RRN: " + operation.Rrn, "Код авторизации: " + operation.AuthCode,
                result == 0 ? responseText : "ОТКАЗ: " + responseText
            };
            Answer(result, responseText, slip,
                Record(ResponseTag.Rrn, operation.Rrn), Record(ResponseTag.AuthCode, operation.AuthCode),
                Record(ResponseTag.CardNo, CardNo), Record(ResponseTag.Cardholder, Cardholder),
                Record(ResponseTag.Amount, ((long)(operation.Amount * 100)).ToString(CultureInfo.InvariantCulture)),
                Record(ResponseTag.ResponseCode, responseCode), Record(ResponseTag.ReceiptNumber, operation.ReceiptNumber.ToString()));
        }

        private void Report(string title, string responseText)
        {
            var slip = new List<string> { title };
            foreach (var kind in new[] { SaleKind, CancelKind, RefundKind })
            {
                var operations = batch.Where(o => o.Kind == kind).ToList();
                slip.Add(string.Format("{0}: {1} на {2}", kind, operations.Count, Money(operations.Sum(o => o.Amount))));
            }
            slip.Add("ИТОГО: " + Money(batch.Sum(o => o.Kind == SaleKind ? o.Amount : -o.Amount)));
            if (title.StartsWith("Z"))
                batch.Clear();
            Answer(0, responseText, slip);
        }

        #endregion

        #region Обмен

        /// <summary>
        /// Окончательный ответ: строки слипа с шапкой терминала, поля операции и код результата, кадрами не длиннее MaxFrame
        /// </summary>
        private void Answer(int result, string responseText, List<string> slip, params byte[][] fields)
        {
            var now = DateTime.Now;
            slip.InsertRange(Math.Min(1, slip.Count), new[] { "Терминал: " + TerminalNo, "Мерчант: " + MerchantCode, now.ToString("dd.MM.yyyy HH:mm:ss") });
            string digits = now.ToString("yyyyMMddHHmmss");
            var records = slip.Select(l => Record(ResponseTag.SlipLine, l)).Concat(fields).Concat(new[]
            {
                Record(ResponseTag.TerminalNo, TerminalNo), Record(ResponseTag.MerchantCode, MerchantCode),
                Record(ResponseTag.ResponseText, responseText),
                Record(ResponseTag.DateTime, Enumerable.Range(0, 7).Select(i => (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'))).ToArray()),
                Record(ResponseTag.Result, result.ToString())
            });
            var frame = new List<byte>();
            foreach (var record in records)
            {
                if (frame.Count + record.Length > MaxFrame)
                {
                    Send(frame.ToArray());
                    frame.Clear();
                }
                frame.AddRange(record);
            }
            Send(frame.ToArray());
        }

        private string Ask(ResponseTag request, string prompt)
        {
            Send(Record(request, prompt));
            return ReadText();
        }

        private byte[] Record(ResponseTag tag, string value) => Record(tag, enc.GetBytes(value ?? string.Empty));

        private static byte[] Record(ResponseTag tag, byte[] value)
        {
            var record = new List<byte> { (byte)tag };
            if (value.Length > 0x7F)
                record.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8) });
            record.Add((byte)value.Length);
            return record.Concat(value).ToArray();
        }

        private void Send(byte[] payload) => line.Write(new byte[] { 1, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray());

        private string ReadText()
        {
            while (line.Read(1)[0] != 1)
            {
            }
            byte[] length = line.Read(2);
            return enc.GetString(line.Read(length[0] * 256 + length[1]));
        }

        #endregion

        private string NewRrn() => DateTime.Now.ToString("yyMMdd") + (receiptNumber + 1).ToString("D6");

        private string NewAuthCode() => random.Next(100000, 1000000).ToString();

        private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
