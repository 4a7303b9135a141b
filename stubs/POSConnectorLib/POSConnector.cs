// Stand-in for the PBF COM library POSConnectorLib (POSConnector), which cannot be had here. Exchange hands the SA
// packet to a PBF terminal with terminal id 20000001 and answers at once: a payment up to the funds on the card is
// approved with RRN, auth code, card, date and receipt number; a cancel or refund must name a payment of the open
// shift by RRN or auth code, with enough left on it; the reconciliation closes the shift, the short and full reports
// count it. PBF.Utility runs one operation a process, so the terminal's state (funds, receipt counter, shift number
// and its operations) lives in POSConnector.state.json beside this assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace POSConnectorLib
{
    public interface POSConnectorInterface
    {
        string ErrorDescription { get; }
        int InitResources();
        int Exchange(ref SAPacket request, ref SAPacket response, int timeout);
        int FreeResources();
    }

    public class POSConnector : POSConnectorInterface
    {
        private const string TerminalId = "20000001", MerchantId = "000000998877665", Card = "220220******4321", CardExpiry = "0927";
        // коды операций, отчётов и статусов протокола SA
        private const int Pay = 1, CancelOperation = 4, Ping = 26, Refunds = 29, Reconciliation = 59, UserCommand = 63;
        private const int ShortReport = 20, FullReport = 21;
        private const int Success = 1, Denied = 16;
        private const int NotInitializedError = 2;
        private static readonly string StatePath = Path.Combine(Path.GetDirectoryName(typeof(POSConnector).Assembly.Location), "POSConnector.state.json");

        private class Operation
        {
            public int Code, Amount, Reversed, Receipt;
            public string Rrn, AuthCode;
            public DateTime Time;
        }

        private class TerminalState
        {
            public long Funds = 10000000; // на карте 100 000,00 руб.
            public int Receipt;
            public int Shift = 1;
            public List<Operation> Operations = new List<Operation>();
        }

        private readonly Random random = new Random();
        private TerminalState state;

        public string ErrorDescription { get; private set; } = string.Empty;

        public int InitResources()
        {
            state = File.Exists(StatePath) ? JsonConvert.DeserializeObject<TerminalState>(File.ReadAllText(StatePath)) : new TerminalState();
            ErrorDescription = string.Empty;
            return 0;
        }

        public int FreeResources()
        {
            state = null;
            return 0;
        }

        public int Exchange(ref SAPacket request, ref SAPacket response, int timeout)
        {
            if (state == null)
            {
                ErrorDescription = "Ресурсы не инициализированы";
                return NotInitializedError;
            }
            response = Answer(request);
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            return 0;
        }

        private SAPacket Answer(SAPacket request)
        {
            var response = new SAPacket { OperationCode = request.OperationCode, CommandMode2 = request.CommandMode2, TerminalID = TerminalId, MerchantID = MerchantId };
            int.TryParse(request.Amount, NumberStyles.None, CultureInfo.InvariantCulture, out var amount);
            switch (request.OperationCode)
            {
                case Ping:
                    response.Status = Success;
                    return response;
                case Pay:
                    if (amount <= 0) return Decline(response, "13", "НЕВЕРНАЯ СУММА");
                    if (amount > state.Funds) return Decline(response, "51", "НЕДОСТАТОЧНО СРЕДСТВ");
                    return Approve(response, Book(Pay, amount, null));
                case CancelOperation:
                case Refunds:
                    var paid = state.Operations.LastOrDefault(o => o.Code == Pay && (o.Rrn == request.ReferenceNumber || o.AuthCode == request.AuthorizationCode));
                    if (paid == null) return Decline(response, "25", "ОПЕРАЦИЯ НЕ НАЙДЕНА");
                    if (amount <= 0 || amount > paid.Amount - paid.Reversed) return Decline(response, "13", "НЕВЕРНАЯ СУММА");
                    return Approve(response, Book(request.OperationCode, amount, paid));
                case Reconciliation:
                    Report(response, "СВЕРКА ИТОГОВ", false);
                    state.Operations.Clear();
                    state.Shift++;
                    return response;
                case UserCommand when request.CommandMode2 == ShortReport:
                    return Report(response, "КРАТКИЙ ОТЧЕТ", false);
                case UserCommand when request.CommandMode2 == FullReport:
                    return Report(response, "ПОЛНЫЙ ОТЧЕТ", true);
                default:
                    return Decline(response, "12", "ОПЕРАЦИЯ НЕ ПОДДЕРЖИВАЕТСЯ");
            }
        }

        /// <summary>Провести операцию: отмена сохраняет RRN и код авторизации оплаты, оплата и возврат получают свои</summary>
        private Operation Book(int code, int amount, Operation paid)
        {
            var operation = new Operation
            {
                Code = code,
                Amount = amount,
                Receipt = ++state.Receipt,
                Time = DateTime.Now,
                Rrn = code == CancelOperation ? paid.Rrn : DateTime.Now.ToString("yyMMdd") + random.Next(1000000).ToString("D6"),
                AuthCode = code == CancelOperation ? paid.AuthCode : random.Next(1000000).ToString("D6")
            };
            state.Funds += code == Pay ? -amount : amount;
            if (paid != null) paid.Reversed += amount;
            state.Operations.Add(operation);
            return operation;
        }

        private SAPacket Approve(SAPacket response, Operation operation)
        {
            response.Status = Success;
            response.ResponseCodeHost = "00";
            response.TextResponse = "ОДОБРЕНО";
            response.Amount = operation.Amount.ToString();
            response.AuthorizationCode = operation.AuthCode;
            response.ReferenceNumber = operation.Rrn;
            response.PAN = Card;
            response.CardExpiryDate = CardExpiry;
            response.TerminalDateTime = operation.Time.ToString("yyyyMMddHHmmss");
            response.TrxID = operation.Receipt;
            response.ReceiptData = Slip(Title(operation.Code), $"СУММА {Rub(operation.Amount)} РУБ.", $"КАРТА {Card}", $"RRN {operation.Rrn}",
                                        $"КОД АВТ. {operation.AuthCode}", $"ЧЕК {operation.Receipt}", "ОДОБРЕНО");
            return response;
        }

        private static SAPacket Decline(SAPacket response, string responseCode, string text)
        {
            response.Status = Denied;
            response.ResponseCodeHost = responseCode;
            response.TextResponse = text;
            return response;
        }

        private SAPacket Report(SAPacket response, string title, bool full)
        {
            var lines = new List<string> { title };
            if (full) lines.AddRange(state.Operations.Select(o => $"{Title(o.Code)} ЧЕК {o.Receipt} RRN {o.Rrn} {Rub(o.Amount)}"));
            lines.AddRange(new[] { Pay, CancelOperation, Refunds }.Select(code =>
                $"{Title(code)}: {state.Operations.Count(o => o.Code == code)} / {Rub(state.Operations.Where(o => o.Code == code).Sum(o => o.Amount))}"));
            response.Status = Success;
            response.ResponseCodeHost = "00";
            response.ReceiptData = Slip(lines.ToArray());
            return response;
        }

        private static string Title(int code) => code == Pay ? "ОПЛАТА" : code == CancelOperation ? "ОТМЕНА" : "ВОЗВРАТ";

        private static string Rub(int kopecks) => (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Слип с разметкой терминала: начало 0xDF^^, переводы строк ~0xDE^^&amp;#13;, отрез ~0x4F, конец ~0xDA^^</summary>
        private string Slip(params string[] lines) =>
            "0xDF^^" + string.Join("~0xDE^^&#13;\n", new[] { "PBF", $"ТЕРМИНАЛ {TerminalId}", $"МЕРЧАНТ {MerchantId}", $"СМЕНА {state.Shift}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") }.Concat(lines))
            + "~0xDE^^&#13;\n~0x4F~0xDA^^";
    }
}
