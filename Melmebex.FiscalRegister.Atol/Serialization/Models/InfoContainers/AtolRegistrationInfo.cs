/*
 * Holds the registration parameters of a fiscal register as read from driver JSON. These are the
 * fnNumber, serial and registration numbers, the FNSUrl address, mode flags such as offline,
 * excise or marking, the default taxation type, the OFD channel and the format version. The
 * version arrives as raw text and is exposed a second time as an enum through a computed property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;

namespace Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers
{
    class AtolRegistrationInfo
    {
        [JsonProperty("fnNumber")]
        public string FnNumber { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("registrationNumber")]
        public string RegNumber { get; set; }

        [JsonProperty("fnsUrl")]
        public string FNSUrl { get; set; }

        [JsonProperty("offlineMode")]
        public bool OfflineMode { get; set; }

        [JsonProperty("machineInstallation")]
        public bool MachineInstallation { get; set; }

        [JsonProperty("bso")]
        public bool BSO { get; set; }

        [JsonProperty("encryption")]
        public bool Encryption { get; set; }

        [JsonProperty("autoMode")]
        public bool AutoMode { get; set; }

        [JsonProperty("machineNumber")]
        public string MachineNumber { get; set; }

        [JsonProperty("internet")]
        public bool Internet { get; set; }

        [JsonProperty("service")]
        public bool Service { get; set; }

        [JsonProperty("excise")]
        public bool Exise { get; set; }

        [JsonProperty("gambling")]
        public bool Gambling { get; set; }

        [JsonProperty("lottery")]
        public bool Lottery { get; set; }

        /// <summary>
        /// The taxation type is read and written as the enum member name rather than its number, so
        /// the JSON text must match an eTaxationType name.
        /// </summary>
        [JsonProperty("defaultTaxationType")]
        [JsonConverter(typeof(StringEnumConverter))]

        public eTaxationType TaxationType { get; set; }

        [JsonProperty("ofdChannel")]
        public OfdRegistrationChannel OfdChannel { get; set; }

        [JsonProperty("ffdVersion")]
        public string FfdVersion { get; set; }

        /// <summary>
        /// JSON ignores this property, so only the raw FfdVersion string is serialized; the enum is
        /// derived again on each read.
        /// </summary>
        [JsonIgnore]
        public eFfdVersion FFDVersion 
        {
            get
            {
                // Matching is exact and case-sensitive. Only "ffd1.1" and "ffd1.05" map to values,
                // while anything else, such as "ffd1.2", "FFD1.1" or null, yields None.
                if (FfdVersion == "ffd1.1")
                    return eFfdVersion.Ffd1_1;
                else if (FfdVersion == "ffd1.05")
                    return eFfdVersion.Ffd1_05;
                else
                    return eFfdVersion.None;
            }
        }

        [JsonProperty("paymentsAddress")]
        public string PaymentsAddress { get; set; }

        [JsonProperty("insurance")]
        public bool Insurance { get; set; }

        [JsonProperty("marking")]
        public bool Marking { get; set; }

        [JsonProperty("pawnShop")]
        public bool PawnShop { get; set; }
    }
}
