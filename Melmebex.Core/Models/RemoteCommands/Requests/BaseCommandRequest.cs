/*
 * Base shape for command replies sent as JSON, holding the command id, finish time, status and
 * error message.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums;
using System;
using System.Reflection;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class BaseCommandRequest
    {
        [JsonProperty(PropertyName = "id")]
        public Guid? Id { get; set; }

        [JsonProperty(PropertyName = "finishedAt")]
        public DateTime FinishedAt { get; set; }

        [JsonProperty(PropertyName = "status")]
        public eCommandStatus Status { get; set; }

        /// <summary>
        /// Computed on each read from the version of the assembly holding this code, so it cannot
        /// be set and is still written on serialization.
        /// </summary>
        [JsonProperty(PropertyName = "softVersion")]
        public string SoftVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [JsonProperty(PropertyName = "errorMessage")]
        public string Error { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Newtonsoft writes it under its own name.
        /// </summary>
        public DateTime? ErrorDateTime { get; set; }
    }
}
