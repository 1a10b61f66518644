/*
 * Randomly reorders a list in place with a Fisher–Yates shuffle, and can shuffle an array and then
 * cut it to a maximum length.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace X.CommLib.Miscellaneous
{
    public class ArrayUtility
    {
        public static void Shuffle<T>(IList<T> list)
        {
          
            Random rng = new Random((Guid.NewGuid()).GetHashCode()); ;
            int n = list.Count;
            while (n > 1)
            {
                n--;
                // k ranges over 0 to n, so an element may stay in its own place.
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
        public static void ShuffleAndLimit<T>(ref T[] list,int limit)
        {
            Shuffle<T>(list);
            if (list.Length > limit)
            {
                // Resize replaces the caller's array through ref. A negative limit makes
                // Array.Resize throw.
                Array.Resize<T>(ref list, limit);
            }
        }
    }
}
