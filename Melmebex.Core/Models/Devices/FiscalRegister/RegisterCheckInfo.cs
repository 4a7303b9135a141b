/*
 * Holds a fiscal receipt request as a remote command: receipt and taxation type, cashier and
 * client details, positions, payments and optional correction data, with JSON names fixed by
 * attributes. Derived properties marked JsonIgnore are kept out of the payload. They compute the
 * position total, per-method payment totals, the marked positions and whether the receipt is a
 * correction. ValidateCheckInfo runs checks in a fixed order: header fields, then each position,
 * then payments. It stops at the first failure and leaves a message in the SaleResult. Its last
 * check compares Payments against Total, so both lists must be filled before validating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.RemoteCommands;
using Melmebex.Core.Models.RemoteCommands.Requests;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    public class RegisterCheckInfo : RemoteCommand
    {
        [JsonProperty("type")]
        public eReceiptType Type { get; set; }
        
        [JsonProperty("taxationType")]
        public eTaxationType TaxationType { get; set; }
        
        public string CashierName { get; set; }
        
        public string CashierInn { get; set; }

        [JsonProperty("installPlace")]
        public string InstallPlace { get; set; }
        
        [JsonProperty("clientContact")]
        public string ClientContact { get; set; }
        
        [JsonProperty("clientInn")]
        public string ClientInn { get; set; }
        
        [JsonProperty("clientName")]
        public string ClientName { get; set; }
        
        [JsonProperty("positions")]
        public List<CheckPosition> Positions { get; set; }
        
        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }
        
        [JsonProperty("print")]
        public bool Print { get; set; }

        [JsonProperty("correctionInfo")]
        public CorrectionInfo CorrectionInfo { get; set; }
        
        [JsonProperty("additionalAttribute")]
        public string AdditionalAttribute { get; set; }
        
        [JsonProperty("machineNumber")]
        public string MachineNumber { get; set; }

        public RegisterCheckInfo()
        {
            // Print defaults to true. Json.NET leaves constructor-set values alone when a property
            // is absent, so a payload with no "print" key still asks for printing.
            Print = true;
        }
        
        #region Flags
        /// <summary>
        /// A position counts as marked only when its Nomenclature exists and has a non-empty
        /// InitialCode; a null Nomenclature is treated as unmarked. Each read builds a new list
        /// from Positions.
        /// </summary>
        [JsonIgnore]
        public List<CheckPosition> PositionsWithMark => Positions.Where(x => !string.IsNullOrEmpty(x.Nomenclature?.InitialCode)).ToList();

        /// <summary>
        /// Only these three receipt types count as corrections. ValidateCheckInfo uses this to
        /// demand CorrectionInfo.
        /// </summary>
        [JsonIgnore]
        public bool IsCorrectionReceipt => Type == eReceiptType.SELL_CORRECTION || Type == eReceiptType.BUYBACK_CORRECTION || Type == eReceiptType.BUY_CORRECTION;
        #endregion

        #region Totals
        /// <summary>
        /// Each position's Price times Quantity is rounded to two decimals, with midpoints away
        /// from zero, before summing. For example, 1.005 x 1 gives 1.01 and 2.50 x 2 gives 5.00, so
        /// Total is 6.01. A null or empty Positions yields 0.
        /// </summary>
        [JsonIgnore]
        public decimal Total => Positions?.Any() == true ? Positions.Sum(x => Math.Round(x.Price*x.Quantity, 2, MidpointRounding.AwayFromZero)) : 0;

        /// <summary>
        /// Sums Amount over the payments whose Method is CASH. The four properties below use the
        /// same pattern for CARD, ADVANCE, CREDIT and OTHER. An empty selection sums to 0, so a
        /// receipt with no cash payments reports 0.
        /// </summary>
        [JsonIgnore]
        public decimal CashTotal => Payments.Where(x => x.Method == ePaymentType.CASH)?.Select(x => x.Amount).Sum() ?? 0;
        
        [JsonIgnore]
        public decimal CardTotal => Payments.Where(x => x.Method == ePaymentType.CARD)?.Select(x => x.Amount).Sum() ?? 0;
        
        [JsonIgnore]
        public decimal PrepaidTotal => Payments.Where(x => x.Method == ePaymentType.ADVANCE)?.Select(x => x.Amount).Sum() ?? 0;

        [JsonIgnore]
        public decimal CreditTotal => Payments.Where(x => x.Method == ePaymentType.CREDIT)?.Select(x => x.Amount).Sum() ?? 0;
        
        [JsonIgnore]
        public decimal OtherTotal => Payments.Where(x => x.Method == ePaymentType.OTHER)?.Select(x => x.Amount).Sum() ?? 0;
        
        /// <summary>
        /// Adds the TaxSum of every position with the given tax type and rounds the sum once,
        /// rather than rounding each position. Two positions of 0.333 give 0.666, which becomes
        /// 0.67. If no position has that tax type, the result is 0.
        /// </summary>
        public decimal GetTaxSum(eTaxType tax)
        {
            List<CheckPosition> taxPositions = Positions.Where(x => x.Tax == tax).ToList();
            return taxPositions.Any() ? Math.Round(taxPositions.Sum(x => x.TaxSum), 2, MidpointRounding.AwayFromZero) : 0;
        }
        #endregion

        #region Request validation
        /// <summary>
        /// Returns true only when every check passes. On the first failing check it writes a
        /// message to result.Error and returns false, without looking at any later check. Because
        /// result is passed by ref, a caller that passes null gets back the new SaleResult created
        /// here.
        /// </summary>
        public bool ValidateCheckInfo(ref SaleResult result)
        {
            // The SaleResult is created before any check, so every failure branch can assign Error
            // without a null test.
            result ??= new SaleResult();
            // Optional text fields are skipped when null or empty and only have an upper length
            // limit. A 65-character cashier name fails here; an empty one passes.
            if (!string.IsNullOrEmpty(CashierName) && CashierName.Length > 64)
            {
                result.Error = $"Переданная длина имени кассира, ({CashierName.Length}), превышает допустимое значение: 64 символа. Пожалуйста, укажите корректное значение!";
                return false;
            }
            // CashierInn must be exactly 12 digits when present. "123456789012" passes, while a
            // 10-digit value fails, even though client and supplier values accept 10 digits.
            if (!string.IsNullOrEmpty(CashierInn))
            {
                if (CashierInn.Length != 12 || CashierInn.Any(x => !char.IsDigit(x)))
                {
                    result.Error = $"Неверно введен ИНН кассира! Пожалуйста, укажите корректное значение!";
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(InstallPlace) && InstallPlace.Length > 256)
            {
                result.Error = $"Переданная длина места расчёта, ({InstallPlace.Length}), превышает допустимое значение: 256 символов. Пожалуйста, укажите корректное значение!";
                return false;
            }
            if (!string.IsNullOrEmpty(ClientContact))
            {
                // The contact must pass either the phone helper or the email helper, and it must
                // also be at most 64 characters. A valid but 70-character email is still rejected.
                if ((!ClientContact.IsCorrectPhoneNumber() && !ClientContact.IsValidEmail()) || ClientContact.Length > 64)
                {
                    result.Error = $"Формат контактной информации покупателя не подходит, указанный в чеке агента контрагент (Поставщик) не вправе принимать денежные средства! Пожалуйста, укажите корректное значение!";
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(ClientInn))
            {
                // ClientInn accepts only 10 or 12 characters, all digits. An 11-digit value or one
                // containing a space fails.
                if ((ClientInn.Length != 10 && ClientInn.Length != 12) || ClientInn.Any(x => !char.IsDigit(x)))
                {
                    result.Error = $"Формат указанного ИНН покупателя не подходит! Пожалуйста, укажите корректное значение!";
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(ClientName) && ClientName.Length > 256)
            {
                result.Error = $"Переданная длина имени покупателя, ({ClientName.Length}), превышает допустимое значение: 256 символов. Пожалуйста, укажите корректное значение!";
                return false;
            }
            // This check runs before the position loop and before Total is used in the payment
            // comparison. Later steps can therefore read Positions without a null test.
            if (Positions == null || !Positions.Any())
            {
                result.Error = $"Не указаны позиции чека! Пожалуйста, укажите корректное значение!";
                return false;
            }

            if (IsCorrectionReceipt)
            {
                // A correction receipt with no CorrectionInfo fails here. Non-correction types
                // skip the check even when CorrectionInfo is set.
                if (CorrectionInfo == null)
                {
                    result.Error = $"Не указана информация о коррекции! Пожалуйста, укажите корректное значение!";
                    return false;
                }
            }

            // Positions are checked in list order. The first position that breaks a rule ends
            // validation, so later positions are not examined.
            foreach (var position in Positions)
            {
                if (string.IsNullOrEmpty(position.Name))
                {
                    result.Error = $"Не указано наименование номенклатуры, розничной цены единицы товара,единицы измерения, количества или суммы номенклатуры! Пожалуйста, укажите корректное значение!";
                    return false;
                }

                // The null test on Nomenclature comes first, so positions without nomenclature
                // skip the marking-code length check instead of throwing.
                if (position.Nomenclature != null && !string.IsNullOrEmpty(position.Nomenclature.InitialCode) && position.Nomenclature.InitialCode.Length > 256)
                {
                    result.Error = $"Переданная длина кода маркировки ({position.Nomenclature.InitialCode.Length}), превышает допустимое значение: 256 символов. Пожалуйста, укажите корректное значение!";
                    return false;
                }
                if (!string.IsNullOrEmpty(position.SupplierName) && position.SupplierName.Length > 256)
                {
                    result.Error = $"Переданная длина наименования поставщика ({position.SupplierName.Length}), превышает допустимое значение: 256 символов. Пожалуйста, укажите корректное значение!";
                    return false;
                }
                if (!string.IsNullOrEmpty(position.SupplierInn))
                {
                    // SupplierInn uses the same 10-or-12-digit rule as ClientInn.
                    if ((position.SupplierInn.Length != 10 && position.SupplierInn.Length != 12) || position.SupplierInn.Any(x => !char.IsDigit(x)))
                    {
                        result.Error = $"Формат указанного ИНН поставщика не подходит! Пожалуйста, укажите корректное значение!";
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(position.SupplierPhone) && !position.SupplierPhone.IsCorrectPhoneNumber())
                {
                    result.Error = $"Формат указанного телефона поставщика не подходит! Пожалуйста, укажите корректное значение!";
                    return false;
                }

                // Any agent sign other than NONE makes supplier name, INN and phone mandatory.
                // Their formats were already checked above, so here only their presence is tested.
                if (position.AgentPositionSign != eAgentTaskSign.NONE)
                {
                    if (string.IsNullOrEmpty(position.SupplierName))
                    {
                        result.Error = $"Не установлено имя поставщика! Пожалуйста, укажите корректное значение!";
                        return false;
                    }
                    if (string.IsNullOrEmpty(position.SupplierInn))
                    {
                        result.Error = $"Не установлен ИНН поставщика! Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    if (string.IsNullOrEmpty(position.SupplierPhone))
                    {
                        result.Error = $"Не установлен телефон поставщика! Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    // Inside an agent position, the operator and agent fields are first checked
                    // for format and length, but only when filled. Which of them are required
                    // depends on the specific sign, handled in the two blocks below.
                    if (!string.IsNullOrEmpty(position.PaymentAgentPhone) && !position.PaymentAgentPhone.IsCorrectPhoneNumber())
                    {
                        result.Error = $"Формат указанного телефона оператора по приему платежей не подходит! Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    if (!string.IsNullOrEmpty(position.PaymentAgentOperation) && position.PaymentAgentOperation.Length > 24)
                    {
                        result.Error = $"Переданная длина операции агента ({position.PaymentAgentOperation.Length}), превышает допустимое значение: 24 символа. Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    if (!string.IsNullOrEmpty(position.ReceivePaymentsOperatorPhone) && !position.ReceivePaymentsOperatorPhone.IsCorrectPhoneNumber())
                    {
                        result.Error = $"Формат указанного телефона оператора по переводу денежных средств не подходит! Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    if (!string.IsNullOrEmpty(position.TransferOperatorPhone) && !position.TransferOperatorPhone.IsCorrectPhoneNumber())
                    {
                        result.Error = $"Формат указанного телефона оператора перевода не подходит! Пожалуйста, укажите корректное значение!";
                        return false;
                    }

                    if (!string.IsNullOrEmpty(position.TransferOperatorName) && position.TransferOperatorName.Length > 64)
                    {
                        result.Error = $"Переданная длина имени перевозчика ({position.TransferOperatorName.Length}), превышает допустимое значение: 64 символа. Пожалуйста, укажите корректное значение!";
                        return false;
                    }
                    if (!string.IsNullOrEmpty(position.TransferOperatorAddress) && position.TransferOperatorAddress.Length > 256)
                    {
                        result.Error = $"Переданная длина адреса перевозчика ({position.TransferOperatorAddress.Length}), превышает допустимое значение: 256 символов. Пожалуйста, укажите корректное значение!";
                        return false;
                    }
                    if (!string.IsNullOrEmpty(position.TransferOperatorInn))
                    {
                        if ((position.TransferOperatorInn.Length != 10 && position.TransferOperatorInn.Length != 12) || position.TransferOperatorInn.Any(x => !char.IsDigit(x)))
                        {
                            result.Error = $"Формат указанного ИНН перевозчика не подходит! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                    }

                    // Bank agents and bank subagents must supply the agent's phone and operation,
                    // plus the transfer operator's phone, name, address and INN. The first missing
                    // one is named in the message together with the sign's description.
                    if (position.AgentPositionSign == eAgentTaskSign.BANK_SUBAGENT || position.AgentPositionSign == eAgentTaskSign.BANK_AGENT)
                    {
                        if (string.IsNullOrEmpty(position.PaymentAgentPhone))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать телефон банковского платежного агента! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.PaymentAgentOperation))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать операцию банковского платежного агента! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.TransferOperatorPhone))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать телефон перевозчика! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.TransferOperatorName))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать имя перевозчика! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.TransferOperatorAddress))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать адрес перевозчика! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.TransferOperatorInn))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать ИНН перевозчика! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                    }
                    // Payment subagents and bank payment subagents need only the agent's phone and
                    // the payment-receiving operator's phone. Other agent signs need nothing
                    // beyond the supplier fields.
                    if (position.AgentPositionSign == eAgentTaskSign.PAYMENT_SUBAGENT || position.AgentPositionSign == eAgentTaskSign.BANK_PAYMENT_SUBAGENT)
                    {
                        if (string.IsNullOrEmpty(position.PaymentAgentPhone))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать телефон банковского платежного агента! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                        if (string.IsNullOrEmpty(position.ReceivePaymentsOperatorPhone))
                        {
                            result.Error = $"Для позиции чека с флагом {position.AgentPositionSign.GetDescription()} необходимо указать телефон оператора по приему платежей! Пожалуйста, укажите корректное значение!";
                            return false;
                        }
                    }
                }
            }

            // A receipt must carry at least one payment. This also guards the Sum call below
            // against a null list.
            if (Payments == null || !Payments.Any())
            {
                result.Error = $"Не переданы платежи в составе чека! Пожалуйста, укажите корректное значение!";
                return false;
            }

            // Payment amounts are summed, rounded to two decimals and compared exactly with Total.
            // With Total 6.01, cash 4.00 plus card 2.01 passes, but 4.00 plus 2.00 fails. The
            // message reports both values.
            decimal paymentsSum = Math.Round(Payments.Sum(x => x.Amount), 2);
            if (paymentsSum != this.Total)
            {
                result.Error = $"Сумма платежей по чеку ({Total}) не соответствует сумме переданных сумм оплат({paymentsSum})! Пожалуйста, приведите итоговую сумму переданных платежей в соответствии с суммой цен номенклатур в секции \"items\"! ";
                return false;
            }
            return true;
        } 
        #endregion

        /// <summary>
        /// Returns the JSON text from ToJson with the flags shown, so logging or string
        /// interpolation of a receipt shows its serialized form rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return this.ToJson(false, false, false, true);
        }
    }
}
