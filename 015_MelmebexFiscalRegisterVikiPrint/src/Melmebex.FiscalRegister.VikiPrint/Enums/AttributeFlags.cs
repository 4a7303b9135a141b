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
}
