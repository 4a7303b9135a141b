/*
 * Shapes a shift status reply: the cash drawer sum, the income and outcome figures, the receipt
 * totals and the shift number, each bound to its JSON key.
 */
using Newtonsoft.Json;
using Melmebex.FiscalRegister.Atol.Models;

internal class ShiftInfoStatusResult
{
    [JsonProperty("cashDrawer")]
    public SumTotal CashDrawer { get; set; }

    [JsonProperty("income")]
    public ShiftInfo Income { get; set; }

    [JsonProperty("outcome")]
    public ShiftInfo Outcome { get; set; }

    [JsonProperty("receipts")]
    public ReportTotals Receipts { get; set; }

    [JsonProperty("shiftNumber")]
    public int ShiftNumber { get; set; }
}
