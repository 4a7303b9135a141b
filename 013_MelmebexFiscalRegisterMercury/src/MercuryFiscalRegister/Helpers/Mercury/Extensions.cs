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
        /// <summary>Конвертация кодов: В тип кодов Mercury</summary>
        public static eMercuryBarcodeType GetBarcodeType(this eBarcodeType type)
        {
            switch (type)
            {
                case eBarcodeType.CODE128:
                    return eMercuryBarcodeType.CODE128;
                default:
                    return eMercuryBarcodeType.EAN13;
            }
        }
        /// <summary>Конвертация кодов 1.1 ФЗ: В тип кодов Mercury</summary>
        public static eMercury119FBarcodeType GetBarcodeType119F(this eBarcodeType barcode)
        {
            switch (barcode)
            {
                case eBarcodeType.EAN8:
                    return Enums.eMercury119FBarcodeType.EAN8;
                case eBarcodeType.EAN13:
                    return Enums.eMercury119FBarcodeType.EAN13;
                case eBarcodeType.GS1_DATABAR:
                    return Enums.eMercury119FBarcodeType.GS1_DATABAR;
                default:
                    return Enums.eMercury119FBarcodeType.UPCA;
            }
        }

        /// <summary>Конвертация кодов признаков агента: В тип MERCURY</summary>
        public static int[] GetAgentSignTypes(this eAgentSign agentSignType)
        {
            var agentSignTypes = agentSignType.GetEnumFlagsAsList();
            return agentSignTypes.Select(at => (int)at.GetMercuryAgentSign()).ToArray();
        }
        /// <summary>Конвертация кодов систем налогообложения: В массив кодов Mercury</summary>
        public static int[] GetTaxSystems(this eTaxationType[] taxationTypes)
        {
            if (taxationTypes.Length == 0) return null;
            return taxationTypes.Select(tt => (int)tt.GetTaxSystem()).ToArray();
        }
        /// <summary>Конвертация кодов признаков агента: Из типа MERCURY</summary>
        public static eAgentSign? GetAgentSignType(int[] mercuryAgentSignTypes)
        {
            if (mercuryAgentSignTypes == null || mercuryAgentSignTypes.Length <= 0) return null;
            var agentSignType = (eAgentSign)0;
            for (int i = 0; i < mercuryAgentSignTypes.Length; i++)
            {
                switch (mercuryAgentSignTypes[i])
                {
                    case 0:
                        agentSignType |= eAgentSign.NONE;
                        break;
                    case 1:
                        agentSignType |= eAgentSign.BANK_PAYING_AGENT;
                        break;
                    case 2:
                        agentSignType |= eAgentSign.BANK_PAYING_SUBAGENT;
                        break;
                    case 3:
                        agentSignType |= eAgentSign.PAYMENT_AGENT;
                        break;
                    case 4:
                        agentSignType |= eAgentSign.PAYMENT_SUBAGENT;
                        break;
                    case 5:
                        agentSignType |= eAgentSign.ATTORNEY;
                        break;
                    case 6:
                        agentSignType |= eAgentSign.COMMISSION_AGENT;
                        break;
                }
            }
            return agentSignType;
        }
        /// <summary>Конвертация кодов системы налогообложения: Из типа MERCURY</summary>
        public static eTaxationType GetTaxationType(int[] mercuryTaxationTypes)
        {
            if (mercuryTaxationTypes == null || mercuryTaxationTypes.Length <= 0) return (eTaxationType)0;
            var taxationCode = (eTaxationType)0;
            for (int i = 0; i < mercuryTaxationTypes.Length; i++)
            {
                switch (mercuryTaxationTypes[i])
                {
                    case 0:
                        taxationCode |= eTaxationType.ОСН;
                        break;
                    case 1:
                        taxationCode |= eTaxationType.УСН_Д;
                        break;
                    case 2:
                        taxationCode |= eTaxationType.УСН_ДР;
                        break;
                    case 3:
                        taxationCode |= eTaxationType.ЕНВД;
                        break;
                    case 4:
                        taxationCode |= eTaxationType.ЕСХН;
                        break;
                    case 5:
                        taxationCode |= eTaxationType.ПСН;
                        break;
                }
            }
            return taxationCode;
        }
        /// <summary>Конвертация кодов типов чеков.</summary>
        public static eCheckType GetCheckType(this eReceiptType type)
        {
            switch (type)
            {
                case eReceiptType.Sale:
                    return eCheckType.KM_SALE;
                case eReceiptType.Refund:
                    return eCheckType.KM_SALE_RETURN;
                case eReceiptType.Purchase:
                    return eCheckType.KM_PURCHASE;
                case eReceiptType.PurchaseRefund:
                    return eCheckType.KM_PURCHASE_RETURN;
                case eReceiptType.Correction_Sale:
                    return eCheckType.KM_CORRECTION_SALE;
                case eReceiptType.Correction_Refund:
                    return eCheckType.KM_CORRECTION_SALE_RETURN;
                case eReceiptType.Correction_Purchase:
                    return eCheckType.KM_CORRECTION_PURCHASE;
                case eReceiptType.Correction_PurchaseRefund:
                    return eCheckType.KM_CORRECTION_PURCHASE_RETURN;
                default:
                    return eCheckType.KM_SALE;
            }
        }
        /// <summary>Конвертация кодов системы налогообложения: В тип кодов Mercury</summary>
        public static eTaxSystem GetTaxSystem(this eTaxationType type)
        {
            switch (type)
            {
                case eTaxationType.ОСН:
                    return eTaxSystem.ОСН;
                case eTaxationType.УСН_Д:
                    return eTaxSystem.УСН_Д;
                case eTaxationType.УСН_ДР:
                    return eTaxSystem.УСН_ДР;
                case eTaxationType.ЕНВД:
                    return eTaxSystem.ЕНВД;
                case eTaxationType.ЕСХН:
                    return eTaxSystem.ЕСХН;
                case eTaxationType.ПСН:
                    return eTaxSystem.ПСН;
                default:
                    return eTaxSystem.ОСН;
            }
        }
        /// <summary>Конвертация кодов ставки НДС: В тип кодов Mercury</summary>
        public static Enums.eTaxType GetTaxType(this eTaxType type)
        {
            switch (type)
            {
                case eTaxType.НДС_0:
                    return Enums.eTaxType.TAX_0;
                case eTaxType.НДС_10:
                    return Enums.eTaxType.TAX_10;
                case eTaxType.НДС_20:
                    return Enums.eTaxType.TAX_20;
                case eTaxType.НДС_10_110:
                    return Enums.eTaxType.TAX_10_110;
                case eTaxType.НДС_20_120:
                    return Enums.eTaxType.TAX_20_120;
                case eTaxType.Без_НДС:
                default:
                    return Enums.eTaxType.TAX_NONE;
            }
        }
        /// <summary>Конвертация кодов признаков агента: В тип кодов Mercury</summary>
        public static Enums.eAgentSign GetMercuryAgentSign(this eAgentSign agentSign)
        {
            if (agentSign == (eAgentSign)0) return Enums.eAgentSign.NONE;
            switch (agentSign)
            {
                case eAgentSign.NONE:
                    return Enums.eAgentSign.NONE;
                case eAgentSign.BANK_PAYING_AGENT:
                    return Enums.eAgentSign.BANK_PAYING_AGENT;
                case eAgentSign.BANK_PAYING_SUBAGENT:
                    return Enums.eAgentSign.BANK_PAYING_SUBAGENT;
                case eAgentSign.PAYMENT_AGENT:
                    return Enums.eAgentSign.PAYMENT_AGENT;
                case eAgentSign.PAYMENT_SUBAGENT:
                    return Enums.eAgentSign.PAYMENT_SUBAGENT;
                case eAgentSign.ATTORNEY:
                    return Enums.eAgentSign.ATTORNEY;
                default:
                    return Enums.eAgentSign.COMMISSION_AGENT;
            }
        }
    }
}
