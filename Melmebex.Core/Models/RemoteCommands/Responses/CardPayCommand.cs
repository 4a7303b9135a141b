/*
 * Card payment command giving the amount and the pay type.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.BankProcessing;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class CardPayCommand : BaseBankProcessingCommand
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
        /// <summary>
        /// Deserialized as ePosPayType; CancelCardPayCommand inherits this same field.
        /// </summary>
        [JsonProperty("type")]
        public ePosPayType Type { get; set; }
    }
}
