internal static class pnjim
{
    /// <summary>
    /// Время ожидания ответа на проверку кода маркировки, с
    /// </summary>
    public static int cwwza(int index)
    {
        switch (index)
        {
            case 29:
                return 30;
            default:
                throw new System.ArgumentOutOfRangeException(nameof(index));
        }
    }
}
