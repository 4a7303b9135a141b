/*
 * Translates the application's fiscal enums for barcodes, agent signs, taxation systems, receipt
 * types and VAT rates into the Mercury register's enums or integer code arrays, and turns Mercury
 * integer code arrays back into flag values. Outbound agent-sign and taxation conversions map each
 * item to a Mercury enum and cast it to int. Inbound conversions OR each recognised integer code
 * into one flag value. Unmatched inputs fall through to fixed defaults. The methods keep no state
 * and can be called in any order.
 */
using System.Linq;

using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.Mercury.Enums;

using eAgentSign = Melmebex.Core.Enums.Devices.FiscalRegister.eAgentSign;
using eTaxType = Melmebex.Core.Enums.Devices.FiscalRegister.eTaxType;

namespace Melmebex.FiscalRegister.Mercury.Helpers.Mercury
{
    internal static class Extensions
    {
        /// <summary>Конвертация кодов 1.1 ФЗ: В тип кодов Mercury</summary>
        public static eMercury119FBarcodeType GetBarcodeType119F(this eBarcodeType type)
        {
            // Only CODE128 gets its own code; every other value, EAN8 included, is sent as EAN_13.
            switch (type)
            {
                case eBarcodeType.CODE128:
                    return eMercury119FBarcodeType.CODE_128;
                default:
                    return eMercury119FBarcodeType.EAN_13;
            }
        }
        /// <summary>Конвертация кодов: В тип кодов Mercury</summary>
        public static eMercuryBarcodeType GetBarcodeType(this eBarcodeType barcode)
        {
            // Types other than EAN8 and EAN13 yield NotSupported rather than a guessed code, so
            // callers can detect a barcode the register cannot print.
            switch (barcode)
            {
                case eBarcodeType.EAN8:
                    return Enums.eMercuryBarcodeType.EAN_8;
                case eBarcodeType.EAN13:
                    return Enums.eMercuryBarcodeType.EAN_13;
                default:
                    return Enums.eMercuryBarcodeType.NotSupported;
            }
        }

        /// <summary>Конвертация кодов признаков агента: В тип MERCURY</summary>
        public static int[] GetAgentSignTypes(this eAgentSign agentSignType)
        {
            // Undefined is dropped here because GetMercuryAgentSign would otherwise send it to its
            // default and emit a spurious OtherAgent code.
            var agentSignTypes = agentSignType.GetEnumFlagsAsList().Where(at => at != eAgentSign.Undefined);
            // Each remaining item is mapped through GetMercuryAgentSign and cast to its integer
            // code, in the order GetEnumFlagsAsList returns them.
            return agentSignTypes.Select(at => (int)at.GetMercuryAgentSign()).ToArray();
        }
        /// <summary>Конвертация кодов систем налогообложения: В массив кодов Mercury</summary>
        public static int[] GetTaxSystems(this eTaxationType[] taxationTypes)
        {
            // An empty array yields null rather than an empty array, so callers must handle null.
            // Otherwise each entry is mapped through GetTaxSystem, so an unmatched entry becomes
            // the Osn code.
            if (taxationTypes.Length == 0) return null;
            return taxationTypes.Select(tt => (int)tt.GetTaxSystem()).ToArray();
        }
        /// <summary>Конвертация кодов признаков агента: Из типа MERCURY</summary>
        public static eAgentSign? GetAgentSignType(int[] mercuryAgentSignTypes)
        {
            // Null and empty both give null, but an array holding only unknown codes gives the
            // empty flag value (eAgentSign)0, not null.
            if (mercuryAgentSignTypes == null || mercuryAgentSignTypes.Length <= 0) return null;
            var agentSignType = (eAgentSign)0;
            for (int i = 0; i < mercuryAgentSignTypes.Length; i++)
            {
                // Codes 0–6 each set one flag and anything else is ignored. Repeats are harmless
                // because OR is idempotent; for example, [0, 5, 5] gives BankPayingAgent |
                // CommissionAgent.
                switch (mercuryAgentSignTypes[i])
                {
                    case 0:
                        agentSignType |= eAgentSign.BankPayingAgent;
                        break;
                    case 1:
                        agentSignType |= eAgentSign.BankPayingSubagent;
                        break;
                    case 2:
                        agentSignType |= eAgentSign.PayingAgent;
                        break;
                    case 3:
                        agentSignType |= eAgentSign.PayingSubagent;
                        break;
                    case 4:
                        agentSignType |= eAgentSign.Attorney;
                        break;
                    case 5:
                        agentSignType |= eAgentSign.CommissionAgent;
                        break;
                    case 6:
                        agentSignType |= eAgentSign.Agent;
                        break;
                }
            }
            return agentSignType;
        }
        /// <summary>Конвертация кодов системы налогообложения: Из типа MERCURY</summary>
        public static eTaxationType GetTaxationType(int[] mercuryTaxationTypes)
        {
            // Null or empty input returns (eTaxationType)0, the same result as an array of only
            // unknown codes, so the two cases cannot be told apart.
            if (mercuryTaxationTypes == null || mercuryTaxationTypes.Length <= 0) return (eTaxationType)0;
            var taxationCode = (eTaxationType)0;
            for (int i = 0; i < mercuryTaxationTypes.Length; i++)
            {
                // Codes 0–5 are OR'ed into the result and other codes are skipped; for example,
                // [1, 5] gives UsnIncome | Patent.
                switch (mercuryTaxationTypes[i])
                {
                    case 0:
                        taxationCode |= eTaxationType.Osn;
                        break;
                    case 1:
                        taxationCode |= eTaxationType.UsnIncome;
                        break;
                    case 2:
                        taxationCode |= eTaxationType.UsnIncomeOutcome;
                        break;
                    case 3:
                        taxationCode |= eTaxationType.Envd;
                        break;
                    case 4:
                        taxationCode |= eTaxationType.Esn;
                        break;
                    case 5:
                        taxationCode |= eTaxationType.Patent;
                        break;
                }
            }
            return taxationCode;
        }
        /// <summary>Конвертация кодов типов чеков.</summary>
        public static eCheckType GetCheckType(this eReceiptType type)
        {
            // Each named receipt type maps one-to-one, and any other value is treated as a plain
            // sale.
            switch (type)
            {
                case eReceiptType.SELL:
                    return eCheckType.Sell;
                case eReceiptType.SELL_RETURN:
                    return eCheckType.SellReturn;
                case eReceiptType.BUY:
                    return eCheckType.Buy;
                case eReceiptType.BUY_RETURN:
                    return eCheckType.BuyReturn;
                case eReceiptType.SELL_CORRECTION:
                    return eCheckType.SellCorrection;
                case eReceiptType.SELL_RETURN_CORRECTION:
                    return eCheckType.SellReturnCorrection;
                case eReceiptType.BUY_CORRECTION:
                    return eCheckType.BuyCorrection;
                // BUYBACK_CORRECTION is the receipt name for a buy-return correction, so it maps
                // to BuyReturnCorrection.
                case eReceiptType.BUYBACK_CORRECTION:
                    return eCheckType.BuyReturnCorrection;
                default:
                    return eCheckType.Sell;
            }
        }
        /// <summary>Конвертация кодов системы налогообложения: В тип кодов Mercury</summary>
        public static eTaxSystem GetTaxSystem(this eTaxationType type)
        {
            // The switch matches single values only, so a combined flag value such as UsnIncome |
            // Patent, or zero, falls to the default and is sent as Osn.
            switch (type)
            {
                case eTaxationType.Osn:
                    return eTaxSystem.Osn;
                case eTaxationType.UsnIncome:
                    return eTaxSystem.UsnIncome;
                case eTaxationType.UsnIncomeOutcome:
                    return eTaxSystem.UsnIncomeOutcome;
                case eTaxationType.Envd:
                    return eTaxSystem.Envd;
                case eTaxationType.Esn:
                    return eTaxSystem.Esn;
                case eTaxationType.Patent:
                    return eTaxSystem.Patent;
                default:
                    return eTaxSystem.Osn;
            }
        }
        /// <summary>Конвертация кодов ставки НДС: В тип кодов Mercury</summary>
        public static Enums.eTaxType GetTaxType(this eTaxType type)
        {
            // Each named rate maps to the Mercury rate of the same name. VatNo shares the default,
            // so any unrecognised rate is sent as "no VAT".
            switch (type)
            {
                case eTaxType.Vat0:
                    return Enums.eTaxType.Vat0;
                case eTaxType.Vat10:
                    return Enums.eTaxType.Vat10;
                case eTaxType.Vat20:
                    return Enums.eTaxType.Vat20;
                case eTaxType.Vat110:
                    return Enums.eTaxType.Vat110;
                case eTaxType.Vat120:
                    return Enums.eTaxType.Vat120;
                case eTaxType.VatNo:
                default:
                    return Enums.eTaxType.VatNo;
            }
        }
        /// <summary>Конвертация кодов признаков агента: В тип кодов Mercury</summary>
        public static Enums.eAgentSign GetMercuryAgentSign(this eAgentSign agentSign)
        {
            // Only single values match. Agent, Undefined and any combined flag value fall to the
            // default OtherAgent, so this mapping does not invert GetAgentSignType, which turns
            // code 6 into Agent.
            switch (agentSign)
            {
                case eAgentSign.BankPayingAgent:
                    return Enums.eAgentSign.BankPayingAgent;
                case eAgentSign.BankPayingSubagent:
                    return Enums.eAgentSign.BankPayingSubagent;
                case eAgentSign.PayingAgent:
                    return Enums.eAgentSign.PayingAgent;
                case eAgentSign.PayingSubagent:
                    return Enums.eAgentSign.PayingSubagent;
                case eAgentSign.Attorney:
                    return Enums.eAgentSign.Attorney;
                case eAgentSign.CommissionAgent:
                    // The target member is spelled ComissionAgent in the Mercury enum, so the name
                    // differs from the source member.
                    return Enums.eAgentSign.ComissionAgent;
                default:
                    return Enums.eAgentSign.OtherAgent;
            }
        }
    }
}
