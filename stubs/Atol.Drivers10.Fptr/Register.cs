// Stand-in for an ATOL fiscal register with its fiscal drive (ФН), reached through the Fptr stand-in: the clock,
// the shift, the cash in the drawer and the shift totals, the fiscal documents with their tags, fiscal sign and
// date, the registration data, the device parameters and the printed tape. Like a real register it outlives the
// driver: its state is kept in a file per connection address in the temporary folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Atol.Drivers10.Fptr
{
    internal class Register
    {
        public string SerialNumber = "00106100000001";
        public TimeSpan ClockShift;
        public bool ShiftOpen;
        public int ShiftNumber;
        public DateTime ShiftOpenedAt;
        public decimal Cash;
        public JObject Totals = NewTotals();
        public JObject Registration;
        public List<JObject> Documents = new List<JObject>();
        public int SentToOfd;
        public DateTime FnValidTo;
        public Dictionary<int, string> DeviceParameters = new Dictionary<int, string>();
        public int DrawerOpenings;
        public List<string> Tape = new List<string>();

        [JsonIgnore]
        public DateTime Now => DateTime.Now + ClockShift;

        [JsonIgnore]
        public bool ShiftExpired => ShiftOpen && Now - ShiftOpenedAt > TimeSpan.FromHours(24);

        /// <summary>Файл состояния ККТ по адресу подключения</summary>
        public static string PathOf(string address) => Path.Combine(Path.GetTempPath(), "Atol.Drivers10.Fptr", address + ".json");

        public static Register Load(string path)
        {
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<Register>(File.ReadAllText(path));

            // новая ККТ: зарегистрирована, ФН в фискальном режиме, смена закрыта
            var register = new Register { FnValidTo = DateTime.Now.AddMonths(15) };
            register.Registration = JObject.FromObject(new
            {
                organization = new { name = "ООО Ромашка", vatin = "7701234567", email = "kassa@romashka.example", address = "г. Москва, ул. Ленина, 1", taxationTypes = 1 },
                device = new { fnNumber = "9999078902000001", serialNumber = register.SerialNumber, registrationNumber = "0000000001037151", paymentsAddress = "Торговый зал", ffdVersion = "1.2" },
                ofd = new { name = "ОФД", vatin = "7704211201", host = "ofd.example", port = 7777, dns = "" }
            });
            register.AddDocument("registration", new JObject());
            register.SentToOfd = 1;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return register;
        }

        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));

        private static JObject NewTotals()
        {
            var totals = new JObject { ["income"] = Counter(), ["outcome"] = Counter(), ["receipts"] = new JObject() };
            foreach (var type in Constants.ReceiptTypes.Take(4))
                totals["receipts"][type] = new JObject(Counter().Properties()) { ["payments"] = new JObject { ["cash"] = 0m, ["electronically"] = 0m, ["prepaid"] = 0m, ["credit"] = 0m, ["other"] = 0m } };
            return totals;
        }

        private static JObject Counter() => new JObject { ["count"] = 0, ["sum"] = 0m };

        /// <summary>Добавить к счётчику смены (count + 1, sum + сумма)</summary>
        public void Count(string path, decimal sum)
        {
            var counter = Totals.SelectToken(path);
            counter["count"] = (int)counter["count"] + 1;
            counter["sum"] = (decimal)counter["sum"] + sum;
        }

        public void ResetTotals() => Totals = NewTotals();

        /// <summary>Сформировать фискальный документ: номер, дата, смена, реквизиты ККТ и ФН, фискальный признак</summary>
        public JObject AddDocument(string type, JObject tags)
        {
            if (Now > FnValidTo)
                throw new DeviceError(Constants.LIBFPTR_ERROR_FN_EXPIRED, "Срок действия ФН истёк");

            tags["fiscalDocumentType"] = type;
            tags["1040"] = Documents.Count + 1;
            tags["1012"] = new DateTime(Now.Ticks - Now.Ticks % TimeSpan.TicksPerSecond);
            tags["1038"] = ShiftNumber;
            tags["1037"] = Registration["device"]["registrationNumber"];
            tags["1041"] = Registration["device"]["fnNumber"];
            tags["1018"] = Registration["organization"]["vatin"];
            tags["1209"] = 4;
            tags["1077"] = FiscalSign(tags.ToString(Formatting.None)).ToString("X8");
            Documents.Add(tags);
            return tags;
        }

        /// <summary>Фискальный признак: свёртка FNV-1a данных документа</summary>
        private static uint FiscalSign(string data)
        {
            var hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(data))
                hash = (hash ^ b) * 16777619;
            return hash;
        }

        public void Print(string title, JObject data)
        {
            Tape.Add(title);
            Tape.AddRange(data.Properties().Select(p => $"{p.Name}: {p.Value.ToString(Formatting.None)}"));
        }

        public JObject FiscalParams(JObject document) => new JObject
        {
            ["fiscalParams"] = new JObject
            {
                ["fiscalDocumentDateTime"] = document["1012"],
                ["fiscalDocumentSign"] = Convert.ToUInt32((string)document["1077"], 16).ToString(),
                ["fiscalDocumentNumber"] = document["1040"],
                ["shiftNumber"] = document["1038"],
                ["fnNumber"] = document["1041"],
                ["registrationNumber"] = document["1037"],
                ["fnsUrl"] = Registration["device"]["fnsUrl"]
            },
            ["warnings"] = new JObject { ["notPrinted"] = false }
        };
    }

    internal class DeviceError : Exception
    {
        public int Code { get; }

        public DeviceError(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
