/*
 * Builds the byte payload for a BuildCheck command from a RegisterCheckInfo and an optional phase,
 * and passes it to the PrintCommand base. Fields are written in a fixed order with SeparatorChar
 * between them, so each value's position in the sequence identifies it. Text goes through the
 * VikiPrint code page, and amounts are written with two decimal places. A bit-flag field built
 * from the check type, correction type and phase sits in the middle of the payload.
 * AddCheckAttribute supplies the phase bit for that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Models.RemoteCommands;

class CheckPrintCommand : PrintCommand
{
    public CheckPrintCommand(RegisterCheckInfo checkInfo, Phase? phase)
        : base(eCommandType.BuildCheck, GetData(checkInfo, phase))
    {
    }

    static byte[] GetData(RegisterCheckInfo checkInfo, Phase? phase)
    {
        var result = new List<byte>();

        // The cashier field is filled only when a name or INN is present. The separator after it
        // is always added, so the field stays in place even when empty.
        if (!string.IsNullOrEmpty(checkInfo.CashierInn) ||
        !string.IsNullOrEmpty(checkInfo.CashierName))
        {
            result.AddRange(PrintHelper.EncodeText(checkInfo.CashierName, checkInfo.CashierInn));
        }
        result.Add(VikiPrintStrings.SeparatorChar);

        // Sums payments per method. For example, two cash payments of 100 and 50.5 give 150.5,
        // written with two decimals. A method with no payments sums to 0 and is written as integer
        // zero instead.
        var cashSum = checkInfo.Payments.Where(p => p.Method == ePaymentMethod.Cash)?.Sum(p => p.Amount) ?? 0;
        var electronSum = checkInfo.Payments.Where(p => p.Method == ePaymentMethod.Electron)?.Sum(p => p.Amount) ?? 0;
        var creditSum = checkInfo.Payments.Where(p => p.Method == ePaymentMethod.Credit)?.Sum(p => p.Amount) ?? 0;

        result.AddRange(cashSum > 0 ? ByteConversionExtensions.DecimalToBytes(cashSum, 2) : ByteConversionExtensions.IntToBytes(0, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(electronSum > 0 ? ByteConversionExtensions.DecimalToBytes(electronSum, 2) : ByteConversionExtensions.IntToBytes(0, false));
        result.Add(VikiPrintStrings.SeparatorChar);
        
        result.AddRange(creditSum > 0 ? ByteConversionExtensions.DecimalToBytes(creditSum, 2) : ByteConversionExtensions.IntToBytes(0, false));

        // The two fields after the credit sum are always sent as integer zero.
        result.Add(VikiPrintStrings.SeparatorChar);
        result.AddRange(ByteConversionExtensions.IntToBytes(0, false));
        result.Add(VikiPrintStrings.SeparatorChar);
        result.AddRange(ByteConversionExtensions.IntToBytes(0, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        // Example: a BackConsumption check with a non-self-defined correction and phase Second
        // gets Back | Consumption | Correction | Phase2. Correction is set for every check built
        // here.
        var title = checkInfo.CorrectionInfo.CorrectionType == eCheckCorrectionType.SelfDefined
            ? ErrorFlags.SelfDefined
            : ErrorFlags.None;

        if (checkInfo.Type == eCheckType.BackIncome || checkInfo.Type == eCheckType.BackConsumption)
            title = title | ErrorFlags.Back;

        if (checkInfo.Type == eCheckType.Consumption || checkInfo.Type == eCheckType.BackConsumption)
            title = title | ErrorFlags.Consumption;

        title = title | ErrorFlags.Correction;
        title = AddCheckAttribute(title, phase);

        result.AddRange(ByteConversionExtensions.IntToBytes((int)title, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        // The correction base document's date and number follow, then a fixed resource string.
        result.AddRange(ByteConversionExtensions.DateTimeToBytes(checkInfo.CorrectionInfo.CorrectionBaseDocDate));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(checkInfo.CorrectionInfo.CorrectionBaseNumber));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(ResourceStrings.GetString(35165)));
        result.Add(VikiPrintStrings.SeparatorChar);

        // Tax sums go out in this fixed order: T20, T10, T0, None, T120, T110. Unlike the payment
        // sums, each is written in decimal form even when it is zero.
        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.T20), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.T10), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.T0), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.None), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.T120), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.DecimalToBytes(checkInfo.GetTaxSum(eTaxType.T110), 2));
        result.Add(VikiPrintStrings.SeparatorChar);

        // The optional text fields are skipped when empty, but their separators are always added
        // so that later fields keep their positions. The additional attribute is cut to
        // MaxAdditionalAttributeLen.
        if (!string.IsNullOrEmpty(checkInfo.AdditionalAttribute))
            result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(checkInfo.AdditionalAttribute.Truncate(VikiPrintStrings.MaxAdditionalAttributeLen)));
        result.Add(VikiPrintStrings.SeparatorChar);
        if (!string.IsNullOrEmpty(checkInfo.ClientName))
            result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(checkInfo.ClientName));
        result.Add(VikiPrintStrings.SeparatorChar);
        if (!string.IsNullOrEmpty(checkInfo.ClientInn))
            result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(checkInfo.ClientInn));
        result.Add(VikiPrintStrings.SeparatorChar);

        // The check Id is sent as text. The final resource string ends the payload with no
        // separator after it.
        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(checkInfo.Id.ToString()));
        result.Add(VikiPrintStrings.SeparatorChar);
        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(ResourceStrings.GetString(35183)));

        return result.ToArray();
    }

    /// <summary>
    /// Adds the phase bit for First to Fifth. A null phase, Phase.None or any value outside that
    /// range returns the flags unchanged.
    /// </summary>
    static ErrorFlags AddCheckAttribute(ErrorFlags src, Phase? phase)
    {
        if (!phase.HasValue)
            return src;

        switch (phase.Value)
        {
            case Phase.None:
                return src;
            case Phase.First:
                return src | ErrorFlags.Phase1;
            case Phase.Second:
                return src | ErrorFlags.Phase2;
            case Phase.Third:
                return src | ErrorFlags.Phase3;
            case Phase.Fourth:
                return src | ErrorFlags.Phase4;
            case Phase.Fifth:
                return src | ErrorFlags.Phase5;
        }

        return src;
    }

}
