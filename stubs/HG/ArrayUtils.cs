// Stand-in for the game's HG utility library: the array helpers the stand-in's registries use.
using System;

namespace HG
{
    public static partial class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, T value)
        {
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
        }
    }
}
