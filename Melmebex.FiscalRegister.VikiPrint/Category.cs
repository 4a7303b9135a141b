/// <summary>
/// Categories 1 to 12 except 8; Category2 and Category2Alias both equal 2.
/// </summary>
internal enum Category
{
    Category1 = 1,
    Category2 = 2,
    Category2Alias = 2,
    Category3 = 3,
    Category4 = 4,
    Category5 = 5,
    Category6 = 6,
    Category7 = 7,
    Category9 = 9,
    Category10 = 10,
    Category11 = 11,
    Category12 = 12,
}
