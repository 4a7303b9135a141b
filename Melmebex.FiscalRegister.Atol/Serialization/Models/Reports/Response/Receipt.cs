/*
 * Holds the fields of a receipt report response, where each JSON key is a numeric tag string, and
 * converts them into the shared SaleResult model. ToSaleResult copies totals, dates and numbers
 * straight across. It also translates the numeric format version code into a version string, turns
 * the hex fiscal sign into decimal text through ReadFiscalSignData, and takes the command id from
 * the 1084 user attribute.
 */
using Newtonsoft.Json;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.Atol.Models;
using System;
using System.Linq;

namespace Melmebex.FiscalRegister.Atol.Serialization.Models.Reports.Response
{
    class Receipt
    {
        [JsonProperty("1008")]
        public string Phone { get; set; }

        [JsonProperty("1018")]
        public string Inn { get; set; }

        [JsonProperty("1041")]
        public string FnNumber { get; set; }

        [JsonProperty("1054")]
        public byte CalculationSign { get; set; }

        [JsonProperty("1055")]
        public byte TaxationType { get; set; }

        [JsonProperty("1216")]
        public decimal CreditAmount { get; set; }

        [JsonProperty("1217")]
        public decimal ProvisionAmount { get; set; }

        [JsonProperty("fiscalDocumentType")]
        public string FiscalDocumentType { get; set; }

        [JsonProperty("short")]
        public bool Short { get; set; }

        /// <summary>
        /// Номер фискального документа
        /// </summary>
        [JsonProperty("1040")]
        public uint FdNumber { get; set; }

        /// <summary>
        /// Дата и время фискального документа
        /// </summary>
        [JsonProperty("1012")]
        public DateTime FdDate { get; set; }

        /// <summary>
        /// Версия ФФД документа
        /// </summary>
        [JsonProperty("1209")]
        public byte FfdVersion { get; set; }

        /// <summary>
        /// Фискальный признак документа
        /// </summary>
        [JsonProperty("1077")]
        public string FiscalSign { get; set; }

        /// <summary>
        /// Сумма наличными
        /// </summary>
        [JsonProperty("1031")]
        public decimal CashAmount { get; set; }

        /// <summary>
        /// Сумма безналичными
        /// </summary>
        [JsonProperty("1081")]
        public decimal CardAmount { get; set; }

        /// <summary>
        /// Сумма предоплатой
        /// </summary>
        [JsonProperty("1215")]
        public decimal PrepaidAmount { get; set; }

        /// <summary>
        /// ИТОГ в рублях
        /// </summary>
        [JsonProperty("1020")]
        public decimal Total { get; set; }

        /// <summary>
        /// Атрибут документа (GUID команды)
        /// </summary>
        [JsonProperty("1084")]
        public UserAttrubute UserAttrubute { get; set; }

        public SaleResult ToSaleResult()
        {
            // The nested conditional maps the version code this way: 1 gives "1.0", 2 and 9 give
            // "1.05", 3 gives "1.1", and 5 and 8 give "1.2". Every other code, including 0 when
            // tag 1209 is absent, also gives "1.2".
            var saleResult = new SaleResult()
            {
                Total = this.Total,
                CardAmount = this.CardAmount,
                CashAmount = this.CashAmount,
                FfdVersion = FfdVersion == 3 ? "1.1" : FfdVersion == 8 ? "1.2" : FfdVersion == 9 ? "1.05" : FfdVersion == 5 ? "1.2" : FfdVersion == 2 ? "1.05" : FfdVersion == 1 ? "1.0" : "1.2",
                ShiftNumber = ShiftNumber,
                FdDate = FdDate,
                RegNumber = RegNumber,
                FiscalSign = ReadFiscalSignData(),
                PrepaidAmount = PrepaidAmount,
                FdNumber = FdNumber
            };
            // A receipt without tag 1084 leaves UserAttrubute null, so the command id falls back
            // to Guid.Empty instead of throwing.
            saleResult.CommandId = UserAttrubute == null ? Guid.Empty : UserAttrubute.GuidValue;
            return saleResult;
        }

        /// <summary>
        /// Converts the fiscal sign hex string to bytes, reverses them and has BitConverter read
        /// the first four. On a little-endian machine this yields the last four original bytes as a
        /// big-endian number, so "00000001" becomes reversed bytes 01 00 00 00 and gives "1".
        /// Longer strings keep only their last four bytes.
        /// </summary>
        private string ReadFiscalSignData()
        {
            string fiscalSign = null;
            uint result = 0;
            try
            {
                var bytes = FiscalSign.HEXStringToByteArray();
                result = BitConverter.ToUInt32(bytes.Reverse().ToArray(), 0);
                fiscalSign = result.ToString();
            }
            catch(Exception ex)
            {
                // Any failure returns an empty string rather than null; for example, fewer than
                // four bytes makes BitConverter throw.
                fiscalSign = String.Empty;
            }
            return fiscalSign;
        }

        [JsonProperty("1037")]
        /// <summary>
        /// ККТ: Регистрационный номер ККТ
        /// </summary>
        public string RegNumber { get; set; }

        /// <summary>
        /// Номер смены
        /// </summary>
        [JsonProperty("1038")]
        public uint ShiftNumber { get; set; }
    }
}
