using System;

namespace Melmebex.FiscalRegister.Atol.Models
{
    /// <summary>
    /// Типы штрихкодов (кодов маркировки), которые поддерживает ККТ
    /// </summary>
    [Flags]
    public enum BarcodeTypeSupport
    {
        None = 0
    }
}
