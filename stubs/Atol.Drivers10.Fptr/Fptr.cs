// Stand-in for the vendor library Atol.Drivers10.Fptr (the .NET wrapper of the ATOL driver 10), which cannot be
// had here. Only the members the ATOL driver of Melmebex calls: connection settings, input parameters set before a
// method and output parameters read after it, the methods themselves (0 on success, -1 on an error that errorCode()
// and errorDescription() then tell), and processJson(), the JSON task entry point: the task in LIBFPTR_PARAM_JSON_DATA,
// the answer in the same parameter. The register behind it is a Register, one per connection address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        string version();
        int setSingleSetting(string key, string value);
        int applySingleSettings();
        int open();
        void destroy();
        void setParam(int paramId, int value);
        void setParam(int paramId, uint value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, double value);
        void setParam(int paramId, string value);
        void setParam(int paramId, DateTime value);
        void setParam(int paramId, byte[] value);
        void setNonPrintableParam(int paramId, byte[] value);
        int getParamInt(int paramId);
        double getParamDouble(int paramId);
        string getParamString(int paramId);
        DateTime getParamDateTime(int paramId);
        int errorCode();
        string errorDescription();
        int queryData();
        int processJson();
        int operatorLogin();
        int openShift();
        int closeShift();
        int report();
        int cashIncome();
        int cashOutcome();
        int openReceipt();
        int registration();
        int receiptTax();
        int payment();
        int closeReceipt();
        int cancelReceipt();
        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int printText();
        int printBarcode();
        int cut();
        int openDrawer();
        int writeDateTime();
        int initSettings();
        int beginMarkingCodeValidation();
    }

    public class Fptr : IFptr
    {
        /// <summary>Теги чека: суммы по видам оплаты (наличные, безналичные, предоплата, кредит, встречное предоставление)</summary>
        private static readonly string[] PaymentTags = { "1031", "1081", "1215", "1216", "1217" };
        private static readonly string[] PaymentNames = { "cash", "electronically", "prepaid", "credit", "other" };
        /// <summary>Теги сумм НДС по типу налога драйвера: 1 - 20%, 2 - 10%, 3 - 20/120, 4 - 10/110, 5 - 0%, 6 - без НДС</summary>
        private static readonly string[] TaxTags = { null, "1102", "1103", "1106", "1107", "1104", "1105" };

        private readonly Dictionary<string, string> pendingSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<int, object> input = new Dictionary<int, object>();
        private readonly Dictionary<int, object> output = new Dictionary<int, object>();
        private int lastError;
        private string lastErrorDescription = string.Empty;
        private string path;
        private Register register;
        private JObject operatorTags = new JObject();
        private JObject receipt;
        private decimal[] receiptPayments;

        #region Настройки и подключение

        public string version() => "10.9.6.0";

        public int setSingleSetting(string key, string value)
        {
            pendingSettings[key] = value;
            return 0;
        }

        public int applySingleSettings()
        {
            foreach (var setting in pendingSettings)
                settings[setting.Key] = setting.Value;
            return 0;
        }

        public int open() => Run(() =>
        {
            settings.TryGetValue(Constants.LIBFPTR_SETTING_PORT, out var port);
            string address;
            if (port == Constants.LIBFPTR_PORT_COM.ToString())
                address = int.TryParse(Setting(Constants.LIBFPTR_SETTING_COM_FILE), out var com) && com > 0 ? "COM" + com : null;
            else if (port == Constants.LIBFPTR_PORT_TCPIP.ToString())
                address = IPAddress.TryParse(Setting(Constants.LIBFPTR_SETTING_IPADDRESS), out var ip) && int.TryParse(Setting(Constants.LIBFPTR_SETTING_IPPORT), out var ipPort) && ipPort > 0 && ipPort < 65536
                    ? $"TCP_{ip}_{ipPort}" : null;
            else if (port == Constants.LIBFPTR_PORT_USB.ToString())
                address = "USB";
            else
                throw new DeviceError(Constants.LIBFPTR_ERROR_CONNECTION_DISABLED, "Не задан порт подключения к ККТ");

            if (address == null)
                throw new DeviceError(Constants.LIBFPTR_ERROR_PORT_NOT_AVAILABLE, "Порт недоступен");
            path = Register.PathOf(address);
            register = Register.Load(path);
        }, false);

        public void destroy()
        {
            register = null;
            receipt = null;
        }

        private string Setting(string key) => settings.TryGetValue(key, out var value) ? value : null;

        #endregion

        #region Параметры и ошибки

        public void setParam(int paramId, int value) => input[paramId] = value;
        public void setParam(int paramId, uint value) => input[paramId] = value;
        public void setParam(int paramId, bool value) => input[paramId] = value;
        public void setParam(int paramId, double value) => input[paramId] = value;
        public void setParam(int paramId, string value) => input[paramId] = value;
        public void setParam(int paramId, DateTime value) => input[paramId] = value;
        public void setParam(int paramId, byte[] value) => input[paramId] = value;
        public void setNonPrintableParam(int paramId, byte[] value) => input[paramId] = value;

        public int getParamInt(int paramId) => Convert.ToInt32(Output(paramId));
        public double getParamDouble(int paramId) => Convert.ToDouble(Output(paramId));
        public string getParamString(int paramId) => Convert.ToString(Output(paramId));
        public DateTime getParamDateTime(int paramId) => Convert.ToDateTime(Output(paramId));

        public int errorCode() => lastError;
        public string errorDescription() => lastErrorDescription;

        private object Output(int paramId) => output.TryGetValue(paramId, out var value) ? value : 0;

        private T Param<T>(int paramId)
        {
            if (!input.TryGetValue(paramId, out var value))
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, $"Не задан обязательный параметр {paramId}");
            return (T)Convert.ChangeType(value, typeof(T));
        }

        private bool Flag(int paramId) => input.TryGetValue(paramId, out var value) && (bool)value;

        /// <summary>Теги ФФД (параметры с номером тега) из входных параметров</summary>
        private JObject Tags() => new JObject(input.Where(p => p.Key < 65536).Select(p => new JProperty(p.Key.ToString(), JToken.FromObject(p.Value))));

        /// <summary>Выполнить метод драйвера: ошибка ККТ - результат -1 и код с описанием; входные параметры сбрасываются</summary>
        private int Run(Action action, bool needsConnection = true)
        {
            output.Clear();
            try
            {
                if (needsConnection && register == null)
                    throw new DeviceError(Constants.LIBFPTR_ERROR_NO_CONNECTION, "Нет связи с ККТ");
                action();
                register?.Save(path);
                lastError = Constants.LIBFPTR_OK;
                lastErrorDescription = "Ошибок нет";
                return 0;
            }
            catch (DeviceError e)
            {
                // неудачная операция не меняет состояние ККТ
                if (register != null)
                    register = Register.Load(path);
                lastError = e.Code;
                lastErrorDescription = e.Message;
                return -1;
            }
            finally
            {
                input.Clear();
            }
        }

        #endregion

        #region Запросы

        public int queryData() => Run(() =>
        {
            switch (Param<int>(Constants.LIBFPTR_PARAM_DATA_TYPE))
            {
                case Constants.LIBFPTR_DT_DATE_TIME:
                    output[Constants.LIBFPTR_PARAM_DATE_TIME] = register.Now;
                    break;
                case Constants.LIBFPTR_DT_SHIFT_STATE:
                    output[Constants.LIBFPTR_PARAM_SHIFT_STATE] = register.ShiftExpired ? 2 : register.ShiftOpen ? 1 : 0;
                    output[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = register.ShiftNumber;
                    output[Constants.LIBFPTR_PARAM_DATE_TIME] = register.ShiftOpenedAt.AddHours(24);
                    break;
                case Constants.LIBFPTR_DT_CASH_SUM:
                    output[Constants.LIBFPTR_PARAM_SUM] = (double)register.Cash;
                    break;
                case Constants.LIBFPTR_DT_FN_INFO:
                    output[Constants.LIBFPTR_PARAM_FN_STATE] = 3;
                    output[Constants.LIBFPTR_PARAM_DATE_TIME] = register.FnValidTo;
                    break;
                case Constants.LIBFPTR_DT_OFD_EXCHANGE_STATUS:
                    output[Constants.LIBFPTR_PARAM_DOCUMENTS_COUNT] = register.Documents.Count - register.SentToOfd;
                    var firstUnsent = register.Documents.Skip(register.SentToOfd).FirstOrDefault();
                    output[Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER] = firstUnsent?["1040"];
                    output[Constants.LIBFPTR_PARAM_DATE_TIME] = firstUnsent?["1012"];
                    break;
                default:
                    throw new DeviceError(Constants.LIBFPTR_ERROR_NOT_SUPPORTED, "Запрос не поддерживается");
            }
        });

        public int processJson() => Run(() =>
        {
            var task = JObject.Parse(Param<string>(Constants.LIBFPTR_PARAM_JSON_DATA));
            JObject answer;
            switch (((string)task["type"])?.ToLowerInvariant())
            {
                case "getfnstatus":
                    answer = new JObject { ["fnStatus"] = new JObject { ["fiscalDocumentNumber"] = register.Documents.Count, ["fiscalReceiptNumber"] = register.Documents.Count(d => (string)d["fiscalDocumentType"] == "receipt") } };
                    break;
                case "getfndocument":
                    var number = (int)task["fiscalDocumentNumber"];
                    if (number < 1 || number > register.Documents.Count)
                        throw new DeviceError(Constants.LIBFPTR_ERROR_DOCUMENT_NOT_FOUND, "Документ не найден в ФН");
                    answer = new JObject { ["documentTLV"] = register.Documents[number - 1] };
                    break;
                case "getshifttotals":
                    answer = new JObject { ["shiftTotals"] = new JObject(register.Totals.Properties()) { ["cashDrawer"] = new JObject { ["sum"] = register.Cash }, ["shiftNumber"] = register.ShiftNumber } };
                    break;
                case "getdeviceinfo":
                    answer = new JObject { ["deviceInfo"] = new JObject { ["modelName"] = "АТОЛ 30Ф", ["serial"] = register.SerialNumber, ["firmwareVersion"] = "5.8.100", ["ffdVersion"] = register.Registration["device"]["ffdVersion"], ["receiptLineLength"] = 48, ["receiptLineLengthPix"] = 576 } };
                    break;
                case "getregistrationinfo":
                    answer = register.Registration;
                    break;
                case "setdeviceparameters":
                    foreach (var parameter in task["deviceParameters"])
                        register.DeviceParameters[(int)parameter["key"]] = (string)parameter["value"];
                    answer = new JObject();
                    break;
                case "registration":
                    throw new DeviceError(Constants.LIBFPTR_ERROR_DENIED_IN_FISCAL_MODE, "ККТ уже зарегистрирована");
                case "reregistration":
                case "newfiscaldriveregistration":
                case "changingffd":
                    answer = Reregister(task);
                    break;
                default:
                    throw new DeviceError(Constants.LIBFPTR_ERROR_NOT_SUPPORTED, $"Неизвестный тип JSON-задания: {task["type"]}");
            }
            output[Constants.LIBFPTR_PARAM_JSON_DATA] = answer.ToString();
        });

        /// <summary>Перерегистрация: новые реквизиты организации, ККТ и ОФД, отчёт об изменении параметров регистрации</summary>
        private JObject Reregister(JObject task)
        {
            DenyInOpenedShift();
            foreach (var section in new[] { "organization", "device", "ofd" })
                if (task[section] is JObject data)
                    ((JObject)register.Registration[section]).Merge(data, new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Ignore });

            var organization = register.Registration["organization"];
            var document = register.AddDocument("reregistration", new JObject { ["1048"] = organization["name"], ["1009"] = organization["address"], ["1062"] = organization["taxationTypes"], ["1046"] = register.Registration["ofd"]["name"] });
            if (!(bool?)task["electronically"] ?? true)
                register.Print("ОТЧЁТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ", document);
            return register.FiscalParams(document);
        }

        #endregion

        #region Смена, отчёты, наличные

        public int operatorLogin() => Run(() => operatorTags = Tags());

        public int openShift() => Run(() =>
        {
            DenyInOpenedShift();
            register.ShiftOpen = true;
            register.ShiftNumber++;
            register.ShiftOpenedAt = register.Now;
            register.ResetTotals();
            AddShiftDocument("openShift", "ОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ", new JObject(operatorTags.Properties()));
        });

        public int closeShift() => Run(() =>
        {
            DenyInClosedShift();
            register.ShiftOpen = false;
            AddShiftDocument("closeShift", "ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ", new JObject(operatorTags.Properties()) { ["shiftTotals"] = register.Totals });
        });

        private void AddShiftDocument(string type, string title, JObject tags)
        {
            var document = register.AddDocument(type, tags);
            if (!Flag(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY))
                register.Print(title, document);
        }

        public int report() => Run(() =>
        {
            switch (Param<int>(Constants.LIBFPTR_PARAM_REPORT_TYPE))
            {
                case Constants.LIBFPTR_RT_X:
                    register.Print("X-ОТЧЁТ", new JObject(register.Totals.Properties()) { ["cash"] = register.Cash });
                    break;
                case Constants.LIBFPTR_RT_FN_DOC_BY_NUMBER:
                    var number = Param<int>(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    if (number < 1 || number > register.Documents.Count)
                        throw new DeviceError(Constants.LIBFPTR_ERROR_DOCUMENT_NOT_FOUND, "Документ не найден в ФН");
                    register.Print($"КОПИЯ ДОКУМЕНТА №{number}", register.Documents[number - 1]);
                    break;
                case Constants.LIBFPTR_RT_OFD_EXCHANGE_STATUS:
                    var firstUnsent = register.Documents.Skip(register.SentToOfd).FirstOrDefault();
                    var tags = new JObject { ["1097"] = register.Documents.Count - register.SentToOfd + 1, ["1098"] = firstUnsent?["1012"] ?? register.Now };
                    register.Print("ОТЧЁТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЁТОВ", register.AddDocument("ofdExchangeStatus", tags));
                    break;
                default:
                    throw new DeviceError(Constants.LIBFPTR_ERROR_NOT_SUPPORTED, "Отчёт не поддерживается");
            }
        });

        public int cashIncome() => Run(() => MoveCash("income", Param<decimal>(Constants.LIBFPTR_PARAM_SUM)));

        public int cashOutcome() => Run(() => MoveCash("outcome", -Param<decimal>(Constants.LIBFPTR_PARAM_SUM)));

        private void MoveCash(string counter, decimal sum)
        {
            DenyInClosedShift();
            if (sum == 0)
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Неверная сумма");
            if (register.Cash + sum < 0)
                throw new DeviceError(Constants.LIBFPTR_ERROR_NOT_ENOUGH_MONEY, "Недостаточно наличности в денежном ящике");
            register.Cash += sum;
            register.Count(counter, Math.Abs(sum));
            register.Print(sum > 0 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА", new JObject(operatorTags.Properties()) { ["sum"] = Math.Abs(sum) });
        }

        public int openDrawer() => Run(() => register.DrawerOpenings++);

        public int writeDateTime() => Run(() =>
        {
            DenyInOpenedShift();
            register.ClockShift = Param<DateTime>(Constants.LIBFPTR_PARAM_DATE_TIME) - DateTime.Now;
        });

        public int initSettings() => Run(() =>
        {
            DenyInOpenedShift();
            register.DeviceParameters.Clear();
        });

        private void DenyInOpenedShift()
        {
            if (register.ShiftOpen)
                throw new DeviceError(Constants.LIBFPTR_ERROR_DENIED_IN_OPENED_SHIFT, "Смена открыта - операция невозможна");
        }

        private void DenyInClosedShift()
        {
            if (!register.ShiftOpen)
                throw new DeviceError(Constants.LIBFPTR_ERROR_DENIED_IN_CLOSED_SHIFT, "Смена закрыта - операция невозможна");
            if (register.ShiftExpired)
                throw new DeviceError(Constants.LIBFPTR_ERROR_SHIFT_EXPIRED, "Смена превысила 24 часа");
        }

        #endregion

        #region Чек

        public int openReceipt() => Run(() =>
        {
            DenyInClosedShift();
            if (receipt != null)
                throw new DeviceError(Constants.LIBFPTR_ERROR_DENIED_IN_OPENED_RECEIPT, "Чек уже открыт");
            var type = Param<int>(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
            if (type < 0 || type >= Constants.ReceiptTypes.Length)
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Неверный тип чека");

            receipt = Tags();
            receipt.Merge(operatorTags);
            receipt["receiptType"] = type;
            receipt["electronically"] = Flag(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY);
            receipt["1059"] = new JArray();
            if (receipt["1086"] != null)
                receipt["1084"] = new JObject { ["1085"] = receipt["1085"], ["1086"] = receipt["1086"] };
            receiptPayments = new decimal[PaymentTags.Length];
        });

        public int registration() => Run(() =>
        {
            DenyInClosedReceipt();
            var position = Tags();
            position["1030"] = Param<string>(Constants.LIBFPTR_PARAM_COMMODITY_NAME);
            position["1079"] = Param<decimal>(Constants.LIBFPTR_PARAM_PRICE);
            position["1023"] = Param<decimal>(Constants.LIBFPTR_PARAM_QUANTITY);
            position["1043"] = Math.Round(Param<decimal>(Constants.LIBFPTR_PARAM_PRICE) * Param<decimal>(Constants.LIBFPTR_PARAM_QUANTITY), 2, MidpointRounding.AwayFromZero);
            position["1199"] = Param<int>(Constants.LIBFPTR_PARAM_TAX_TYPE);
            if (input.ContainsKey(Constants.LIBFPTR_PARAM_MARKING_CODE))
                position["markingCode"] = Param<string>(Constants.LIBFPTR_PARAM_MARKING_CODE);
            ((JArray)receipt["1059"]).Add(position);
        });

        public int receiptTax() => Run(() =>
        {
            DenyInClosedReceipt();
            var type = Param<int>(Constants.LIBFPTR_PARAM_TAX_TYPE);
            if (type < 1 || type >= TaxTags.Length)
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Неверный тип налога");
            receipt[TaxTags[type]] = Param<decimal>(Constants.LIBFPTR_PARAM_TAX_SUM);
        });

        public int payment() => Run(() =>
        {
            DenyInClosedReceipt();
            var type = Param<int>(Constants.LIBFPTR_PARAM_PAYMENT_TYPE);
            if (type < 0 || type >= PaymentTags.Length)
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Неверный вид оплаты");
            receiptPayments[type] += Param<decimal>(Constants.LIBFPTR_PARAM_PAYMENT_SUM);
        });

        public int closeReceipt() => Run(() =>
        {
            DenyInClosedReceipt();
            var total = receipt["1059"].Sum(p => (decimal)p["1043"]);
            var cashless = receiptPayments.Skip(1).Sum();
            if (cashless > total)
                throw new DeviceError(Constants.LIBFPTR_ERROR_PAYMENT_LESS_THAN_TOTAL, "Сумма безналичных оплат превышает сумму чека");
            if (receiptPayments.Sum() < total)
                throw new DeviceError(Constants.LIBFPTR_ERROR_PAYMENT_LESS_THAN_TOTAL, "Сумма оплаты меньше суммы чека");

            // сдача - из наличных; приход и возврат расхода кладут наличные в ящик, возврат прихода и расход - берут
            receiptPayments[0] = total - cashless;
            var type = (int)receipt["receiptType"];
            var baseType = new[] { 0, 1, 2, 3, 0, 2, 3, 1 }[type];
            var cash = baseType == 0 || baseType == 3 ? receiptPayments[0] : -receiptPayments[0];
            if (register.Cash + cash < 0)
                throw new DeviceError(Constants.LIBFPTR_ERROR_NOT_ENOUGH_MONEY, "Недостаточно наличности в денежном ящике");

            var electronically = (bool)receipt["electronically"];
            receipt.Remove("receiptType");
            receipt.Remove("electronically");
            receipt["1054"] = baseType + 1;
            receipt["1020"] = total;
            for (var i = 0; i < PaymentTags.Length; i++)
                receipt[PaymentTags[i]] = receiptPayments[i];

            var document = register.AddDocument("receipt", receipt);
            register.Cash += cash;
            var counter = $"receipts.{Constants.ReceiptTypes[baseType]}";
            register.Count(counter, total);
            for (var i = 0; i < PaymentNames.Length; i++)
                register.Totals.SelectToken(counter)["payments"][PaymentNames[i]] = (decimal)register.Totals.SelectToken(counter)["payments"][PaymentNames[i]] + receiptPayments[i];
            if (!electronically)
                register.Print($"КАССОВЫЙ ЧЕК ({Constants.ReceiptTypes[type]})", document);
            receipt = null;
        });

        public int cancelReceipt() => Run(() =>
        {
            DenyInClosedReceipt();
            receipt = null;
        });

        private void DenyInClosedReceipt()
        {
            if (receipt == null)
                throw new DeviceError(Constants.LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT, "Чек закрыт - операция невозможна");
        }

        public int beginMarkingCodeValidation() => Run(() =>
        {
            if (!Regex.IsMatch(Param<string>(Constants.LIBFPTR_PARAM_MARKING_CODE), @"^01\d{14}21"))
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Код маркировки не распознан");
            output[Constants.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT] = 0;
        });

        #endregion

        #region Нефискальная печать

        public int beginNonfiscalDocument() => Run(() => register.Tape.Add("НЕФИСКАЛЬНЫЙ ДОКУМЕНТ"));

        public int endNonfiscalDocument() => Run(() => register.Tape.Add("КОНЕЦ НЕФИСКАЛЬНОГО ДОКУМЕНТА"));

        public int printText() => Run(() => register.Tape.AddRange(Param<string>(Constants.LIBFPTR_PARAM_TEXT).Split('\n')));

        public int printBarcode() => Run(() =>
        {
            var barcode = Param<string>(Constants.LIBFPTR_PARAM_BARCODE);
            var type = Param<int>(Constants.LIBFPTR_PARAM_BARCODE_TYPE);
            var patterns = new Dictionary<int, string>
            {
                { Libfptr10.LIBFPTR_BT_EAN8, @"^\d{7,8}$" },
                { Libfptr10.LIBFPTR_BT_EAN13, @"^\d{12,13}$" },
                { Libfptr10.LIBFPTR_BT_CODE128, @"^[\x20-\x7E]+$" },
                { Libfptr10.LIBFPTR_BT_QR, @"." },
                { Libfptr10.LIBFPTR_BT_DATAMATRIX, @"." }
            };
            if (!patterns.TryGetValue(type, out var pattern) || !Regex.IsMatch(barcode, pattern))
                throw new DeviceError(Constants.LIBFPTR_ERROR_INVALID_PARAM, "Неверные данные штрихкода");
            register.Tape.Add($"[штрихкод {type}: {barcode}]");
        });

        public int cut() => Run(() => register.Tape.Add("--- отрез ---"));

        #endregion
    }
}
