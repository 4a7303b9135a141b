using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Параметры регистрации ККТ
    /// </summary>
    public class RegistrationParameters
    {
        [JsonProperty("ffdVersionEnum")]
        public eFfdVersion FfdVersionEnum { get; set; }

        [JsonProperty("ffdVersion")]
        public string FfdVersion { get; set; }

        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        [JsonProperty("companyInn")]
        public string CompanyInn { get; set; }

        [JsonProperty("installAddress")]
        public string InstallAddress { get; set; }

        [JsonProperty("installPlace")]
        public string InstallPlace { get; set; }

        [JsonProperty("emailSender")]
        public string EmailSender { get; set; }

        [JsonProperty("machineNumber")]
        public string MachineNumber { get; set; }

        [JsonProperty("fnsUrl")]
        public string FnsUrl { get; set; }

        [JsonProperty("autoMode")]
        public string AutoMode { get; set; }

        [JsonProperty("offlineMode")]
        public bool OfflineMode { get; set; }

        [JsonProperty("machineInstallation")]
        public bool MachineInstallation { get; set; }

        [JsonProperty("bso")]
        public bool Bso { get; set; }

        [JsonProperty("encryption")]
        public bool Encryption { get; set; }

        [JsonProperty("service")]
        public bool Service { get; set; }

        [JsonProperty("excise")]
        public bool Excise { get; set; }

        [JsonProperty("gambling")]
        public bool Gambling { get; set; }

        [JsonProperty("lottery")]
        public bool Lottery { get; set; }

        [JsonProperty("pawnShop")]
        public bool PawnShop { get; set; }

        [JsonProperty("marking")]
        public bool Marking { get; set; }

        [JsonProperty("insurance")]
        public bool Insurance { get; set; }

        [JsonProperty("internet")]
        public bool Internet { get; set; }

        [JsonProperty("taxationTypes")]
        public eTaxationType[] TaxationTypes { get; set; }

        [JsonProperty("agents")]
        public eAgentSign? Agents { get; set; }
    }
}
