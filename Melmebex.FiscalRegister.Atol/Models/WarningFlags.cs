/*
 * Carries the notPrinted warning flag read from a device reply.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Atol.Models
{    
    public class WarningFlags
    {
        #region [ P R O P E R T I E S ]
        
        [JsonProperty("notPrinted")]
        public bool NotPrinted { get; set; }
        #endregion
    }
}
