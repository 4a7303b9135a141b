/// <summary>
/// Модель терминала операции
/// </summary>
internal enum DeviceKind
{
    Unknown
}

/// <summary>
/// Банк-эквайер операции
/// </summary>
internal enum BankKind
{
    Unknown
}
