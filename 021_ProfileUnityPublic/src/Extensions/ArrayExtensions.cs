/*
 * Treats a null array, or one with zero elements, as empty.
 */
using System;

namespace ProfileUnity.Public.Extensions
{
    public static class ArrayExtensions
    {
        public static bool IsEmpty(this Array array)
        {
            if (array == null)
                return true;
            return array.Length < 1;
        }
    }
}
