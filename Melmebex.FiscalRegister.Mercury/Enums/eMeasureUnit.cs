namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Values are not contiguous: pieces are 0, and the mass units run from 0x0A to 0x0C.
    /// </summary>
    internal enum eMeasureUnit
    {
        /// <summary>
        /// Штуки
        /// </summary>
        Pcs = 0,
        /// <summary>
        /// Грамм
        /// </summary>
        Gram = 0x0A,
        /// <summary>
        /// Килограмм
        /// </summary>
        Kg = 0x0B,
        /// <summary>
        /// Тонны
        /// </summary>
        Ton = 0x0C,
    }
}
