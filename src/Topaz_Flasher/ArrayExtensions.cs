using System;

namespace Topaz_Flasher
{
  static class ArrayExtensions
  {
    /// <summary>
    /// Returns a copy of length elements of data, starting at index.
    /// </summary>
    public static T[] SubArray<T>(this T[] data, int index, int length)
    {
      T[] result = new T[length];
      Array.Copy(data, index, result, 0, length);
      return result;
    }
  }
}
