/*
 * Seven single-bit flags, each with a second name, that can be combined by bitwise OR.
 */
using System;

[Flags]
internal enum ConfigFlags
{
    Config1 = 1,
    Config2 = 2,
    Config4 = 4,
    Config8 = 8,
    Config16 = 16,
    Config32 = 32,
    Config64 = 64,
    BankPayingAgent = Config1,
    BankPayingSubagent = Config2,
    PayingAgent = Config4,
    PayingSubagent = Config8,
    Attorney = Config16,
    CommissionAgent = Config32,
    Agent = Config64,
}
