/*
 * Builds the data bytes for a register-check-product command that carries the agent and supplier
 * details of one receipt position, and passes them to the PrintCommand base constructor. The
 * fields are joined with SerialConsts.FS separators. Text is encoded in code page 1251 and numbers
 * go through ByteConversionExtensions. The main GetData sets the field order and calls the string
 * overload for each text field and the eAgentSign overload for the agent flag. Whether the
 * position is the last one changes both the start and the end of the payload.
 */
using System.Collections.Generic;
using System.Text;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

internal class CheckPositionAgentCommand : PrintCommand
{
    /// <summary>
    /// The payload must be built by a static method in the base-call argument, because no instance
    /// code can run before the base constructor.
    /// </summary>
    public CheckPositionAgentCommand(CheckPosition checkPosition, bool isLastPosition) 
        : base(eCommandType.RegisterCheckProduct, GetData(checkPosition, isLastPosition)) { }

    /// <summary>
    /// Encodes one text field and ends it with FS. A null or empty value becomes a lone FS, so the
    /// field count stays the same. For example, "ab" gives two bytes followed by FS.
    /// </summary>
    private static byte[] GetData(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            return ByteConversionExtensions.AppendByte(Encoding.GetEncoding(1251).GetBytes(value), SerialConsts.FS);
        }

        return new byte[] { SerialConsts.FS };
    }
    
    private static byte[] GetData(CheckPosition checkPosition, bool isLastPosition)
    {
        var result = new List<byte>();

        // The nomenclature code is written only for positions other than the last one; otherwise
        // this field is empty.
        if (checkPosition.Nomenclature != null && !string.IsNullOrEmpty(checkPosition.Nomenclature.InitialCode) && !isLastPosition)
        {
            result.AddRange(Encoding.GetEncoding(1251).GetBytes(checkPosition.Nomenclature.InitialCode));
        }

        // These three separators leave three empty fields before the agent flag.
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);

        // The position's agent sign is cast to eAgentSign. If that maps to null, only the
        // separator below is written, leaving the agent field empty.
        var agent = GetData((eAgentSign)checkPosition.AgentPositionSign);
        if (agent.HasValue)
        {
            result.AddRange(ByteConversionExtensions.IntToBytes((int)agent.Value, false));
        }

        result.Add(SerialConsts.FS);

        // Each value below already ends in FS, so the order of the AddRange calls is the order of
        // the fields on the wire.
        var supplierInn = GetData(checkPosition.SupplierInn);
        var supplierPhone = GetData(checkPosition.SupplierPhone);
        var supplierName = GetData(checkPosition.SupplierName);
        var transferOperatorAddress = GetData(checkPosition.TransferOperatorAddress);
        var transferOperatorInn = GetData(checkPosition.TransferOperatorInn);
        var transferOperatorName = GetData(checkPosition.TransferOperatorName);
        var transferOperatorPhone = GetData(checkPosition.TransferOperatorPhone);
        var paymentAgentOperation = GetData(checkPosition.PaymentAgentOperation);
        var paymentAgentPhone = GetData(checkPosition.PaymentAgentPhone);
        var receivePaymentsOperatorPhone = GetData(checkPosition.ReceivePaymentsOperatorPhone);

        result.AddRange(supplierInn);
        result.AddRange(supplierPhone);
        result.AddRange(supplierName);
        result.AddRange(transferOperatorAddress);
        result.AddRange(transferOperatorInn);
        result.AddRange(transferOperatorName);
        result.AddRange(transferOperatorPhone);
        result.AddRange(paymentAgentOperation);
        result.AddRange(paymentAgentPhone);
        result.AddRange(receivePaymentsOperatorPhone);

        // A non-last position ends after the tenth FS-terminated text field, with no trailing
        // empty fields.
        if (!isLastPosition)
        {
            return result.ToArray();
        }

        // The last position adds four more empty fields after the text fields.
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        return result.ToArray();
    }

    /// <summary>
    /// Undefined returns null so the caller can omit the flag. Agent, and any sign not listed,
    /// falls back to ConfigFlags.Agent.
    /// </summary>
    private static ConfigFlags? GetData(eAgentSign agentSign)
    {
        if (agentSign == eAgentSign.Undefined)
        {
            return null;
        }

        switch (agentSign)
        {
            case eAgentSign.BankPayingAgent:
                return ConfigFlags.BankPayingAgent;
            case eAgentSign.BankPayingSubagent:
                return ConfigFlags.BankPayingSubagent;
            case eAgentSign.PayingAgent:
                return ConfigFlags.PayingAgent;
            case eAgentSign.PayingSubagent:
                return ConfigFlags.PayingSubagent;
            case eAgentSign.Attorney:
                return ConfigFlags.Attorney;
            case eAgentSign.CommissionAgent:
                return ConfigFlags.CommissionAgent;
            case eAgentSign.Agent:
            default:
                return ConfigFlags.Agent;
        }
    }
}
