using Newtonsoft.Json;

internal class ShiftInfoStatusResult
{
    [JsonProperty("cashDrawer")]
    public CashDrawerStatus CashDrawer { get; set; }

    [JsonProperty("income")]
    public ShiftCashFlowStatus Income { get; set; }

    [JsonProperty("outcome")]
    public ShiftCashFlowStatus Outcome { get; set; }

    [JsonProperty("receipts")]
    public ShiftReceiptsStatus Receipts { get; set; }

    [JsonProperty("shiftNumber")]
    public int ShiftNumber { get; set; }
}
