using System;
using System.Globalization;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    public partial class TLVData
    {
        /// <summary>
        /// Значение тэга строкой: числа - в инвариантной культуре, дата - в формате "s"
        /// </summary>
        private string GetValueString()
        {
            switch (Value)
            {
                case null:
                    return string.Empty;
                case DateTime dateTime:
                    return dateTime.ToString("s", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return Value.ToString();
            }
        }
    }
}
