namespace Melmebex.Core.Enums
{
    /// <summary>
    /// COM-порт (значение - номер порта, имя - имя порта)
    /// </summary>
    public enum eCOMPort
    {
        COM1 = 1,
        COM2 = 2,
        COM3 = 3,
        COM4 = 4,
        COM5 = 5,
        COM6 = 6,
        COM7 = 7,
        COM8 = 8,
        COM9 = 9,
        COM10 = 10,
        COM11 = 11,
        COM12 = 12,
        COM13 = 13,
        COM14 = 14,
        COM15 = 15,
        COM16 = 16,
        COM17 = 17,
        COM18 = 18,
        COM19 = 19,
        COM20 = 20,
        COM21 = 21,
        COM22 = 22,
        COM23 = 23,
        COM24 = 24,
        COM25 = 25,
        COM26 = 26,
        COM27 = 27,
        COM28 = 28,
        COM29 = 29,
        COM30 = 30,
        COM31 = 31,
        COM32 = 32
    }
}
