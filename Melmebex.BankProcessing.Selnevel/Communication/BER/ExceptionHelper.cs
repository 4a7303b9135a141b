/*
 * Builds InvalidDataException instances naming which BER field, tag or length, was malformed, with
 * the offending value shown in hexadecimal; callers throw the returned exception.
 */
using System.IO;

namespace Melmebex.BankProcessing.Selnevel.Communication.BER
{
    static class ExceptionHepler
    {
        private static readonly string FRM_INVALID_DATA_FORMAT = "The {0} value has invalid format: {1:X}.";

        public static InvalidDataException InvalidTagFormat(int tag)
        {
            return new InvalidDataException(string.Format(FRM_INVALID_DATA_FORMAT, "Tag", tag));
        }

        public static InvalidDataException InvalidLengthFormat(int length)
        {
            return new InvalidDataException(string.Format(FRM_INVALID_DATA_FORMAT, "Length", length));
        }
        
    }
}
