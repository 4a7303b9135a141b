// Stand-in for the Selnevel bank card terminal, which cannot be had here. A TCP terminal on 127.0.0.1 speaking the
// transport session of Melmebex.BankProcessing.Selnevel (TransportSession) and its BER-TLV requests, one request a
// session. It keeps a batch of operations (sum, RRN, auth code, receipt number) and a card in its reader: it approves a
// purchase up to its limit, a cancel or refund naming a purchase of the batch, declines the others with an
// eOperationResult code, answers the reports and the reconciliation from the batch (reconciliation clears it), and
// sends progress statuses and the slip lines before each result.
using Melmebex.BankProcessing.Selnevel;
using Melmebex.BankProcessing.Selnevel.Communication;
using Melmebex.BankProcessing.Selnevel.Communication.BER;
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelnevelTerminal
{
    public class Terminal : IDisposable
    {
        private class Operation
        {
            public eOperationCode Code;
            public decimal Sum;
            public string RRN;
            public string AuthCode;
            public int ReceiptNumber;
            public bool Cancelled;
        }

        private static readonly Dictionary<eOperationCode, string> Titles = new Dictionary<eOperationCode, string>
        {
            { eOperationCode.Purchase, "ОПЛАТА" },
            { eOperationCode.Cancel, "ОТМЕНА" },
            { eOperationCode.Refund, "ВОЗВРАТ" },
            { eOperationCode.ShortReport, "КРАТКИЙ ОТЧЕТ" },
            { eOperationCode.FullReport, "ПОЛНЫЙ ОТЧЕТ" },
            { eOperationCode.Reconciliation, "СВЕРКА ИТОГОВ" }
        };

        private const string CardMask = "220070******4417";
        private const string MerchantId = "000000770012345";
        private readonly TcpListener listener;
        private readonly decimal limit;
        private readonly List<Operation> batch = new List<Operation>();
        private readonly Random random = new Random();
        private int receiptNumber;

        public string TerminalNumber { get; } = "00480016";

        /// <param name="port">Порт на 127.0.0.1</param>
        /// <param name="limit">Наибольшая сумма оплаты, руб.</param>
        public Terminal(int port, decimal limit = 100000m)
        {
            this.limit = limit;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// SelnevelTerminal.exe порт [наибольшая сумма]: терминал работает до конца ввода
        /// </summary>
        public static void Main(string[] args)
        {
            using (new Terminal(int.Parse(args[0]), args.Length > 1 ? decimal.Parse(args[1], CultureInfo.InvariantCulture) : 100000m))
            {
                Console.WriteLine("Терминал Selnevel: 127.0.0.1:" + args[0]);
                Console.In.ReadToEnd();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Один сеанс: запрос, статусы, слип, результат, закрытие
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    var session = new TransportSession(stream);
                    session.Accept();
                    byte[] data = session.Receive();
                    foreach (var reply in Answer(Helper.DecodeTags(data, 0, data.Length)))
                        session.Send(reply.TagBytes);
                    session.Receive();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private IEnumerable<BerTag> Answer(Message request)
        {
            var code = (eOperationCode)request.GetTag(eTag.OperationCode).AsShort;
            var sum = (decimal?)request.GetTag(eTag.Sum)?.GetBerTagData() ?? 0m;
            var slip = new List<string> { "ТЕРМИНАЛ " + TerminalNumber, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") };
            if (Titles.TryGetValue(code, out string title))
                slip.Add(title);
            eOperationResult result;
            Operation operation;
            lock (batch)
            {
                result = Execute(code, sum, request.GetTag(eTag.RRN)?.AsASCII, request.GetTag(eTag.AuthCode)?.AsASCII, slip, out operation);
            }

            bool card = code == eOperationCode.Purchase || code == eOperationCode.Cancel || code == eOperationCode.Refund;
            var statuses = card ? new[] { eProgressStatus.WaitCard, eProgressStatus.CardReaded } : new[] { eProgressStatus.Started };
            foreach (var status in statuses.Concat(new[] { result == eOperationResult.Success ? eProgressStatus.Approve : eProgressStatus.Deny }))
                yield return Reply(eCommandClass.SendOperationStatus, new BerTag((int)eTag.ProgressStatus, (byte)status));

            if (card)
            {
                slip.Add("СУММА: " + sum.ToString("0.00", CultureInfo.InvariantCulture) + " RUB");
                slip.Add("КАРТА: " + CardMask);
                slip.AddRange(result == eOperationResult.Success
                    ? new[] { "КОД АВТ.: " + operation.AuthCode, "RRN: " + operation.RRN, "ЧЕК: " + operation.ReceiptNumber, "ОДОБРЕНО" }
                    : new[] { "ОТКАЗ", result.GetDescription() });
            }

            if (code != eOperationCode.ConnectionTest)
            {
                yield return Reply(eCommandClass.PrintReceipt, new BerTag((int)eTag.PrintCommandType, (byte)ePrintCommandType.StartPrint));
                yield return Reply(eCommandClass.PrintReceipt, new BerTag((int)eTag.PrintCommandType, (byte)ePrintCommandType.PrintLines),
                    new BerTag((int)eTag.SlipTLV, slip.Select(line => new BerTag((int)eTag.SlipLine, Encoding.UTF8.GetBytes(line))).ToArray()));
                yield return Reply(eCommandClass.PrintReceipt, new BerTag((int)eTag.PrintCommandType, (byte)ePrintCommandType.EndPring));
            }

            var now = DateTime.Now;
            var data = new List<BerTag>
            {
                new BerTag((int)eTag.TerminalNumber, TerminalNumber),
                new BerTag((int)eTag.MerchantID, MerchantId),
                new BerTag((int)eTag.OperationDateOnTerminal, long.Parse(now.ToString("yyMMdd")).AsBCD(3)),
                new BerTag((int)eTag.OperationTimeOnTerminal, long.Parse(now.ToString("HHmmss")).AsBCD(3))
            };
            if (card)
            {
                data.Add(new BerTag((int)eTag.Sum, ((long)(sum * 100)).AsBCD()));
                data.Add(new BerTag((int)eTag.CardMask, CardMask));
            }
            if (operation != null)
            {
                data.Add(new BerTag((int)eTag.RRN, operation.RRN));
                data.Add(new BerTag((int)eTag.AuthCode, operation.AuthCode));
                data.Add(new BerTag((int)eTag.ReceiptNumber, BitConverter.GetBytes(operation.ReceiptNumber)));
                data.Add(new BerTag((int)eTag.HostResponseCode, "00"));
            }

            yield return Reply(eCommandClass.Operation,
                new BerTag((int)eTag.OperationCode, BitConverter.GetBytes((ushort)code)),
                new BerTag((int)eTag.OperationResult, BitConverter.GetBytes((int)result)),
                new BerTag((int)eTag.OperationData, data.ToArray()));
        }

        /// <summary>
        /// Операция над пакетом; строки отчётов - в слип
        /// </summary>
        /// <param name="operation">Одобренная операция с картой (иначе null)</param>
        private eOperationResult Execute(eOperationCode code, decimal sum, string rrn, string authCode, List<string> slip, out Operation operation)
        {
            operation = null;
            var original = batch.FirstOrDefault(o => o.Code == eOperationCode.Purchase && o.RRN == rrn && (string.IsNullOrEmpty(authCode) || o.AuthCode == authCode));
            switch (code)
            {
                case eOperationCode.ConnectionTest:
                    return eOperationResult.Success;

                case eOperationCode.Purchase:
                    if (sum > limit)
                        return eOperationResult.TooMuchAmount;
                    break;

                case eOperationCode.Cancel:
                    if (original == null)
                        return eOperationResult.OperationNotFound;
                    if (original.Cancelled)
                        return eOperationResult.OperationAlreadyCancelled;
                    original.Cancelled = true;
                    break;

                case eOperationCode.Refund:
                    if (original == null)
                        return eOperationResult.OperationNotFound;
                    break;

                case eOperationCode.ShortReport:
                case eOperationCode.FullReport:
                case eOperationCode.Reconciliation:
                    if (code == eOperationCode.FullReport)
                        slip.AddRange(batch.Select(o => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} RRN {2} ЧЕК {3}", Titles[o.Code], o.Sum, o.RRN, o.ReceiptNumber)));
                    foreach (var kind in new[] { eOperationCode.Purchase, eOperationCode.Cancel, eOperationCode.Refund })
                    {
                        var operations = batch.Where(o => o.Code == kind).ToList();
                        slip.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1} НА {2:0.00}", Titles[kind], operations.Count, operations.Sum(o => o.Sum)));
                    }
                    slip.Add(string.Format(CultureInfo.InvariantCulture, "ИТОГО: {0:0.00}", batch.Sum(o => o.Code == eOperationCode.Purchase ? o.Sum : -o.Sum)));
                    if (code == eOperationCode.Reconciliation)
                    {
                        batch.Clear();
                        slip.Add("ИТОГИ СОВПАЛИ");
                    }
                    return eOperationResult.Success;

                default:
                    return eOperationResult.UnknownOperationCode;
            }

            operation = new Operation
            {
                Code = code,
                Sum = sum,
                RRN = DateTime.Now.ToString("yyMMdd") + (receiptNumber + 1).ToString("D6"),
                AuthCode = random.Next(1000000).ToString("D6"),
                ReceiptNumber = ++receiptNumber
            };
            batch.Add(operation);
            return eOperationResult.Success;
        }

        private static BerTag Reply(eCommandClass commandClass, params BerTag[] tags)
        {
            return new BerTag((int)eTag.MainTag, new[] { new BerTag((int)eTag.CommandClass, (byte)commandClass) }.Concat(tags).ToArray());
        }
    }
}
