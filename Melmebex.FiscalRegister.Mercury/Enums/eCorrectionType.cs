/*
 * Correction reason: 0 when made on one's own initiative, 1 when made by prescription.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eCorrectionType
    {
        [Description("Самостоятельно")]
        Independently = 0,
        [Description("По предписанию")]
        ByPrescription = 1
    }
}
