/*
 * An exception that records which bank-processing operation failed and puts that operation before
 * the usual exception text in ToString. It also offers a static lookup that turns a native
 * operation code into a negative result code.
 */
using System;
using Melmebex.Core.Enums.Devices.BankProcessing;

// ReSharper disable once CheckNamespace
namespace Melmebex.BankProcessing.Sberbank
{
    internal class BankProcessingException : Exception
    {
        private eBankProcessingOperationEvents operation;

        /// <summary>
        /// Set only by the two constructors, so the value stays fixed once the exception exists.
        /// </summary>
        public eBankProcessingOperationEvents Operation
        {
            get { return operation; }
            private set
            {
                operation = value;
            }
        }

        public BankProcessingException(eBankProcessingOperationEvents operationEvent, string message)
            : base(message)
        {
            Operation = operationEvent;
        }

        public BankProcessingException(string message)
            : base(message)
        {
            // With no operation given, this holds the enum's zero value, and ToString still prints
            // it.
            Operation = default(eBankProcessingOperationEvents);
        }

        public override string ToString()
        {
            return string.Format(StringLookup.gl(33160), Operation) + base.ToString();
        }

        /// <summary>
        /// Pure lookup with no instance state. Six listed codes map to fixed negative values, for
        /// example 65 gives -116 and 72 gives -117. Any other code, such as 0 or 70, gives -1.
        /// </summary>
        internal static int MapOperationCode(int code)
        {
            switch (code)
            {
                case 59:
                    return -15;
                case 62:
                    return -7;
                case 65:
                    return -116;
                case 71:
                    return -124;
                case 72:
                    return -117;
                case 73:
                    return -128;
                default:
                    return -1;
            }
        }
    }
}
