// ReSharper disable InconsistentNaming
namespace Melmebex.BankProcessing.Sberbank
{
    /// <summary>
    ///     Коды результата функций библиотеки терминала (0 - успешно)
    /// </summary>
    internal static class SberbankWrapper
    {
        public const int STS_NOINIT = 1;
        public const int STS_WRONG_CMD = 2;
        public const int STS_CAN_NOT_CONNECT = 3;
        public const int STS_COM_PORT_ERR = 4;
        public const int STS_BUSY = 5;
        public const int STS_NETWORK_ERROR = 6;
        public const int STS_INIT_FILE_NOT_FOUND = 7;
        public const int STS_NO_DEVICES = 8;
        public const int STS_BUFF_TOO_SMALL = 9;
        public const int STS_MEMORY_FAIL = 10;
        public const int STS_MULTI_ID_NOT_ACTIVE = 11;
        public const int STS_ERR_OPEN_POS_DEV = 12;
        public const int STS_PP_TO = 13;
        public const int STS_PP_NOCARD = 14;
        public const int STS_PP_BADCARD = 15;
        public const int STS_HOST_TO = 16;
        public const int STS_HOST_INV_REC = 17;
        public const int STS_HOST_INV_CARD = 18;
        public const int STS_HOST_ERROR = 19;
        public const int STS_ERROR = 20;
        public const int STS_BAD_RESP = 21;
        public const int STS_MONEY_OUT = 22;
        public const int STS_CHECK_TERMINAL = 23;
        public const int STS_WRONG_SIGN = 24;
        public const int STS_HOST_NADO_SVERKA = 25;
        public const int STS_PIN_BLOCK = 26;
        public const int STS_SOCK_NOT_INIT = 27;
        public const int STS_SOCK_CREATE_ERR = 28;
        public const int STS_SOCK_CONN_ERR = 29;
        public const int STS_SOCK_SEND_ERR = 30;
        public const int STS_SOCK_TIMEOUT = 31;
        public const int STS_SOCK_RECV_ERR = 32;
        public const int STS_SBNK_IPADDR_FORMAT = 33;
        public const int STS_SOCK_ALREADY_OPENED = 34;
        public const int STS_NOT_IMPL = 35;
        public const int STS_SBNK_IPADDR_FORMAT1 = 36;
    }
}
