/*
 * Application settings object as Json.NET serializes it. Token and Connection go through
 * EncryptingJsonConverter, while the other properties use the default handling.
 */
using Newtonsoft.Json;
using Melmebex.Core.Helpers;
using Melmebex.Core.Helpers.JsonConverters;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Models
{
    public class Settings
    {
        /// <summary>
        /// Json.NET builds the converter with the string argument given here.
        /// </summary>
        [JsonConverter(typeof(EncryptingJsonConverter), "ENCRYPTION_KEY_PLACEHOLDER")]
        public string Token { get; set; }
        [JsonConverter(typeof(EncryptingJsonConverter), "ENCRYPTION_KEY_PLACEHOLDER")]
        public string Connection { get; set; } = Consts.MELMEBEX_SERVER_URL;
        public string SelectedFiscalRegister { get; set; }
        public string SelectedBankProcessing { get; set; }
        public BankProcessingSettings BankProcessingSettings { get; set; }
        public FiscalRegisterSettings FiscalRegisterSettings { get; set; }
        /// <summary>
        /// Nullable, so "no port configured" differs from port 0.
        /// </summary>
        public int? WebServerPort { get; set; }
        public bool UseWebServer { get; set; } = false;
        public int? CommunicationWebServerPort { get; set; }
        /// <summary>
        /// Defaults to 30 when the stored settings lack this key.
        /// </summary>
        public int DeleteItemsDaysBeforeToday { get; set; } = 30;
    }
}
