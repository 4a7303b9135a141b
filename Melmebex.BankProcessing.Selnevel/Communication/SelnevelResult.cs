/*
 * Pairs an operation result code with an optional bank transaction; only the code is set at
 * construction, so Transaction stays null until assigned.
 */
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;

namespace Melmebex.BankProcessing.Selnevel.Communication
{
    class SelnevelResult
    {
        public eOperationResult ResultCode { get; set; }
        public BankTransaction Transaction { get; set; }

        internal SelnevelResult(eOperationResult result)
        {
            ResultCode = result;
        }

        public override string ToString()
        {
            return string.Format("ResultCode: {0}\nBankTransaction:\n{1}", ResultCode, Transaction);
        }
    }
}
