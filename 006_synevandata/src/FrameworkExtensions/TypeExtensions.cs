using System;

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
            if (type == null || baseType == null)
                return false;
            return baseType.IsAssignableFrom(type);
        }
    }
}
