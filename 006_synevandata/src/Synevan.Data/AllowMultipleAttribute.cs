/*
 * Holds one boolean, Allow, for a class; at most one may be applied per class.
 */
using System;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AllowMultipleAttribute : Attribute
    {
        public bool Allow { get; set; }

        public AllowMultipleAttribute(bool allow)
        {
            Allow = allow;
        }
    }
}
