/*
 * Builds a JSON snapshot of a fiscal register from a BaseFiscalRegisterResult. It copies the
 * device, fiscal drive, OFD and company fields. It also sets the inherited Error, Id, FinishedAt
 * and Status members. Derived requests call this constructor first and then add their own fields.
 */
using System;
using Newtonsoft.Json;
using Melmebex.Core.Enums;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class FiscalRegisterRequest : BaseCommandRequest
    {
        public FiscalRegisterRequest()
        {
        }

        /// <summary>
        /// The result must not be null, because every field is read from it without a check.
        /// </summary>
        public FiscalRegisterRequest(BaseFiscalRegisterResult result, Guid? commandId)
        {
            Error = result.Error;
            Id = commandId;
            DriverVersion = result.DriverVersion;
            FfdVersion = result.FfdVersion;
            CashBalance = result.CashBalance;
            ModelName = result.ModelName;
            FnNumber = result.FnNumber;
            // The register identifier is not copied as is: it is turned into a name string by the
            // helper.
            Kkm = Helpers.Helpers.GetKkmName(result.Kkm);
            // This is stamped with the local clock when the object is built, not with any time the
            // device reported.
            FinishedAt = DateTime.Now;
            InstallAdress = result.InstallAdress;
            FirmwareVersion = result.FirmwareVersion;
            FnEnd = result.FnEnd;
            SerialNumber = result.SerialNumber;
            DateTimeKkm = result.DateTimeKkm;
            // The null-conditional Trim keeps a null as null and strips surrounding whitespace, so
            // " 7707 " becomes "7707".
            OfdInn = result.OfdInn?.Trim();
            CompanyInn = result.CompanyInn?.Trim();
            OfdName = result.OfdName?.Trim();
            RegNumber = result.RegNumber?.Trim();
            LineLength = result.LineLength;
            // If the device result has no system time, this falls back to the local clock at
            // construction.
            DateTimeSystem = result.DateTimeSystem == null ? DateTime.Now : result.DateTimeSystem;
            // Status depends only on Success, and Error is copied separately whatever its value.
            Status = result.Success ? eCommandStatus.Success : eCommandStatus.Failed;
        }

        /// <summary>
        /// Neither constructor sets this, so it stays null unless a caller assigns it.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("kkm")]
        public string Kkm { get; set; }

        [JsonProperty("modelName")]
        public string ModelName { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("regNumber")]
        public string RegNumber { get; set; }

        [JsonProperty("driverVersion")]
        public string DriverVersion { get; set; }

        [JsonProperty("fnNumber")]
        public string FnNumber { get; set; }

        /// <summary>
        /// This is serialized as "fnEndAt", not under the property name.
        /// </summary>
        [JsonProperty("fnEndAt")]
        public DateTime? FnEnd { get; set; }

        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("installAdress")]
        public string InstallAdress { get; set; }

        [JsonProperty("ofdInn")]
        public string OfdInn { get; set; }

        [JsonProperty("ofdName")]
        public string OfdName { get; set; }

        [JsonProperty("companyInn")]
        public string CompanyInn { get; set; }

        /// <summary>
        /// Without the result constructor this is non-nullable and defaults to 0.
        /// </summary>
        [JsonProperty("cashBalance")]
        public decimal CashBalance { get; set; }

        /// <summary>
        /// This is serialized as "ffdVersionKkm".
        /// </summary>
        [JsonProperty("ffdVersionKkm")]
        public string FfdVersion { get; set; }

        [JsonProperty("lineLength")]
        public uint LineLength { get; set; }

        [JsonProperty("dateTimeKkm")]
        public DateTime? DateTimeKkm { get; set; }

        [JsonProperty("dateTimeSystem")]
        public DateTime? DateTimeSystem { get; set; }
    }
}
