// Stand-in for the InPas pin pad behind DualConnector (one in the process): its terminal id, the funds on the
// card, and the batch of the open shift (sums in kopecks, RRN, auth code, receipt number). A sale or refund is
// authorised first and booked when its completion names it by auth code or RRN; a cancel is booked at once. A
// cancel or refund must name a booked sale of the batch with enough left on it. The batch close and the shift
// reports are counted from the batch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DualConnector
{
    internal class Terminal
    {
        public const string Id = "10000001";
        private const string MerchantId = "000000112233445";
        private const string CardNumber = "4276********1234";
        private const string CardExpiry = "12/28";

        // коды операций, этапов и отчётов протокола SA
        private const int Sale = 1, Cancel = 4, Info = 26, Refund = 29, CloseBatch = 59, MerchantReport = 63;
        private const int SaleCompletion = 2, RefundCompletion = 4;
        private const int CurrentShiftReport = 20, ClosedShiftReport = 21;
        private const int StatusOk = 1, StatusDenied = 16;

        private class Operation
        {
            public int Code, Amount, Reversed, Receipt;
            public string Rrn, AuthCode;
            public bool Booked;
            public DateTime Time = DateTime.Now;
            public Operation Original;
        }

        public static readonly Terminal Instance = new Terminal();

        private readonly Random random = new Random();
        private long funds = 10000000; // на карте 100 000,00 руб.
        private int receiptNumber;
        private List<Operation> batch = new List<Operation>();
        private List<Operation> closedBatch = new List<Operation>();

        public ISAPacket Process(ISAPacket request)
        {
            lock (this)
            {
                var response = new SAPacket { OperationCode = request.OperationCode, CommandMode2 = request.CommandMode2, TerminalID = Id, MerchantID = MerchantId };
                if (!int.TryParse(request.Amount, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)) amount = 0;
                switch (request.OperationCode)
                {
                    case Info:
                        response.Status = StatusOk;
                        return response;
                    case Sale when request.ProcessingFlag == SaleCompletion:
                    case Refund when request.ProcessingFlag == RefundCompletion:
                        var authorised = batch.LastOrDefault(o => !o.Booked && o.Code == request.OperationCode
                                                                  && (o.AuthCode == request.AuthorizationCode || o.Rrn == request.ReferenceNumber));
                        if (authorised == null) return Deny(response, "25", "ОПЕРАЦИЯ НЕ НАЙДЕНА");
                        if (amount <= 0 || amount > authorised.Amount) return Deny(response, "13", "НЕВЕРНАЯ СУММА");
                        authorised.Amount = amount;
                        Book(authorised);
                        return Approve(response, authorised);
                    case Sale:
                        if (amount <= 0) return Deny(response, "13", "НЕВЕРНАЯ СУММА");
                        if (amount > funds) return Deny(response, "51", "НЕДОСТАТОЧНО СРЕДСТВ");
                        return Approve(response, Authorise(Sale, amount, null));
                    case Cancel:
                    case Refund:
                        var original = batch.LastOrDefault(o => o.Booked && o.Code == Sale
                                                                && (o.Rrn == request.ReferenceNumber || o.AuthCode == request.AuthorizationCode));
                        if (original == null) return Deny(response, "25", "ОПЕРАЦИЯ НЕ НАЙДЕНА");
                        if (amount <= 0 || amount > original.Amount - original.Reversed) return Deny(response, "13", "НЕВЕРНАЯ СУММА");
                        var operation = Authorise(request.OperationCode, amount, original);
                        if (request.OperationCode == Cancel) Book(operation);
                        return Approve(response, operation);
                    case CloseBatch:
                        var closing = batch;
                        closedBatch = batch;
                        batch = new List<Operation>();
                        return Report(response, "СВЕРКА ИТОГОВ", closing);
                    case MerchantReport when request.CommandMode2 == CurrentShiftReport:
                        return Report(response, "ОТЧЕТ ПО ТЕКУЩЕЙ СМЕНЕ", batch);
                    case MerchantReport when request.CommandMode2 == ClosedShiftReport:
                        return Report(response, "ОТЧЕТ ПО ЗАКРЫТОЙ СМЕНЕ", closedBatch);
                    default:
                        return Deny(response, "12", "ОПЕРАЦИЯ НЕ ПОДДЕРЖИВАЕТСЯ");
                }
            }
        }

        private Operation Authorise(int code, int amount, Operation original)
        {
            var operation = new Operation
            {
                Code = code,
                Amount = amount,
                Original = original,
                Rrn = random.Next(100000, 1000000).ToString() + random.Next(100000, 1000000),
                AuthCode = random.Next(0x100000, 0x1000000).ToString("X6")
            };
            batch.Add(operation);
            return operation;
        }

        private void Book(Operation operation)
        {
            operation.Booked = true;
            operation.Receipt = ++receiptNumber;
            funds += operation.Code == Sale ? -operation.Amount : operation.Amount;
            if (operation.Original != null) operation.Original.Reversed += operation.Amount;
        }

        /// <summary>Одобрение с кодом ответа хоста 00, у авторизации и у её завершения; слип только у проведённой операции</summary>
        private static ISAPacket Approve(ISAPacket response, Operation operation)
        {
            response.Status = StatusOk;
            response.ResponseCodeHost = "00";
            response.TextResponse = "ОДОБРЕНО";
            response.Amount = operation.Amount.ToString();
            response.ReferenceNumber = operation.Rrn;
            response.AuthorizationCode = operation.AuthCode;
            response.PAN = CardNumber;
            response.CardExpiryDate = CardExpiry;
            response.TerminalDateTime = operation.Time.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            if (!operation.Booked) return response;
            response.VoidCreditCount = operation.Receipt.ToString();
            response.ReceiptData = Receipt(Title(operation.Code), $"СУММА: {Rub(operation.Amount)} РУБ", $"КАРТА: {CardNumber}", $"RRN: {operation.Rrn}",
                                           $"КОД АВТОРИЗАЦИИ: {operation.AuthCode}", $"ЧЕК: {operation.Receipt}", "ОДОБРЕНО");
            return response;
        }

        private static ISAPacket Deny(ISAPacket response, string responseCode, string text)
        {
            response.Status = StatusDenied;
            response.ResponseCodeHost = responseCode;
            response.TextResponse = text;
            return response;
        }

        private static ISAPacket Report(ISAPacket response, string title, List<Operation> operations)
        {
            var lines = new List<string> { title };
            foreach (var code in new[] { Sale, Cancel, Refund })
            {
                var booked = operations.Where(o => o.Booked && o.Code == code).ToList();
                lines.Add($"{Title(code)}: {booked.Count} НА {Rub(booked.Sum(o => o.Amount))} РУБ");
            }
            lines.Add($"ИТОГО: {Rub(operations.Where(o => o.Booked).Sum(o => o.Code == Sale ? o.Amount : -o.Amount))} РУБ");
            response.Status = StatusOk;
            response.ResponseCodeHost = "00";
            response.ReceiptData = Receipt(lines.ToArray());
            return response;
        }

        private static string Title(int code) => code == Sale ? "ОПЛАТА" : code == Cancel ? "ОТМЕНА" : "ВОЗВРАТ";

        private static string Rub(int kopecks) => (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        private static string Receipt(params string[] lines) =>
            $"<Receipt><![CDATA[ИНПАС\r\nТЕРМИНАЛ: {Id}\r\nМЕРЧАНТ: {MerchantId}\r\n{DateTime.Now:dd.MM.yyyy HH:mm:ss}\r\n{string.Join("\r\n", lines)}\r\n]]></Receipt>";
    }
}
