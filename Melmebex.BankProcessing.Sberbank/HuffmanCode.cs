/// <summary>
/// Код Хаффмана
/// </summary>
struct HuffmanCode
{
    /// <summary>
    /// Inflater's own code sets only Bits before passing the array on.
    /// </summary>
    public int Symbol;

    /// <summary>
    /// Длина кода
    /// </summary>
    public int Bits;
};
