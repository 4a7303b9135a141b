using System.ComponentModel;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Код операции регистрации
    /// </summary>
    public enum RegistrationType
    {
        [Description("Регистрация ККТ")]
        Registration = 1,
        [Description("Перерегистрация в связи с заменой ФН")]
        NewFiscalDriveRegistration = 2,
        [Description("Перерегистрация ККТ")]
        Reregistration = 3,
        [Description("Перерегистрация в связи со сменой ФФД")]
        ChangingFfd = 4,
        ReRegistration = Reregistration
    }
}
