/*
 * Base for bank processing commands, adding slip count and print delay.
 */
using Newtonsoft.Json;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class BaseBankProcessingCommand : RemoteCommand
    {
        /// <summary>
        /// The initializers apply when the object is created, so a JSON payload without "printSlip"
        /// or "delay" keeps the Consts defaults.
        /// </summary>
        [JsonProperty("printSlip")]
        public int SlipCount { get; set; } = Consts.BankProcessingSettings.DEFAULT_SLIP_COUNT;
        [JsonProperty("delay")]
        public uint PrintDelay { get; set; } = Consts.BankProcessingSettings.DEFAULT_PRINT_DELAY;
    }
}
