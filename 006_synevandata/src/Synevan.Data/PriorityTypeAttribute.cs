/*
 * Orders types by priorities declared through attributes. A class that carries
 * PriorityTypeAttribute(P), directly or through a base class, ranks after any type derived from P.
 * TypeComparer collects these attributes along the base chain of each type and checks each side in
 * turn.
 */
using System;
using System.Collections.Generic;
using Synevan.Common.Extensions;
using System.Linq;

namespace Synevan.Data
{
    /// <summary>
    /// Marks a priority type
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PriorityTypeAttribute : Attribute
    {
        public Type PriorityType;

        public PriorityTypeAttribute(Type type)
        {
            PriorityType = type;
        }
    }

    public class TypeComparer : IComparer<Type>
    {
        /// <summary>
        /// Returns -1 if thisType is a higher priority object than otherType, or neither
        /// </summary>
        public int Compare(Type thisType, Type otherType)
        {
            if (thisType == otherType) return 0;
            var thisPriorityAttributes = new HashSet<Object>();
            var otherPriorityAttributes = new HashSet<Object>();

            // Collects priority types declared anywhere on otherType's base chain. If thisType
            // derives from one of them, thisType sorts first.
            var t = otherType;
            while (t != null)
            {
                var priorityAttributes = t.GetCustomAttributes(typeof(PriorityTypeAttribute), true);
                thisPriorityAttributes.UnionWith(priorityAttributes);
                t = t.BaseType;
            }

            if (thisPriorityAttributes.Any(a => thisType.IsDerivedFrom((a as PriorityTypeAttribute).PriorityType))) return -1;

            t = thisType;

            while (t != null)
            {
                var priorityAttributes = t.GetCustomAttributes(typeof(PriorityTypeAttribute), true);
                otherPriorityAttributes.UnionWith(priorityAttributes);
                t = t.BaseType;
            }

            // Mirror check on thisType's chain. For example, if B carries PriorityType(A) and C
            // derives from A, Compare(C, B) is -1 and Compare(B, C) is 1.
            if (otherPriorityAttributes.Any(a => otherType.IsDerivedFrom((a as PriorityTypeAttribute).PriorityType))) return 1;

            return -1;
        }
    }
}
