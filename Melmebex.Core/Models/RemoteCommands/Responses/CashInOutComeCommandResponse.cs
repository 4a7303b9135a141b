/*
 * Shift command variant that adds a decimal cash amount.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    /// <summary>
    /// Inherits the print flag, cashier name and cashier INN through OpenCloseShiftCommandResponse.
    /// </summary>
    public class CashInOutComeCommandResponse : OpenCloseShiftCommandResponse
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
