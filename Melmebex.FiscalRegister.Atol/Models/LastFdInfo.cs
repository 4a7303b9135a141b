using System;

namespace Melmebex.FiscalRegister.Atol.Models
{
    /// <summary>
    /// Реквизиты последнего фискального документа в ФН
    /// </summary>
    internal class LastFdInfo
    {
        public uint DocNumber { get; set; }

        public DateTime DateTime { get; set; }

        public string FiscalSign { get; set; }
    }
}
