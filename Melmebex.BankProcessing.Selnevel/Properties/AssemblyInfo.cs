using System.Runtime.CompilerServices;

// Стенд терминала говорит тем же транспортом и кодеком BER-TLV; тесты проверяют кодек
[assembly: InternalsVisibleTo("SelnevelTerminal")]
[assembly: InternalsVisibleTo("Melmebex.Tests")]
