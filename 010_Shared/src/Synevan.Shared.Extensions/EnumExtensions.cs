using System;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Shared.Extensions
{
    /// <summary>
    /// Extension methods for enum types
    /// </summary>
    public static class EnumExtensions
    {
    /// <summary>
    /// Adds flag to an enum value.
    /// </summary>
    /// <typeparam name="T">The type of the enum.</typeparam>
    /// <param name="me">The enum.</param>
    /// <param name="it">The new flag.</param>
    /// <returns>new enum value</returns>
    public static T AddFlag<T> (this T me, T it) where T : struct
    {
      // The struct constraint admits any value type, so the enum check can only happen at run
      // time.
      if  ( !typeof(T).IsEnum ) throw new NotSupportedException("Only enum is allowed");
      dynamic m = me;
      dynamic o = it;
      // dynamic binds the bitwise operator to the real enum at run time, since a generic T has no
      // | operator.
      return m | o;
    }

    /// <summary>
    /// Removes flag from enum value.
    /// </summary>
    /// <typeparam name="T">The type of the enum.</typeparam>
    /// <param name="me">The me.</param>
    /// <param name="it">The it.</param>
    public static T RemoveFlag<T>(this T me, T it) where T : struct
    {
      if (!typeof(T).IsEnum) throw new NotSupportedException("Only enum is allowed");
      dynamic m = me;
      dynamic o = it;
      // Clears only the bits of it, so 0b0110 with 0b0010 removed gives 0b0100.
      return m & ~o;
    }

    public static bool IsSet<T>(this T me, T it) where T: struct
    {
      if (!typeof(T).IsEnum) throw new NotSupportedException("Only enum is allowed");
      dynamic m = me;
      // True when every bit of it is set in me, and a zero flag always gives true.
      return m.HasFlag(it);
    }

    public static bool IsSet<T>(this IEnumerable<T> me, T it) where T: struct
    {
      if (!typeof(T).IsEnum) throw new NotSupportedException("Only enum is allowed");
      // True when any element holds every bit of it, and false for an empty sequence.
      return me.Any(m => { dynamic d = m; return d.HasFlag(it);});
    }
  }
}
