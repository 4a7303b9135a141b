/*
 * Builds the payload for a fiscalization command as a fixed sequence of fields, each followed by
 * Consts.ValueDelimiter, and hands it to the PrintCommand base constructor. CreateData writes the
 * fields in order, reading values from the FiscalizationForm. Helpers split long texts into two
 * parts, encode strings in code page 866, and pack form booleans into ProcessFlags and AccessFlags
 * bit sets. Optional fields that are empty still emit their delimiter, so every later field keeps
 * its position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.FiscalRegister.VikiPrint;
using Melmebex.FiscalRegister.VikiPrint.Enums;

class FiscalizationCommand : PrintCommand
{
    /// <summary>
    /// Maximum character count of each half written by AddTwoPartText, so a text gets at most 256
    /// characters across two fields.
    /// </summary>
    private const int TextPartLength = 128;

    public FiscalizationCommand(FiscalizationForm form) : base(eCommandType.Fiscalization, CreateData(form))
    {
    }

    private static byte[] CreateData(FiscalizationForm form)
    {
        var data = new List<byte>();

        // Registration is sent as 0 and every other fiscalization type as 1.
        data.AddRange(ByteConversionExtensions.IntToBytes(form.Type == eFiscalizationType.Registration ? 0 : 1, false));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(GetBytes(form.Device.RegistrationNumber));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(GetBytes(form.Parameters.CompanyInn));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(ByteConversionExtensions.IntToBytes((int)ByteConversionExtensions.CombineTaxationFlags(Extensions.TaxationTypesArrayToFlags(form.Parameters.TaxationTypes)), false));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(ByteConversionExtensions.IntToBytes((int)GetFiscalRegisterStatus(form), false));
        data.Add(Consts.ValueDelimiter);

        // The cashier field is written only when the cashier exists and has a name or a VATIN. Its
        // delimiter below is added either way.
        if (form.Cashier != null && (!string.IsNullOrEmpty(form.Cashier.Vatin) || !string.IsNullOrEmpty(form.Cashier.Name)))
            data.AddRange(PrintHelper.EncodeText(form.Cashier.Name, form.Cashier.Vatin));
        data.Add(Consts.ValueDelimiter);

        // The current time is written twice in two encodings, each as its own field.
        data.AddRange(ByteConversionExtensions.DateTimeToBytes(DateTime.Now));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(ByteConversionExtensions.DateTimeToCompactBytes(DateTime.Now));
        data.Add(Consts.ValueDelimiter);

        // Company name and install address each take two delimited fields (see AddTwoPartText), so
        // together they take four.
        AddTwoPartText(data, form.Parameters.CompanyName);
        AddTwoPartText(data, form.Parameters.InstallAddress);

        data.AddRange(GetBytes(form.Parameters.InstallPlace));
        data.Add(Consts.ValueDelimiter);

        if (!string.IsNullOrEmpty(form.Parameters.MachineNumber))
            data.AddRange(GetBytes(form.Parameters.MachineNumber));
        data.Add(Consts.ValueDelimiter);

        if (form.OFD != null && !string.IsNullOrEmpty(form.OFD.Name))
            data.AddRange(GetBytes(form.OFD.Name));
        data.Add(Consts.ValueDelimiter);

        if (form.OFD != null && !string.IsNullOrEmpty(form.OFD.Inn))
            data.AddRange(GetBytes(form.OFD.Inn));
        data.Add(Consts.ValueDelimiter);

        if (!string.IsNullOrEmpty(form.Parameters.EmailSender))
            data.AddRange(GetBytes(form.Parameters.EmailSender));
        data.Add(Consts.ValueDelimiter);

        data.AddRange(GetBytes(form.Parameters.FnsUrl));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(ByteConversionExtensions.IntToBytes((int)GetRetailPlaceStatus(form), false));
        data.Add(Consts.ValueDelimiter);

        // The FFD version field is 4 for Ffd12 and 2 for any other version.
        var ffdVersion = form.Parameters.FfdVersionEnum == eFfdVersion.Ffd12 ? 4 : 2;
        data.AddRange(ByteConversionExtensions.IntToBytes(ffdVersion, false));
        data.Add(Consts.ValueDelimiter);

        return data.ToArray();
    }

    /// <summary>
    /// Writes text as two delimited fields of up to TextPartLength characters. For example, 300
    /// characters give 0–127 and 128–255, and the last 44 are dropped. 100 characters give all 100,
    /// then an empty second field. Text must be non-null, because its Length is read.
    /// </summary>
    private static void AddTwoPartText(List<byte> data, string text)
    {
        data.AddRange(GetBytes(text.Substring(0, Math.Min(text.Length, TextPartLength))));
        data.Add(Consts.ValueDelimiter);

        if (text.Length > TextPartLength)
        {
            // The second part is 128 characters when the text exceeds 256, otherwise whatever
            // remains after the first 128.
            var secondPartLength = text.Length > TextPartLength * 2 ? TextPartLength : text.Length - TextPartLength;
            data.AddRange(GetBytes(text.Substring(TextPartLength, secondPartLength)));
        }

        data.Add(Consts.ValueDelimiter);
    }

    /// <summary>
    /// All free-text fields in this payload go through this single code page 866 encoder.
    /// </summary>
    private static byte[] GetBytes(string text)
    {
        return Encoding.GetEncoding(Consts.CodePageCp866).GetBytes(text);
    }

    /// <summary>
    /// Starts from no flags and ORs in one ProcessFlags bit per enabled form option. AutoMode is a
    /// string here, and any non-empty value sets Autonomous.
    /// </summary>
    private static ProcessFlags GetFiscalRegisterStatus(FiscalizationForm form)
    {
        ProcessFlags flags = 0;

        if (form.Parameters.Encryption) flags |= ProcessFlags.Encryption;
        if (form.Parameters.OfflineMode) flags |= ProcessFlags.OfflineMode;

        if (!string.IsNullOrEmpty(form.Parameters.AutoMode))
            flags |= ProcessFlags.Autonomous;
        if (form.Parameters.Service)
            flags |= ProcessFlags.Service;
        if (form.Parameters.Bso)
            flags |= ProcessFlags.Bso;
        if (form.Parameters.Internet)
            flags |= ProcessFlags.Internet;
        if (form.Parameters.Excise)
            flags |= ProcessFlags.Excise;
        if (form.Parameters.Gambling)
            flags |= ProcessFlags.Gambling;
        if (form.Parameters.Lottery)
            flags |= ProcessFlags.Lottery;

        var agents = form.Parameters.Agents;
        if (agents != null)
        {
            // The nullable agents value is split into its individual flags. Each recognised agent
            // sign adds its matching ProcessFlags bit, and any sign without a case adds nothing.
            var agentFlags = agents.Value.GetEnumFlagsAsList();

            foreach (var agentFlag in agentFlags)
            {
                switch (agentFlag)
                {
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.BankPayingAgent:
                        flags |= ProcessFlags.BankPaymentAgent;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.BankPayingSubagent:
                        flags |= ProcessFlags.BankPaymentSubagent;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.PayingAgent:
                        flags |= ProcessFlags.PaymentAgent;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.PayingSubagent:
                        flags |= ProcessFlags.PaymentSubagent;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.Attorney:
                        flags |= ProcessFlags.Attorney;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.CommissionAgent:
                        flags |= ProcessFlags.CommissionAgent;
                        break;
                    case Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign.Agent:
                        flags |= ProcessFlags.Agent;
                        break;
                }
            }
        }

        return flags;
    }

    /// <summary>
    /// Returns the retail place bits as AccessFlags. A form with none of these options set yields
    /// 0.
    /// </summary>
    private static AccessFlags GetRetailPlaceStatus(FiscalizationForm form)
    {
        AccessFlags flags = 0;

        if (form.Parameters.Insurance)
            flags |= AccessFlags.Insurance;
        if (form.Parameters.PawnShop)
            flags |= AccessFlags.PawnShop;
        if (form.Parameters.Marking)
            flags |= AccessFlags.Marking;

        return flags;
    }
}
