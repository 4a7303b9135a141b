// The fiscal register behind the Mercury KKM service stand-in: a registered Mercury with its fiscal drive, in memory.
// Keeps what the driver reads back: the open sessions, the clock offset, the shift (number, opened at, 24-hour expiry,
// cash in the drawer), the open receipt with its goods and total, the fiscal documents by number with their fiscal
// sign, the documents not yet sent to the OFD, the registration, and the marking codes checked and accepted.
// Money is in kopecks, a quantity is counted in 1/10000. An error is a non-zero "result" with its "description".
// What the register prints goes to standard output, a line each, after "[печать] ".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MercuryKkmService
{
    public class Kkt
    {
        private const int QuantityScale = 10000;
        private const string FnNumber = "9999078900012345";

        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly Dictionary<int, JObject> documents = new Dictionary<int, JObject>();
        private readonly List<string> acceptedMarks = new List<string>();
        private TimeSpan clockOffset;
        private bool shiftOpen;
        private int shiftNumber;
        private DateTime shiftOpenedAt;
        private long cash;
        private int checkNumber;
        private JObject check;
        private string checkedMark;
        private JObject registration;
        private int lastDocument;
        private int lastSentDocument;

        private class KktError : Exception
        {
            public KktError(int code, string description) : base(description)
            {
                Code = code;
            }

            public int Code { get; }
        }

        public Kkt()
        {
            registration = JObject.FromObject(new
            {
                dateTime = Iso(DateTime.Now.AddMonths(-1)),
                owner = new { name = "ООО «Ромашка»", inn = "7701234567" },
                ofd = new { name = "ОФД Первый", inn = "7704211201", url = "ofd.test", port = 21101 },
                kkt = new { regNum = "0000000001002456", address = "г. Москва, ул. Тверская, д. 1", location = "Торговый зал", mode = new { encryptData = false, offline = false } },
                taxSystem = new[] { 0, 1 },
                agent = new[] { 5 },
                senderEmail = "kkt@romashka.test",
                siteFNS = "www.nalog.gov.ru"
            });
            Document("ОТЧЁТ О РЕГИСТРАЦИИ", registration);
            lastSentDocument = lastDocument;
        }

        private DateTime Now => DateTime.Now + clockOffset;

        /// <summary>
        /// Выполнить команду из запроса и вернуть ответ
        /// </summary>
        public string Execute(string json)
        {
            JObject reply;
            try
            {
                var request = JObject.Parse(json);
                reply = new JObject { ["result"] = 0, ["description"] = "ok" };
                reply.Merge(Dispatch((string)request["command"], request));
            }
            catch (KktError error)
            {
                reply = new JObject { ["result"] = error.Code, ["description"] = error.Message };
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidCastException || ex is FormatException || ex is ArgumentException)
            {
                reply = new JObject { ["result"] = 1, ["description"] = "Неверный формат запроса: " + ex.Message };
            }
            return reply.ToString(Formatting.None);
        }

        private JObject Dispatch(string command, JObject request)
        {
            if (command == "OpenSession")
            {
                var port = (string)request["portName"];
                if (port == null || !Regex.IsMatch(port, @"^COM\d+$"))
                    throw new KktError(2, $"Порт ККТ «{port}» не найден");
                var key = Guid.NewGuid().ToString("N");
                sessions.Add(key);
                return new JObject { ["sessionKey"] = key, ["protocolVer"] = "1.0" };
            }
            if (!sessions.Contains((string)request["sessionKey"] ?? string.Empty))
                throw new KktError(3, "Сессия не открыта: неверный ключ сессии");

            switch (command)
            {
                case "CloseSession":
                    sessions.Remove((string)request["sessionKey"]);
                    return new JObject();
                case "ClosePorts":
                    return new JObject();
                case "GetDriverInfo":
                    return new JObject { ["driverVer"] = "1.2.0", ["protocolVer"] = "1.0", ["driverBaseVer"] = "1.2" };
                case "GetCommonInfo":
                    return JObject.FromObject(new
                    {
                        model = "Меркурий-115Ф", kktNum = "00115012", fnNum = FnNumber, ffdFnVer = "1.2", ffdKktVer = "1.2", ffdTotalVer = "1.2",
                        programVer = "1.0.12", programDate = "2023-03-01", dateTime = Iso(Now), cpl = new[] { 48, 64 }, dpl = 384
                    });
                case "GetStatus":
                    return Status();
                case "GetRegistrationInfo":
                    return new JObject { ["isRegistered"] = registration != null, ["registrationInfo"] = registration };
                case "GetDateTime":
                    return new JObject { ["dateTime"] = Iso(Now) };
                case "SetDateTime":
                    if (shiftOpen)
                        throw new KktError(4, "Смена открыта: установка даты и времени невозможна");
                    clockOffset = (DateTime)request["dateTime"] - DateTime.Now;
                    return new JObject();
                case "OpenShift":
                    RequireRegistration();
                    if (shiftOpen)
                        throw new KktError(20, "Смена уже открыта");
                    shiftOpen = true;
                    shiftNumber++;
                    shiftOpenedAt = Now;
                    checkNumber = 0;
                    return Document("ОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ", request["cashierInfo"]);
                case "CloseShift":
                    if (!shiftOpen)
                        throw new KktError(21, "Смена не открыта");
                    RequireNoCheck();
                    shiftOpen = false;
                    return Document("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ", new JObject { ["cashierInfo"] = request["cashierInfo"], ["checks"] = checkNumber, ["cash"] = cash });
                case "ReportStatusOfSettlements":
                    RequireRegistration();
                    RequireNoCheck();
                    return Document("ОТЧЁТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЁТОВ", new JObject { ["unsent"] = lastDocument - lastSentDocument });
                case "PrintReport":
                    var reportCode = (int)request["reportCode"];
                    if (reportCode != 1 && reportCode != 5)
                        throw new KktError(5, $"Неверный код отчёта {reportCode}");
                    Print($"X-ОТЧЁТ{(reportCode == 1 ? " ПО СЕКЦИЯМ" : " ПО ОПЕРАЦИЯМ")} СМЕНА {shiftNumber} ЧЕКОВ {checkNumber} НАЛИЧНЫХ {cash / 100m:0.00}");
                    return new JObject();
                case "BringMoney":
                case "WithdrawMoney":
                    return MoveCash(command == "BringMoney", (long)request["cash"]);
                case "OpenCheck":
                    return OpenCheck((int)request["checkType"]);
                case "AddGoods":
                    return AddGoods(request);
                case "CloseCheck":
                    return CloseCheck(request["payment"] as JObject ?? new JObject());
                case "ResetCheck":
                    if (check == null)
                        throw new KktError(42, "Чек не открыт");
                    check = null;
                    Print("ЧЕК АННУЛИРОВАН");
                    return new JObject();
                case "PrintText":
                    var text = (string)request["text"];
                    if (string.IsNullOrEmpty(text))
                        throw new KktError(6, "Нет текста для печати");
                    Print(text);
                    return new JObject();
                case "PrintBarCode":
                    PrintBarcode((int)request["bcType"], (string)request["value"] ?? string.Empty);
                    return new JObject();
                case "PrintFDCopy":
                    var number = (int)request["fiscalDocNum"];
                    if (!documents.TryGetValue(number, out var document))
                        throw new KktError(7, $"Документ {number} не найден в ФН");
                    Print($"КОПИЯ {document["name"]} ФД {number} ФП {document["fiscalSign"]} {document["dateTime"]}");
                    return new JObject();
                case "OpenBox":
                    Print("ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ");
                    return new JObject();
                case "RegisterKKT":
                case "ReregisterKKT":
                    return Register(request, command == "ReregisterKKT");
                case "ClearMarkingCodeValidationTable":
                    acceptedMarks.Clear();
                    checkedMark = null;
                    return new JObject();
                case "CheckMarkingCode":
                    return CheckMark((string)request["mc"] ?? string.Empty);
                case "GetMarkingCodeCheckResult":
                    var valid = IsValidGtin(MarkGtin(RequireCheckedMark()));
                    return JObject.FromObject(new
                    {
                        isCompleted = true,
                        onlineCheck = new { result = 0, description = valid ? "Код маркировки проверен" : "Код маркировки не найден в ГИС МТ", processingResult = 0, mcCheckResult = valid, plannedStatusCheckResult = valid ? 1 : 0, mcCheckResultRaw = valid ? 15 : 0 }
                    });
                case "AcceptMarkingCode":
                    acceptedMarks.Add(RequireCheckedMark());
                    checkedMark = null;
                    return new JObject();
                case "RejectMarkingCode":
                    RequireCheckedMark();
                    checkedMark = null;
                    return new JObject();
                default:
                    throw new KktError(1, $"Команда {command} не поддерживается");
            }
        }

        private JObject Status()
        {
            var shift = new JObject { ["isOpen"] = shiftOpen, ["is24Expired"] = shiftOpen && Now - shiftOpenedAt > TimeSpan.FromHours(24), ["num"] = shiftNumber, ["cash"] = cash };
            if (shiftNumber > 0)
                shift["lastOpen"] = Iso(shiftOpenedAt);
            var unsent = new JObject { ["qty"] = lastDocument - lastSentDocument };
            if (lastDocument > lastSentDocument)
            {
                unsent["firstNum"] = lastSentDocument + 1;
                unsent["firstDateTime"] = documents[lastSentDocument + 1]["dateTime"];
            }
            return new JObject
            {
                ["dateTime"] = Iso(Now),
                ["paperPresence"] = true,
                ["shiftInfo"] = shift,
                ["checkInfo"] = new JObject { ["isOpen"] = check != null, ["num"] = checkNumber, ["goodsQty"] = check?["goods"].Count() ?? 0 },
                ["fnInfo"] = new JObject
                {
                    ["status"] = registration != null ? 3 : 1,
                    ["fnNum"] = FnNumber,
                    ["lastDoc"] = new JObject { ["num"] = lastDocument, ["dateTime"] = documents[lastDocument]["dateTime"] },
                    ["unsignedDocs"] = unsent
                }
            };
        }

        private JObject MoveCash(bool income, long sum)
        {
            RequireShift();
            if (sum <= 0)
                throw new KktError(30, "Сумма должна быть больше нуля");
            if (!income && sum > cash)
                throw new KktError(31, $"Недостаточно наличных в денежном ящике ({cash / 100m:0.00}) для выплаты {sum / 100m:0.00}");
            cash += income ? sum : -sum;
            Print($"{(income ? "ВНЕСЕНИЕ" : "ВЫПЛАТА")} {sum / 100m:0.00} НАЛИЧНЫХ В ЯЩИКЕ {cash / 100m:0.00}");
            return new JObject();
        }

        private JObject OpenCheck(int checkType)
        {
            RequireRegistration();
            RequireShift();
            RequireNoCheck();
            if (checkType < 0 || checkType > 7)
                throw new KktError(41, $"Неверный тип чека {checkType}");
            check = new JObject { ["checkType"] = checkType, ["total"] = 0L, ["goods"] = new JArray() };
            return new JObject { ["shiftNum"] = shiftNumber, ["checkNum"] = checkNumber + 1 };
        }

        private JObject AddGoods(JObject goods)
        {
            if (check == null)
                throw new KktError(42, "Чек не открыт");
            var name = (string)goods["productName"];
            long qty = (long)goods["qty"], price = (long)goods["price"], sum = (long)goods["sum"];
            if (string.IsNullOrEmpty(name))
                throw new KktError(43, "Не указано наименование товара");
            if (qty <= 0 || price < 0)
                throw new KktError(44, $"Неверное количество или цена товара «{name}»");
            if (Math.Abs(sum - Math.Round(price * (decimal)qty / QuantityScale, MidpointRounding.AwayFromZero)) > 1)
                throw new KktError(45, $"Сумма позиции «{name}» не равна цене, умноженной на количество");
            var mark = (string)goods["mcInfo"]?["mc"];
            if (mark != null && !acceptedMarks.Remove(mark))
                throw new KktError(46, $"Код маркировки товара «{name}» не проверен");
            ((JArray)check["goods"]).Add(goods);
            check["total"] = (long)check["total"] + sum;
            return new JObject();
        }

        private JObject CloseCheck(JObject payment)
        {
            if (check == null)
                throw new KktError(42, "Чек не открыт");
            long Paid(string name) => (long?)payment[name] ?? 0;
            long total = (long)check["total"], cashPaid = Paid("cash"), otherPaid = Paid("ecash") + Paid("prepayment") + Paid("credit") + Paid("consideration");
            if (cashPaid + otherPaid < total)
                throw new KktError(50, $"Сумма оплаты ({(cashPaid + otherPaid) / 100m:0.00}) меньше суммы чека ({total / 100m:0.00})");
            if (otherPaid > total)
                throw new KktError(51, "Безналичная оплата больше суммы чека");
            var cashTaken = total - otherPaid;
            // приход, возврат расхода и их коррекции кладут наличные в ящик, остальные чеки их выдают
            var income = new[] { 0, 3, 4, 7 }.Contains((int)check["checkType"]);
            if (!income && cashTaken > cash)
                throw new KktError(52, $"Недостаточно наличных в денежном ящике ({cash / 100m:0.00}) для выдачи {cashTaken / 100m:0.00}");
            cash += income ? cashTaken : -cashTaken;
            checkNumber++;
            var receipt = check;
            check = null;
            var result = Document($"КАССОВЫЙ ЧЕК {checkNumber} ИТОГ {total / 100m:0.00} СДАЧА {(cashPaid + otherPaid - total) / 100m:0.00}", receipt);
            result["checkNum"] = checkNumber;
            return result;
        }

        private JObject Register(JObject request, bool reregister)
        {
            if (shiftOpen)
                throw new KktError(10, "Смена открыта: закройте смену перед регистрацией");
            if (!reregister && registration != null)
                throw new KktError(11, "ККТ уже зарегистрирована");
            if (reregister && registration == null)
                throw new KktError(12, "ККТ не зарегистрирована");
            if (reregister && request["reason"] == null)
                throw new KktError(13, "Не указана причина перерегистрации");
            var inn = (string)request["owner"]?["inn"];
            if (inn == null || !Regex.IsMatch(inn, @"^(\d{10}|\d{12})$"))
                throw new KktError(14, $"Неверный ИНН пользователя «{inn}»");
            if (string.IsNullOrEmpty((string)request["kkt"]?["regNum"]))
                throw new KktError(15, "Не указан регистрационный номер ККТ");
            registration = new JObject(request.Properties().Where(p => !new[] { "sessionKey", "authHash", "command", "cashierInfo" }.Contains(p.Name)));
            return Document(reregister ? "ОТЧЁТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ" : "ОТЧЁТ О РЕГИСТРАЦИИ", registration);
        }

        private JObject CheckMark(string mark)
        {
            checkedMark = null;
            if (MarkGtin(mark) == null)
                return JObject.FromObject(new { fnCheck = new { checkResult = 1, isValid = false }, isOfflineMode = false });
            checkedMark = mark;
            return JObject.FromObject(new { fnCheck = new { checkResult = 0, isValid = true }, mcInfo = new { mcType = 1, mcGoodsID = MarkGtin(mark) }, isOfflineMode = false });
        }

        private void PrintBarcode(int type, string value)
        {
            bool valid;
            switch (type)
            {
                case 1:
                    valid = value.Length == 8 && IsValidGtin(value);
                    break;
                case 2:
                    valid = value.Length == 13 && IsValidGtin(value);
                    break;
                case 3:
                    valid = Regex.IsMatch(value, @"^[0-9A-Z \-.$/+%]{1,43}$");
                    break;
                case 4:
                    valid = value.Length > 0 && value.Length <= 300;
                    break;
                default:
                    throw new KktError(8, $"Неверный тип штрихкода {type}");
            }
            if (!valid)
                throw new KktError(9, $"Значение «{value}» не подходит для штрихкода типа {type}");
            Print($"ШТРИХКОД {type}: {value}");
        }

        /// <summary>
        /// Фискальный документ: следующий номер, фискальный признак, печать; ждёт отправки в ОФД
        /// </summary>
        private JObject Document(string name, JToken data)
        {
            var number = ++lastDocument;
            var dateTime = Iso(Now);
            string sign;
            using (var md5 = MD5.Create())
                sign = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes($"{FnNumber}/{number}/{dateTime}/{name}/{data}")), 0).ToString();
            documents[number] = new JObject { ["name"] = name, ["dateTime"] = dateTime, ["fiscalSign"] = sign, ["data"] = data };
            Print($"{name} СМЕНА {shiftNumber} ФД {number} ФП {sign} {dateTime}");
            return new JObject { ["shiftNum"] = shiftNumber, ["fiscalDocNum"] = number, ["fiscalSign"] = sign };
        }

        private void RequireRegistration()
        {
            if (registration == null)
                throw new KktError(12, "ККТ не зарегистрирована");
        }

        private void RequireShift()
        {
            if (!shiftOpen)
                throw new KktError(21, "Смена не открыта");
            if (Now - shiftOpenedAt > TimeSpan.FromHours(24))
                throw new KktError(22, "Смена превысила 24 часа: закройте смену");
        }

        private void RequireNoCheck()
        {
            if (check != null)
                throw new KktError(40, "Открыт чек: закройте или аннулируйте его");
        }

        private string RequireCheckedMark()
        {
            return checkedMark ?? throw new KktError(47, "Нет кода маркировки на проверке");
        }

        /// <summary>
        /// GTIN из кода маркировки вида 01{GTIN 14 цифр}21{серийный номер}
        /// </summary>
        private static string MarkGtin(string mark)
        {
            var match = Regex.Match(mark, @"^01(\d{14})21\S+");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static bool IsValidGtin(string digits)
        {
            if (!Regex.IsMatch(digits, @"^\d+$"))
                return false;
            var sum = digits.Reverse().Skip(1).Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 1)).Sum();
            return (10 - sum % 10) % 10 == digits[digits.Length - 1] - '0';
        }

        private static string Iso(DateTime dateTime) => dateTime.ToString("yyyy-MM-ddTHH:mm:ss");

        private static void Print(string text)
        {
            foreach (var line in text.Split('\n'))
                Console.WriteLine("[печать] " + line.TrimEnd('\r'));
        }
    }
}
