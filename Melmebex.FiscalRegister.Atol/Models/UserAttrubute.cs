using Newtonsoft.Json;
using System;

namespace Melmebex.FiscalRegister.Atol.Models
{
    /// <summary>
    /// Представляет собой дополнительный реквизит
    /// </summary>
    public class UserAttrubute
    {
        /// <summary>
        /// Получает или задает название реквизита
        /// </summary>
        [JsonProperty("1085")]
        public string Name { get; set; }
        /// <summary>
        /// Получает или задает значение реквизита
        /// </summary>
        [JsonProperty("1086")]
        public string Value { get; set; }

        /// <summary>
        /// Получает значение реквизита в виде Guid или Guid.Empty, если значение не является Guid
        /// </summary>
        [JsonIgnore]
        public Guid GuidValue
        {
            // Parsed anew on every read, so it always follows the current Value.
            get
            {
                // Null, blank or malformed Value yields Guid.Empty instead of throwing;
                // hyphenated, braced and plain 32-digit forms all parse.
                return Guid.TryParse(Value, out Guid result) ? result : Guid.Empty;
            }
        }
    }
}
