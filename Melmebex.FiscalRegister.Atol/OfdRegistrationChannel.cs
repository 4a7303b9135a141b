/// <summary>
/// Канал обмена с ОФД, указываемый при регистрации ККТ
/// </summary>
internal enum OfdRegistrationChannel
{
    Ethernet
}
