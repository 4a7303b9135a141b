/*
 * Base JSON shape for a remote command as read with Json.NET. It inherits the success and message
 * fields, so every command subclass carries them as well.
 */
using Newtonsoft.Json;
using Melmebex.Core.Models.RemoteCommands.Responses;
using System;
using System.Collections.Generic;

namespace Melmebex.Core.Models.RemoteCommands
{
    public class RemoteCommand : BaseCommandResponse
    {
        /// <summary>
        /// With DefaultValueHandling.Ignore, serialization omits a default value here (Guid.Empty,
        /// enum zero, null list), so an unset field never appears as a key.
        /// </summary>
        [JsonProperty("id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid Id { get; set; }
        [JsonProperty("command", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public eCommandType CommandType { get; set; }
        [JsonProperty("settings", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public UserSettings Settings { get; set; }
        /// <summary>
        /// Null unless the JSON supplies an array.
        /// </summary>
        [JsonProperty("retryForCommands", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Guid> RetryForCommands { get; set; }
    }
}
