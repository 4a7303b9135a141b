/*
 * Numbers document attributes. Attribute3, 5, 6 and 7 equal ORs of lower values, and several names
 * share a value, such as Normal and NonFiscal at 1.
 */
using System;

[Flags]
internal enum AttributeFlags
{
    Attribute1 = 1,
    Attribute2 = 2,
    Attribute3 = 3,
    Attribute4 = 4,
    Attribute5 = 5,
    Attribute6 = 6,
    Attribute7 = 7,
    Attribute16 = 16,
    Attribute16Alias = 16,
    Attribute128 = 128,
    DOC_EMPTY = 0,
    Normal = Attribute1,
    NonFiscal = Attribute1,
    DOC_CHECK_ZE = Attribute2,
    DOC_CHECK_VS = Attribute3,
    IncomeDocument = Attribute4,
    InvestDocument = Attribute5,
    DOC_CHECK_POS = Attribute6,
    DOC_CHECK_SV = Attribute7,
    DOC_NEXT_PART = Attribute128,
}
