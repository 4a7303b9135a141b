/*
 * Holds a tag, a length and a list of nested TLVData entries.
 */
namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    using System.Collections.Generic;

    public class STLVData
    {
        public int Tag { get; set; }
        public int Length { get; set; }
        public List<TLVData> TlvDatas { get; set; }
    }
}
