/// <summary>
/// Phases 0 to 5, each also named from None to Fifth.
/// </summary>
internal enum Phase
{
    Phase0 = 0,
    Phase1 = 1,
    Phase2 = 2,
    Phase3 = 3,
    Phase4 = 4,
    Phase5 = 5,
    None = Phase0,
    First = Phase1,
    Second = Phase2,
    Third = Phase3,
    Fourth = Phase4,
    Fifth = Phase5,
}
