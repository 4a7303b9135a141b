/// <summary>
/// Names the reason codes 2, 3, 5, 6 and 28.
/// </summary>
internal enum FailureReason
{
    Reason2 = 2,
    Reason3 = 3,
    Reason5 = 5,
    Reason6 = 6,
    Reason28 = 28,
}
