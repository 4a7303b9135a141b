using System.Collections.Generic;

internal partial class DeviceError
{
    /// <summary>
    /// Описания кодов результата (коды отказов терминала - после <see cref="BankResponseData.NormalizeCode"/>)
    /// </summary>
    private static readonly Dictionary<int, string> Descs = new Dictionary<int, string>
    {
        { 0, "Операция одобрена" },
        { -1, "Операция отклонена терминалом" },
        { -19, "Некорректный формат данных карты" },
        { -20, "Ошибка верификации держателя карты" },
        { -28, "Отклонено процессинговым центром" },
        { -29, "Операция не поддерживается" },
        { -30, "Валюта не поддерживается" },
        { -248, "Исходная операция не найдена" },
        { -249, "Терминал занят другой операцией" },
        { ConfigValues.gx(53), "Не удалось передать команду терминалу" },
        { BankTerminalConnection.iNoAnswer_, "Терминал не отвечает" },
    };

    internal static string LoadDescs(int code)
    {
        return Descs.TryGetValue(code, out var desc) ? desc : string.Format("Ошибка терминала, код {0}", code);
    }
}
