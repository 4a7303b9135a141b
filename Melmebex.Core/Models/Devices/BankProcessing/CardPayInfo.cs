using System;
using Melmebex.Core.Enums.Devices.BankProcessing;

namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Параметры оплаты картой
    /// </summary>
    public class CardPayInfo
    {
        public CardPayInfo()
        {
        }

        public CardPayInfo(Guid commandId, int amount, ePosPayType type)
        {
            CommandId = commandId;
            Amount = amount;
            Type = type;
        }

        /// <summary>
        /// Сумма, коп.
        /// </summary>
        public int Amount { get; set; }
        public ePosPayType Type { get; set; }
        public Guid? CommandId { get; set; }

        public override string ToString()
        {
            return $"Сумма: {Amount} коп., тип: {Type}, команда: {CommandId}";
        }
    }
}
