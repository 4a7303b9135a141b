/*
 * Remote command carrying a date and time, read from the "dateTime" JSON field.
 */
using Newtonsoft.Json;
using System;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class SetDateTimeCommandResponse : RemoteCommand
    {
        [JsonProperty(PropertyName = "dateTime")]
        public DateTime DateTime { get; set; }
    }
}
