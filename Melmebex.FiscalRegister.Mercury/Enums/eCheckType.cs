/*
 * Receipt types numbered 0 to 7, each with a Russian Description text. Sale, sale return, purchase
 * and purchase return come first, then corrections of sale, purchase, sale return and purchase
 * return.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Тип чека 
    /// </summary>
    internal enum eCheckType
    {
        [Description("Приход")]
        Sell = 0,
        [Description("Возврат прихода")]
        SellReturn = 1,
        [Description("Расход")]
        Buy = 2,
        [Description("Возврат расхода")]
        BuyReturn = 3,
        [Description("Коррекция прихода")]
        SellCorrection = 4,
        [Description("Коррекция расхода")]
        BuyCorrection = 5,
        [Description("Коррекция возврата прихода")]
        SellReturnCorrection = 6,
        [Description("Коррекция возврата расхода")]
        BuyReturnCorrection = 7,        
    }
}
