using System.Collections.Generic;

namespace Melmebex.FiscalRegister.Mercury
{
    /// <summary>
    /// Значения по умолчанию реквизитов позиции и конвертеров дат
    /// </summary>
    internal static class ConstantPool
    {
        private static readonly Dictionary<int, int> values = new Dictionary<int, int>
        {
            [0] = 4, // способ расчёта: полный расчёт
            [2] = 1, // раздел 1; предмет расчёта: товар
            [5] = 0, // конвертеры дат только читают, дата пишется в ISO
        };

        public static int GetInt32(int index) => values[index];
    }
}
