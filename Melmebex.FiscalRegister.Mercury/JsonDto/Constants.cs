namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    static class Constants
    {
        public static class Result
        {
            /// <summary>
            /// Код результата успешно выполненной команды ("description": "ok")
            /// </summary>
            public const int Ok = 0;
        }
    }
}
