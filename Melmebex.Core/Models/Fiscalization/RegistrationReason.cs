using System.ComponentModel;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Основание для перерегистрации (ФФД 1.05)
    /// </summary>
    public enum RegistrationReason
    {
        [Description("Замена ФН")]
        ChangeFD = 1,
        [Description("Смена ОФД")]
        ChangeOfd = 2,
        [Description("Изменение реквизитов")]
        ChangeInformation = 3,
        [Description("Изменение настроек ККТ")]
        ChangeSettings = 4,
        [Description("Утрата ФН")]
        LossFD = 5,
        [Description("Повреждение ФН")]
        DamageFD = 6
    }
}
