using System;

namespace Melmebex.Core.Enums
{
    /// <summary>
    /// Тип подключения устройства
    /// </summary>
    [Flags]
    public enum eConnectionType
    {
        Com = 1,
        Tcp = 2,
        Usb = 4,
        Vcom = 8,
        Internet = 16,
        Emulator = 32,
        StandAlone = 64,
        Driver = 128,
        Console = 256,
        COM = Com,
        TCP = Tcp,
        EMULATOR = Emulator,
        // терминалы, которые читают файл настроек (ConnectionFilePath): COM, библиотека банка, консольная утилита
        connected = Com | Driver | Console
    }
}
