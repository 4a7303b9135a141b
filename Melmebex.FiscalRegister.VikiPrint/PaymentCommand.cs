/*
 * Builds the data bytes for a register-check-sum command. The payload holds a payment type code,
 * then FS and the amount converted with precision 2, and then, only when a card number is given,
 * another FS and the card number encoded in code page 1251. The second GetData converts the
 * payment enum into the code the payload uses.
 */
using System.Collections.Generic;
using System.Text;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Enums.Devices.FiscalRegister;

internal class PaymentCommand : PrintCommand
{
    public PaymentCommand(ePaymentType paymentType, decimal summary, string cardNumber = null) : base(eCommandType.RegisterCheckSum, GetData(paymentType, summary, cardNumber)) { }

    private static byte[] GetData(ePaymentType paymentType, decimal summary, string cardNumber = null)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.IntToBytes(GetData(paymentType), false));
        result.Add(SerialConsts.FS);
        result.AddRange(ByteConversionExtensions.DecimalToBytes(summary, 2));

        // With no card number, the payload ends right after the amount, with no trailing
        // separator.
        if (string.IsNullOrEmpty(cardNumber))
        {
            return result.ToArray();
        }

        result.Add(SerialConsts.FS);
        result.AddRange(Encoding.GetEncoding(1251).GetBytes(cardNumber));
        return result.ToArray();
    }

    /// <summary>
    /// Credit and CreditPayment share code 14. Any value not listed falls to 0, the same code as
    /// Cash.
    /// </summary>
    private static int GetData(ePaymentType payment)
    {
        switch (payment)
        {
            case ePaymentType.Cash:
                return 0;
            case ePaymentType.Electronic:
                return 1;
            case ePaymentType.AdvancePayment:
                return 13;
            case ePaymentType.Credit:
                return 14;
            case ePaymentType.CreditPayment:
                return 14;
            default:
                return 0;
        }
    }
}
