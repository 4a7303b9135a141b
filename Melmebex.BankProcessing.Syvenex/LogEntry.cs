/// <summary>
/// Вид сообщения терминала
/// </summary>
internal enum LogEntry
{
    /// <summary>Текст экрана терминала</summary>
    Display
}

/// <summary>
/// Обработчик сообщения терминала во время операции
/// </summary>
internal delegate void MessageHandler(LogEntry entry, string text);
