using System.ComponentModel;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Ставка НДС
    /// </summary>
    public enum eTaxType
    {
        [Description("НДС 20%")]
        Vat20 = 1,
        [Description("НДС 10%")]
        Vat10 = 2,
        [Description("НДС 20/120")]
        Vat120 = 3,
        [Description("НДС 10/110")]
        Vat110 = 4,
        [Description("НДС 0%")]
        Vat0 = 5,
        [Description("Без НДС")]
        VatNo = 6,
        [Description("По отделу")]
        Department = 7,

        // Написания других драйверов
        Vat18 = Vat20,
        Vat118 = Vat120,
        VatWithout = VatNo,
        // Штрих-М (MapTaxType): ставка по номеру налоговой группы ККТ
        Common = Department,
        OnlyENVD = Vat20,
        Simplyfied = Vat10,
        OnlyEsx = Vat0,
        SimplyOrPatent = VatNo,
        OnlyPatent = Vat120,
        OnlyUTII = Vat110,
        // АТОЛ
        NoVat = VatNo,
        // VikiPrint: ставка по номеру налоговой группы ККТ и суммы налога чека коррекции
        Rate18 = Vat20,
        Rate110 = Vat10,
        Tax18110 = Vat120,
        Tax020 = Vat110,
        Rate0 = Vat0,
        NotOnTax = VatNo,
        T20 = Vat20,
        T10 = Vat10,
        T120 = Vat120,
        T110 = Vat110,
        T0 = Vat0,
        None = VatNo
    }
}
