/*
 * Extends the fiscal register snapshot with full device status for a command result. The full
 * status covers shift, taxation, OFD connection, agent sign, unsent documents and the last
 * document number. It also records the acquiring type and details of the host machine running this
 * code. The constructor runs the base copy from the same FullStatus first and then fills the extra
 * fields. ToString yields the JSON form.
 */
using System;
using Newtonsoft.Json;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class KkmInfoRequest : FiscalRegisterRequest
    {
        public KkmInfoRequest()
        {
        }

        public KkmInfoRequest(FullStatus kkmInfo, Guid? commandId, string acquiringName)
            : base(kkmInfo, commandId)
        {
            // This is assigned again after the base constructor, so the value read through
            // FullStatus is the one kept.
            LineLength = kkmInfo.LineLength;
            ShiftNumber = kkmInfo.ShiftNumber;
            TaxationType = kkmInfo.TaxationType;
            OfdEmailSender = kkmInfo.OfdEmailSender;
            // A missing shift state becomes the enum's default value instead of failing.
            ShiftState = kkmInfo.ShiftState.GetValueOrDefault();
            InstallPlace = kkmInfo.InstallPlace;
            FdLastDoc = kkmInfo.FdLastDoc;
            // The OS name and machine name describe the computer running this code, not the fiscal
            // device.
            OsName = Helpers.Helpers.GetOSFriendlyName();
            // The acquiring name string is mapped to an enum value by the helper.
            Acquiring = Helpers.Helpers.GetAcquiringName(acquiringName);
            OfdServer = kkmInfo.OfdServer;
            OfdPort = kkmInfo.OfdPort;
            PcName = Environment.MachineName;
            FdUnsendFrom = kkmInfo.FdUnsendFrom;
            CompanyName = kkmInfo.CompanyName;
            AgentSign = kkmInfo.AgentSign;
            FdUnsendCount = kkmInfo.FdUnsendCount;
        }

        /// <summary>
        /// The constructor does not set this, so it stays null unless it is assigned.
        /// </summary>
        [JsonProperty("fnStartAt")]
        public DateTime? FnStartAt { get; set; }

        [JsonProperty("shiftNumber")]
        public uint ShiftNumber { get; set; }

        [JsonProperty("shiftState")]
        public eShiftState ShiftState { get; set; }

        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        [JsonProperty("taxationType")]
        public eTaxationType TaxationType { get; set; }

        [JsonProperty("installPlace")]
        public string InstallPlace { get; set; }

        [JsonProperty("agentSign")]
        public eAgentSign? AgentSign { get; set; }

        [JsonProperty("ofdServer")]
        public string OfdServer { get; set; }

        [JsonProperty("ofdPort")]
        public string OfdPort { get; set; }

        [JsonProperty("ofdEmailSender")]
        public string OfdEmailSender { get; set; }

        [JsonProperty("fdUnsendCount")]
        public uint FdUnsendCount { get; set; }

        [JsonProperty("fdUnsendFrom")]
        public DateTime? FdUnsendFrom { get; set; }

        /// <summary>
        /// This JSON key is capitalized, unlike the other keys.
        /// </summary>
        [JsonProperty("FdLastDoc")]
        public uint FdLastDoc { get; set; }

        [JsonProperty("acquiringType")]
        public eAcquiringType Acquiring { get; set; }

        [JsonProperty("osName")]
        public string OsName { get; set; }

        [JsonProperty("pcName")]
        public string PcName { get; set; }

        /// <summary>
        /// Returns the JSON text produced by the ToJson helper instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return this.ToJson();
        }
    }
}
