/*
 * Shapes the fiscal storage status reply: FnStatusResult wraps an FnStatus that holds the last
 * fiscal document and receipt numbers as unsigned integers, plus a Warnings block of boolean flags
 * read from their JSON keys.
 */
using Newtonsoft.Json;

internal class FnStatus
{
    [JsonProperty("fiscalDocumentNumber")]
    public uint FiscalDocumentNumber { get; set; }
    
    [JsonProperty("fiscalReceiptNumber")]
    public uint FiscalReceiptNumber { get; set; }
    
    [JsonProperty("warnings")]
    public Warnings Warnings { get; set; }
}

internal class Warnings
{
    [JsonProperty("criticalError")]
    public bool CriticalError { get; set; }
    
    [JsonProperty("notPrinted")]
    public bool NotPrinted { get; set; }
    
    [JsonProperty("memoryOverflow")]
    public bool MemoryOverflow { get; set; }
    
    [JsonProperty("needReplacement")]
    public bool NeedReplacement { get; set; }
    
    [JsonProperty("ofdTimeout")]
    public bool OfdTimeout { get; set; }
    
    [JsonProperty("resourceExhausted")]
    public bool ResourceExhausted { get; set; }
}

internal class FnStatusResult
{
    [JsonProperty("fnStatus")]
    public FnStatus FnStatus { get; set; }
}
