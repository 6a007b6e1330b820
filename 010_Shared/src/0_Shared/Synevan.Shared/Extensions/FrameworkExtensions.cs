/*
 * Small extension helpers: building a HashSet from any sequence, fetching one attribute of a given
 * type from a field, and flattening an exception and all its inner exceptions into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Synevan.Shared.Extensions
{
    public static class FrameworkExtensions
    {
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> me)
        {
            return new HashSet<T>(me);
        }

        public static T GetCustomAttribute<T>(this FieldInfo f)
        {
            // SingleOrDefault throws if the field carries more than one attribute of type T, and
            // passing false skips inherited attributes.
            var attr = f.GetCustomAttributes(false).SingleOrDefault(i => i is T);
            return attr == null ? default(T) : (T) attr;
        }

        public static string Dump(this Exception ex)
        {
            var sb = new StringBuilder();
            // Walks the InnerException chain outermost first, writing message, type name and stack
            // trace for each.
            while (ex != null)
            {
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.GetType().FullName);
                sb.AppendLine(ex.StackTrace);
                ex = ex.InnerException;
            }
            return sb.ToString();
        }
    }
}
