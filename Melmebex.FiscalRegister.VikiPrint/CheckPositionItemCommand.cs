/*
 * Builds the data bytes for a register-check-position command from one receipt position. The
 * fields are, in order: the name, an empty field, the quantity, the price, the tax code, four
 * empty fields, an optional measure type, an empty field, the payment method and the payment
 * object. All of them are FS-separated, and the payload ends with three more empty fields. The
 * second GetData converts the tax enum into the numeric code this payload uses.
 */
using System.Collections.Generic;
using System.Text;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Enums.Devices.FiscalRegister;

internal class CheckPositionItemCommand : PrintCommand
{
    public CheckPositionItemCommand(CheckPosition checkPosition, bool prodAgentProp) : base(eCommandType.RegisterCheckPosition, GetData(checkPosition, prodAgentProp)) { }

    private static byte[] GetData(CheckPosition checkPosition, bool prodAgentProp)
    {
        var result = new List<byte>();

        // The name is encoded in code page 1251, and the FS pair after it leaves the second field
        // empty.
        result.AddRange(Encoding.GetEncoding(1251).GetBytes(checkPosition.Name));
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        // The quantity is converted with a precision argument of 3 and the price with 2, through
        // DecimalToBytes.
        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkPosition.Quantity, 3));
        result.Add(SerialConsts.FS);
        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkPosition.Price, 2));
        result.Add(SerialConsts.FS);
        result.AddRange(ByteConversionExtensions.IntToBytes(GetData(checkPosition.Tax), false));
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);

        // The measure type is written only when prodAgentProp is true. If it is false, the FS that
        // follows still keeps the later fields in their positions.
        if (prodAgentProp)
        {
            result.AddRange(ByteConversionExtensions.IntToBytes((int)checkPosition.MeasureType, false));
        }

        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.AddRange(ByteConversionExtensions.IntToBytes((int)checkPosition.PaymentMethod, false));
        result.Add(SerialConsts.FS);
        result.AddRange(ByteConversionExtensions.IntToBytes((int)checkPosition.PaymentObject, false));
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        result.Add(SerialConsts.FS);
        return result.ToArray();
    }

    /// <summary>
    /// The codes do not follow the enum order: Rate0 maps to 5 and Tax020 to 4. NotOnTax and any
    /// value not listed both give 0.
    /// </summary>
    private static int GetData(eTaxType tax)
    {
        switch (tax)
        {
            case eTaxType.Rate18:
                return 1;
            case eTaxType.Rate0:
                return 5;
            case eTaxType.Rate110:
                return 2;
            case eTaxType.Tax18110:
                return 3;
            case eTaxType.NotOnTax:
                return 0;
            case eTaxType.Tax020:
                return 4;
            default:
                return 0;
        }
    }
}
