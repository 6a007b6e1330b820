/*
 * Text encodings for values: BinaryFormatter output as Base64, int arrays as delimited strings,
 * and splitting an array into fixed-length rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Synevan.Shared.Extensions
{
  public static class SerializeExtensions
  {
    /// <summary>
    /// One formatter instance is shared by every call in the process.
    /// </summary>
    private static readonly BinaryFormatter _formater = new BinaryFormatter();
    
    public static T FromBinaryText<T>(this string me)
    {
      // A null or empty string yields default(T) without deserializing.
      if (string.IsNullOrEmpty(me)) return default(T);
      using (var s = new MemoryStream(Convert.FromBase64String(me))) {
          return (T) _formater.Deserialize(s);
      }
    }

    public static string ToBinaryText(this Object me)
    {
      if (me == null) return null;
      using (var s = new MemoryStream())
      {
        _formater.Serialize(s, me);
        return Convert.ToBase64String(s.ToArray());
      }
    }

    public static string ToDelimText(this int[] me, char delim = ' ')
    {
      return string.Join(delim.ToString(), me);
    }

    public static int[] FromDelimText(this string me, char delim = ' ')
    {
      // Every segment must parse as an int, so "1  2" with a doubled space throws FormatException.
      return me.Split(delim).Select(int.Parse).ToArray();
    }

    public static T[][] Split<T>(this T[] me, int len)
    {
      // The row count is the integer quotient, so elements left over are not copied. For example,
      // 7 items with len 3 give 2 rows and drop the seventh item. A len of 0 throws.
      var r = new T[me.Length / len][];
      for (int n = 0; n < r.Length; n++)
      {
        int start = n * len;
        var row = new T[len];
        r[n] = row;
        for (int k = 0; k < len; k++)
        {
          row[k] = me[start + k];
        }
      }
      return r;
    }
  }
}
