using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers
{
    /// <summary>
    /// Device status read from JSON, with property names mirroring the JSON keys. Version fields
    /// stay raw strings with no mapping to eFfdVersion, and ffdVersion and fnFfdVersion are kept as
    /// separate values. Keys absent from the JSON leave strings null and numbers 0.
    /// </summary>
    class AtolStatusInfo
    {
        /// <summary>
        /// Версия конфигурации ФР
        /// </summary>
        [JsonProperty("configurationVersion")]
        public string configurationVersion { get; set; }

        /// <summary>
        /// Версия ФФД, используемая ФР
        /// </summary>
        [JsonProperty("ffdVersion")]
        public string ffdVersion { get; set; }

        /// <summary>
        /// Версия прошивки ФР
        /// </summary>
        [JsonProperty("firmwareVersion")]
        public string firmwareVersion { get; set; }

        /// <summary>
        /// Версия ФФД, используемая ФН
        /// </summary>
        [JsonProperty("fnFfdVersion")]
        public string fnFfdVersion { get; set; }

        /// <summary>
        /// Идентификатор модели
        /// </summary>
        [JsonProperty("model")]
        public int model { get; set; }

        /// <summary>
        /// Название модели
        /// </summary>
        [JsonProperty("modelName")]
        public string modelName { get; set; }

        /// <summary>
        /// Размер строки (в символах) (КСЛ)
        /// </summary>
        [JsonProperty("receiptLineLength")]
        public int receiptLineLength { get; set; }

        /// <summary>
        /// Размер строки в пикселях (ШКЛ)
        /// </summary>
        [JsonProperty("receiptLineLengthPix")]
        public int receiptLineLengthPix { get; set; }

        /// <summary>
        /// Серийный номер ФР
        /// </summary>
        [JsonProperty("serial")]
        public string serial { get; set; }
    }
}
