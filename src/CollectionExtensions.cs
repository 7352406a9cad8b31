/*
 * Extension helpers: an in-place random shuffle for lists and a sum of bytes over a range of an
 * array.
 */
using System;
using System.Collections.Generic;

internal static class CollectionExtensions
{
    private static Random rng = new Random();

    /// <summary>
    /// Walks n down from the end and swaps each slot with a random index at or below it. With three
    /// items, index 2 swaps with one of 0..2, then index 1 with 0..1. Returns the same list.
    /// </summary>
    public static List<T> Shuffle<T>(this List<T> list)
    {
        int n = list.Count;
        while (n > 1)
        {
            n--;

            int k = rng.Next(n + 1);
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
        return list;
    }

    public static int SumBytes(this byte[] array, int offset, int length)
    {
        // The end is exclusive: offset 2 with length 3 sums indices 2, 3 and 4, and needs an array
        // length of at least 5.
        int end = offset + length;
        if (end > array.Length)
            throw new ArgumentOutOfRangeException(nameof(length), $"length ({end}) reaches outside of the array (array length - {array.Length})");

        int sum = 0;
        for (int i = offset; i < end; i++)
        {
            sum += array[i];
        }
        return sum;
    }
}
