using System.Collections.Generic;

/// <summary>
/// Таблица целочисленных констант драйвера Штрих-М
/// </summary>
internal static class IntConstants
{
    private static readonly Dictionary<int, int> values = new Dictionary<int, int>
    {
        // 1-9: биты флагов (режимы работы, признаки деятельности, коды причин, типы штрихкодов)
        { 1, 1 }, { 2, 2 }, { 3, 4 }, { 4, 8 }, { 5, 16 }, { 6, 32 }, { 7, 64 }, { 8, 128 }, { 9, 256 },
        // 10: нет значения (тип штрихкода не поддерживается / UPC-A); 11: код штрихкода EAN-8 для печати линией
        { 10, 0 }, { 11, 3 },
        // 15: период проверки устройства и таймаут TCP, мс; 17: таймаут COM, мс; 18: тип подключения "TCP-сокет"
        { 15, 15000 }, { 17, 1000 }, { 18, 6 },
    };

    public static int Get(int id) => values[id];
}
