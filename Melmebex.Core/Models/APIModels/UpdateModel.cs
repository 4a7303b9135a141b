using System;
using Newtonsoft.Json;

namespace Melmebex.Core.Models.APIModels
{
    /// <summary>
    /// Ответ сервера о доступных версиях ПО и программы обновления
    /// </summary>
    public class UpdateModel
    {
        /// <summary>
        /// Версия ПО на сервере
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Ссылка на архив обновления ПО
        /// </summary>
        public string DownloadLink { get; set; }

        /// <summary>
        /// Версия программы обновления на сервере
        /// </summary>
        public string UpdaterVersion { get; set; }

        /// <summary>
        /// Ссылка на архив обновления программы обновления
        /// </summary>
        public string UpdaterDownloadLink { get; set; }

        /// <summary>
        /// Ссылка на архив, который будет загружен
        /// </summary>
        [JsonIgnore]
        public string ActualUpdateDownloadLink { get; set; }

        [JsonIgnore]
        public Version VersionInfo => System.Version.TryParse(Version, out var version) ? version : null;

        [JsonIgnore]
        public Version UpdaterVersionInfo => System.Version.TryParse(UpdaterVersion, out var version) ? version : null;
    }
}
