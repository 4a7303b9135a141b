/*
 * Remote command base that adds the cashier's name and INN, both kept as strings.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class CashierInfoBase : RemoteCommand
    {
        [JsonProperty("cashierName")]
        public string CashierName { get; set; }
        [JsonProperty("cashierInn")]
        public string CashierInn { get; set; }
    }
}
