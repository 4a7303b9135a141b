namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Код и описание ошибки драйвера устройства
    /// </summary>
    public class ErrorInfo
    {
        public ErrorInfo()
        {
        }

        public ErrorInfo(int code, string descripttion)
        {
            Code = code;
            Descripttion = descripttion;
        }

        public int Code { get; set; }

        public string Descripttion { get; set; }
    }
}
