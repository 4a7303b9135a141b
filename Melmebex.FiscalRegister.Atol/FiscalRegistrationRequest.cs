/*
 * Builds the request shapes for fiscalizing a registration and maps a FiscalizationForm onto a
 * FiscalRegistrationDocumentResult. The request template takes its type string from
 * FptrCommands.OperationToJson and holds a list of key/value DeviceParameter entries.
 * ToFiscalRegistration copies the form's reasons, type, device identity, parameter flags, cashier,
 * company and OFD/ISM endpoints into the result, and derives a few values on the way.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Fiscalization;

internal class FiscalRegistrationRequestTemplate
{
    [JsonProperty("type")]
    public string Type { get { return FptrCommands.OperationToJson[FptrCommands.FR_RegistrationFiscalize]; } }

    [JsonProperty("deviceParameters")]
    public List<DeviceParameter> DeviceParameters
    {
        get { return _DeviceParameters; }
        set { _DeviceParameters = value; }
    }
    /// <summary>
    /// Starts as an empty list so entries can be added without creating one first.
    /// </summary>
    private List<DeviceParameter> _DeviceParameters = new List<DeviceParameter>();
}

internal class DeviceParameter
{
    /// <summary>
    /// The only constructor, so Newtonsoft.Json matches the key and value parameters to the JSON
    /// names when it creates instances.
    /// </summary>
    public DeviceParameter(int key, string value)
    {
        Key = key;
        Value = value;
    }

    [JsonProperty("key")]
    public int Key { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }
}

internal class FiscalRegistrationDocument
{
    [JsonProperty("documentTLV")]
    public Melmebex.FiscalRegister.Atol.Serialization.Models.Reports.Response.Receipt DocumentTLV { get; set; }
}

internal static class FiscalRegistrationExtensions
{
    /// <summary>
    /// Needs form, form.Parameters and Parameters.TaxationTypes to be non-null, because they are
    /// read directly; a null Device, Cashier, OFD or ISM is allowed.
    /// </summary>
    internal static FiscalRegistrationDocumentResult ToFiscalRegistration(
        this Melmebex.Core.Models.Fiscalization.FiscalizationForm form)
    {
        var model = new FiscalRegistrationDocumentResult
        {
            ChangeInfoReasons = form.Reason,
            Type = form.Type,
            Reason = form.Ffd1_05Reason,
            Icl = !form.Print,
            DeviceInfo = new Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers.AtolRegistrationInfo
            {
                FnNumber = form.Device?.FnNumber,
                RegNumber = form.Device?.RegistrationNumber,
                SerialNumber = form.Device?.SerialNumber,
                OfdChannel = OfdRegistrationChannel.Ethernet,
                AutoMode = !string.IsNullOrEmpty(form.Parameters.AutoMode),
                BSO = form.Parameters.Bso,
                Encryption = form.Parameters.Encryption,
                Exise = form.Parameters.Excise,
                FfdVersion = form.Parameters.FfdVersion,
                Gambling = form.Parameters.Gambling,
                Insurance = form.Parameters.Insurance,
                Internet = form.Parameters.Internet,
                Lottery = form.Parameters.Lottery,
                Marking = form.Parameters.Marking,
                OfflineMode = form.Parameters.OfflineMode,
                PawnShop = form.Parameters.PawnShop,
                Service = form.Parameters.Service,
                MachineNumber = form.Parameters.MachineNumber,
                MachineInstallation = form.Parameters.MachineInstallation,
                PaymentsAddress = form.Parameters.InstallPlace,
                FNSUrl = form.Parameters.OfflineMode ? string.Empty : form.Parameters.FnsUrl,
                TaxationType = form.Parameters.TaxationTypes.FirstOrDefault()
            },
            OperatorInfo = new FiscalRegistrationOperator
            {
                Name = form.Cashier?.Name,
                Vatin = form.Cashier?.Vatin
            },
            OrgInfo = new FiscalRegistrationOrganization
            {
                Address = form.Parameters.InstallAddress,
                Agents = form.Parameters.Agents == default(Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign) ? null : (Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign?)form.Parameters.Agents,
                Email = form.Parameters.EmailSender,
                Name = form.Parameters.CompanyName,
                Vatin = form.Parameters.CompanyInn,
                TaxationTypes = form.Parameters.TaxationTypes.TaxationTypesArrayToFlags()
            },
            OfdInfo = form.OFD != null ? new FiscalRegistrationOrgInfo
            {
                Name = form.OFD.Name,
                Host = form.OFD.Server,
                Port = form.OFD.Port,
                Vatin = form.OFD.Inn,
                Dns = form.OFD.Dns
            }
            : new FiscalRegistrationOrgInfo
            {
                Name = string.Empty,
                Host = string.Empty,
                Port = default(int),
                Vatin = string.Empty,
                Dns = string.Empty
            },
            IsmInfo = form.ISM != null ?
            new FiscalRegistrationIsmInfo
            {
                Host = form.ISM.Server,
                Port = form.ISM.Port
            }
            : null
        };

        return model;
    }
}
