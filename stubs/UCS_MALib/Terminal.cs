// Stand-in for a UCS card terminal with its link to the bank, reached through the UCS_MA stand-in: one terminal per
// folder of the library (its software.ini gives the terminal id, TerminalID=, and the link state, Link=0 for down),
// a test card with its funds and the batch of the day. A payment is approved while the card's funds cover it; a cancel
// returns the whole rest of a payment of the batch named by its RRN, a refund a part of it; the reports are made from
// the batch, and the day totals (TotalReport) close it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UCS_MALib
{
    internal class Terminal
    {
        private const string Esc = "\u001B";
        private const string Card = "4000********0002";
        private const string Merchant = "000007701234567";
        private static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();

        private class Operation
        {
            public char Code;
            public long Amount, Returned;
            public string Rrn, AuthCode;
            public int Number;
        }

        private readonly List<Operation> batch = new List<Operation>();
        private string id = "00000001";
        private bool linkUp = true;
        private long cardFunds = 5000000;
        private int number;

        /// <summary>Терминал папки библиотеки</summary>
        public static Terminal At(string folder)
        {
            lock (terminals)
            {
                if (!terminals.TryGetValue(folder, out var terminal))
                    terminals[folder] = terminal = new Terminal();
                return terminal;
            }
        }

        public void ReadSettings(string[] lines)
        {
            foreach (var pair in lines.Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
            {
                if (pair[0].Trim() == "TerminalID")
                    id = pair[1].Trim().PadLeft(8, '0');
                else if (pair[0].Trim() == "Link")
                    linkUp = pair[1].Trim() != "0";
            }
        }

        public IEnumerable<string> Login()
        {
            return new[] { linkUp ? "ESC1;p=CONVERT_STRING;" + id + ";p=0" : "EVENT;E=02Нет связи с банком" };
        }

        /// <summary>Операция: код и параметры команды; ответ - строки RESULT, слипа (TXT) и закрытия отчёта</summary>
        public IEnumerable<string> Execute(string terminalId, char code, string parameters)
        {
            lock (this)
            {
                if (!linkUp)
                    return new[] { "EVENT;E=02Нет связи с банком" };
                if (terminalId != id)
                    return new[] { "EVENT;E=03Неверный номер терминала" };
                if (code == '1' && long.TryParse(parameters, out var amount))
                    return CardOperation(code, amount, null);
                if ((code == '2' || code == '3') && parameters.Length == 24 && long.TryParse(parameters.Substring(12), out amount))
                    return CardOperation(code, amount, parameters.Substring(0, 12));
                if (code >= '4' && code <= '6')
                    return Report(code);
                return new[] { "EVENT;E=04Неверная команда" };
            }
        }

        private IEnumerable<string> CardOperation(char code, long amount, string rrn)
        {
            string responseCode = "00", text = "ОДОБРЕНО", authCode = "";
            var original = batch.Find(o => o.Code == '1' && o.Rrn == rrn);
            var left = original == null ? 0 : original.Amount - original.Returned;
            if (code == '1' && amount > cardFunds)
                (responseCode, text) = ("51", "ОТКАЗ: НЕДОСТАТОЧНО СРЕДСТВ");
            else if (code != '1' && original == null)
                (responseCode, text) = ("25", "ОТКАЗ: ОПЕРАЦИЯ НЕ НАЙДЕНА");
            else if (code == '2' ? amount != left : code == '3' && amount > left)
                (responseCode, text) = ("13", "ОТКАЗ: НЕВЕРНАЯ СУММА");

            number++;
            rrn = rrn ?? DateTime.Now.ToString("yyMMdd") + number.ToString("D6");
            if (responseCode == "00")
            {
                authCode = original?.AuthCode ?? ((number * 7919L + amount) % 1000000).ToString("D6");
                batch.Add(new Operation { Code = code, Amount = amount, Rrn = rrn, AuthCode = authCode, Number = number });
                cardFunds += code == '1' ? -amount : amount;
                if (original != null)
                    original.Returned += amount;
            }

            var slip = new List<string>
            {
                Title(code),
                "Чек: " + number.ToString("D4"),
                "Карта: " + Card,
                "Сумма: " + Money(amount) + " руб.",
                "Код ответа: " + responseCode
            };
            if (authCode != "")
                slip.Add("Код авторизации: " + authCode);
            slip.Add("RRN: " + rrn);
            slip.Add(text);
            var result = "00" + code + amount.ToString("D12") + DateTime.Now.ToString("yyyyMMdd") + Merchant + rrn + responseCode + authCode;
            return Answer(result + Esc + Card + Esc + "VISA" + Esc + text, slip);
        }

        private IEnumerable<string> Report(char code)
        {
            var payments = batch.Where(o => o.Code == '1').ToList();
            var returns = batch.Where(o => o.Code != '1').ToList();
            var total = payments.Sum(o => o.Amount) - returns.Sum(o => o.Amount);
            var slip = new List<string> { code == '4' ? "ИТОГИ ДНЯ" : code == '5' ? "ЖУРНАЛ ОПЕРАЦИЙ" : "КРАТКИЙ ОТЧЕТ" };
            if (code == '5')
                slip.AddRange(batch.Select(o => $"{o.Number:D4} {Title(o.Code)} {o.Rrn} {Money(o.Amount)}"));
            slip.Add($"Оплаты: {payments.Count} на {Money(payments.Sum(o => o.Amount))} руб.");
            slip.Add($"Возвраты: {returns.Count} на {Money(returns.Sum(o => o.Amount))} руб.");
            slip.Add($"Итого: {Money(total)} руб.");
            var result = "00" + code + total.ToString("D12") + DateTime.Now.ToString("yyyyMMdd");
            if (code != '4')
                return Answer(result, slip);

            slip.Add("ИТОГИ СОВПАЛИ");
            batch.Clear();
            return Answer(result, slip)
                .Concat(new[] { "ESC1;p=CLOSE_REPORT;p=" + id, "ESC1;p=END;" });
        }

        private IEnumerable<string> Answer(string result, IEnumerable<string> slip)
        {
            var header = new[] { "UCS", "Терминал: " + id, "Мерчант: " + Merchant.TrimStart('0'), "Дата: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") };
            return new[] { "ESC1;p=RESULT;p=" + id + result }.Concat(header.Concat(slip).Select(line => "TXT;p=ESC1;" + id + line));
        }

        private static string Title(char code) => code == '1' ? "ОПЛАТА" : code == '2' ? "ОТМЕНА" : "ВОЗВРАТ";

        private static string Money(long kopecks) => (kopecks / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
}
