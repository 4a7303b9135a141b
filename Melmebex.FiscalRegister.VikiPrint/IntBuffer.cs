/*
 * Growable list of ints: it starts with room for 16, doubles its array when full, and ToArray
 * copies out only the filled part.
 */
using System;

internal class IntBuffer
{
    private int[] items;
    private int count;
    public int Count
    {
        get
        {
            return this.count;
        }
    }
    public int this[int index]
    {
        get
        {
            return this.items[index];
        }
    }
    public IntBuffer()
    {
        this.items = new int[16];
    }
    /// <summary>
    /// Returns the index the value was stored at.
    /// </summary>
    public int Add(int value)
    {
        if (this.count == this.items.Length)
        {
            // Doubling keeps the total copying linear in the number of adds.
            int[] array = new int[this.count * 2];
            Array.Copy(this.items, 0, array, 0, this.count);
            this.items = array;
        }
        this.items[this.count] = value;
        return this.count++;
    }
    public int[] ToArray()
    {
        int[] array = new int[this.count];
        Array.Copy(this.items, 0, array, 0, this.count);
        return array;
    }
}
