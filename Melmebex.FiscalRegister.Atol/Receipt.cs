/*
 * Shapes the reply to a fiscalization: FiscalizationResult pairs the fiscal parameters of the
 * document (date, sign, document and shift numbers, storage and registration numbers, tax-service
 * URL) with a warnings block that is read only for its notPrinted flag.
 */
using System;
using Newtonsoft.Json;
using Melmebex.FiscalRegister.Atol.Models;

internal class FiscalizationResult
{
    [JsonProperty("fiscalParams")]
    public FiscalParams FiscalParams { get; set; }

    [JsonProperty("warnings")]
    public WarningFlags WarningFlags { get; set; }
}

internal class FiscalParams
{
    [JsonProperty("fiscalDocumentDateTime")]
    public DateTime FiscalDocumentDateTime { get; set; }

    [JsonProperty("fiscalDocumentSign")]
    public string FiscalDocumentSign { get; set; }

    [JsonProperty("fiscalDocumentNumber")]
    public int FiscalDocumentNumber { get; set; }

    [JsonProperty("shiftNumber")]
    public int ShiftNumber { get; set; }

    [JsonProperty("fnNumber")]
    public string FnNumber { get; set; }

    [JsonProperty("registrationNumber")]
    public string RegistrationNumber { get; set; }

    [JsonProperty("fnsUrl")]
    public string FnsUrl { get; set; }
}
