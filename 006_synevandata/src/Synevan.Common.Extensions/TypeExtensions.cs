using System;
using System.Linq;
using System.Reflection;
using Synevan.Shared.Attributes;

namespace Synevan.Common.Extensions
{
    /// <summary>
    /// Extensions on <see cref="Type"/>.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Returns true when the type is the given base type, derives from it or implements it.
        /// </summary>
        /// <param name="type">The type to test.</param>
        /// <param name="baseType">The class or interface looked for.</param>
        public static bool IsDerivedFrom(this Type type, Type baseType)
        {
            // A null on either side gives false rather than an exception.
            if (type == null || baseType == null)
                return false;
            // This is also true when the two types are the same.
            return baseType.IsAssignableFrom(type);
        }

        /// <summary>
        /// Returns the field that names a value of an enumeration in the lists: the first one not [Hidden] (aliases are).
        /// </summary>
        /// <param name="type">The enumeration.</param>
        /// <param name="value">A value of it.</param>
        public static FieldInfo EnumField(this Type type, object value)
        {
            // Sorting on the flag puts fields without [Hidden] first, in declaration order,
            // because OrderBy is stable. A value matching no field, such as an undefined number,
            // makes First throw.
            return type.GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.IsDefined(typeof(HiddenAttribute), false)).First(f => f.GetValue(null).Equals(value));
        }
    }
}
