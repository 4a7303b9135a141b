using System.Runtime.CompilerServices;

// Тесты ведут модели представлений диалогов без WPF
[assembly: InternalsVisibleTo("Melmebex.Tests")]
