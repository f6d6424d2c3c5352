/*
 * Small collection, dictionary, string and byte-array helpers used by the other helpers, including
 * the discount lookups in Factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  internal static class EnumerableExtensions
  {
    /// <summary>
    /// Splits the first maxLen bytes at each delimiter and drops the delimiters. Consecutive
    /// delimiters yield empty arrays, and a trailing delimiter adds none. Example: {1,2,0,3,4} with
    /// maxLen 5 and delimiter 0 gives {1,2} then {3,4}. maxLen must not exceed source.Length, or
    /// Array.Copy throws.
    /// </summary>
    public static IList<byte[]> SplitBy(this byte[] source, int maxLen, byte delimiter)
    {
      var startIndex = 0;
      var result = new List<byte[]>();

      while (startIndex < maxLen)
      {
        var nextSeparator = Array.IndexOf(source, delimiter, startIndex);
        var lastByteIndex = nextSeparator >= 0 ? Math.Min(maxLen, nextSeparator) : maxLen;
        if (lastByteIndex < 0) lastByteIndex = source.Length;
        var splitted = new byte[lastByteIndex - startIndex];
        Array.Copy(source, startIndex, splitted, 0, lastByteIndex - startIndex);
        result.Add(splitted);
        startIndex = lastByteIndex + 1;
      }

      return result;
    }

    /// <summary>
    /// Returns default(TValue) for a missing key, so a decimal lookup yields 0.
    /// </summary>
    public static TValue GetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dic, TKey key)
    {
      if (!dic.TryGetValue(key, out var value))
        return default(TValue);
      return value;
    }

    public static byte[] ToNullTerminatedByteArray(this string source, Encoding encoding) => encoding.GetBytes(source).Concat(new byte[] { 0 }).ToArray();

    /// <summary>
    /// Replaces only the first occurrence and does nothing if oldValue is absent.
    /// </summary>
    public static void Replace<T>(this IList<T> source, T oldValue, T newValue)
    {
      if (source == null)
      {
        throw new ArgumentNullException(nameof(source));
      }

      var index = source.IndexOf(oldValue);
      if (index != -1)
      {
        source[index] = newValue;
      }
    }
  }
}
