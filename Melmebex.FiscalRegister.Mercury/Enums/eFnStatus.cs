using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Код статуса ФН 
    /// Может содержать значения режимов ФН и битовые маски.
    /// </summary>
    internal enum eFnStatus
    {
        /// <summary>
        /// Each later phase sets one more low bit (0x1, 0x3, 0x7, 0xF), so every value contains all
        /// the bits of the earlier ones.
        /// </summary>
        [Description("ФН не введен в эксплуатацию 4 фаза жизни ФН")]
        Configured = 0x1,
        [Description("Открыт фискальный режим 3 фаза жизни ФН")]
        FiscalMode = 0x3, // маска 0x3
        [Description("Открыт постфискальный режим (идет передача фискальных документов) 2 фаза жизни ФН")]
        PostfiscalMode = 0x7,
        [Description("Идет передача архивных фискальных документов")]
        AccessArchive = 0xF,
    }
}
