/*
 * Allocates ind1 rows of ind2 default elements only when called on a null array; a non-null array
 * throws. Assign the result, as in arr = arr.Initialize(2, 3).
 */
using System;

namespace WeltaDor
{
    public static class NestedArrayTools
    {
        public static T[][] Initialize<T>(this T[][] self, int ind1, int ind2)
        {
            if (self == null)
            {
                self = new T[ind1][];
                for (int i = 0; i < ind1; i++)
                {
                    self[i] = new T[ind2];
                }
            }
            else
                throw new InvalidOperationException("Please Init With Null");
            return self;
        }
    }
}
