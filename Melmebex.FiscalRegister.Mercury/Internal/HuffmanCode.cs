/*
 * A Huffman bit pattern and its length; ReadDynamicCodes sets Length before AssignCodes runs.
 */
namespace Melmebex.FiscalRegister.Mercury.Internal
{
    internal struct HuffmanCode
    {
        public int Code;
        public int Length;
    }
}
