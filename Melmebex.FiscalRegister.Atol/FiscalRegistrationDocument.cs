/*
 * Defines the JSON shapes for a fiscal registration document and related replies, with each
 * property bound to a key through Newtonsoft.Json attributes. FiscalRegistrationDocumentResult
 * gathers the operator, organization, device, OFD and ISM blocks together with the registration
 * type, the reason and the electronic flag; ToFiscalRegistration fills it from a
 * FiscalizationForm. FiscalRegistrationOrgInfo inherits host and port from
 * FiscalRegistrationIsmInfo, so the OFD block carries those two keys beside name, vatin and dns.
 * OfdInfoResult wraps a separate OFD shape.
 */
using Newtonsoft.Json;

internal class FiscalRegistrationDocumentResult
{
    [JsonProperty("changeInfoReasons")]
    public int[] ChangeInfoReasons { get; set; }

    [JsonProperty("operator")]
    public FiscalRegistrationOperator OperatorInfo { get; set; }

    [JsonProperty("organization")]
    public FiscalRegistrationOrganization OrgInfo { get; set; }

    [JsonProperty("device")]
    public Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers.AtolRegistrationInfo DeviceInfo { get; set; }

    [JsonProperty("ofd")]
    public FiscalRegistrationOrgInfo OfdInfo { get; set; }

    [JsonProperty("ism")]
    public FiscalRegistrationIsmInfo IsmInfo { get; set; }

    [JsonProperty("type")]
    public Melmebex.Core.Models.Fiscalization.RegistrationType Type { get; set; }

    [JsonProperty("reason")]
    public Melmebex.Core.Models.Fiscalization.RegistrationReason? Reason { get; set; }

    /// <summary>
    /// Written under the key electronically; the mapping sets it to the inverse of the form's Print
    /// flag.
    /// </summary>
    [JsonProperty("electronically")]
    public bool Icl { get; set; }
}

/// <summary>
/// Used for the OFD block, so its JSON gets host and port from the base class as well as name,
/// vatin and dns.
/// </summary>
internal class FiscalRegistrationOrgInfo: FiscalRegistrationIsmInfo
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("vatin")]
    public string Vatin { get; set; }

    [JsonProperty("dns")]
    public string Dns { get; set; }
}

internal class FiscalRegistrationIsmInfo
{
    [JsonProperty("host")]
    public string Host { get; set; }

    [JsonProperty("port")]
    public int Port { get; set; }
}

internal class FiscalRegistrationOperator
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("vatin")]
    public string Vatin { get; set; }
}

internal class OfdInfoResult
{
    [JsonProperty("ofd")]
    public FiscalRegistrationOfdInfo Ofd { get; set; }
}

internal class FiscalRegistrationOfdInfo
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("vatin")]
    public string Vatin { get; set; }

    [JsonProperty("host")]
    public string Host { get; set; }

    /// <summary>
    /// Held as a string, unlike the int port of FiscalRegistrationIsmInfo.
    /// </summary>
    [JsonProperty("port")]
    public string Port { get; set; }

    [JsonProperty("dns")]
    public string Dns { get; set; }
}

internal class FiscalRegistrationOrganization
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("vatin")]
    public string Vatin { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("address")]
    public string Address { get; set; }

    [JsonProperty("taxationTypes")]
    public Melmebex.Core.Enums.Devices.FiscalRegister.eTaxationType TaxationTypes { get; set; }

    /// <summary>
    /// Nullable so the mapping can leave it null when the form's agent sign is the enum default.
    /// </summary>
    [JsonProperty("agents")]
    public Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign? Agents { get; set; }
}
