/*
 * Wraps the status object that JSON nests under the "deviceInfo" key.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers
{
    class AtolDeviceInfo
    {
        [JsonProperty("deviceInfo")]
        public AtolStatusInfo DeviceInfo { get; set; }
    }
}
