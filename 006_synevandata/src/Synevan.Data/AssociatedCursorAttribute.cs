/*
 * Names the cursor linked to a field; at most one may be applied per field.
 */
using System;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class AssociatedCursorAttribute : Attribute
    {
        public string CursorName { get; set; }

        public AssociatedCursorAttribute(string cursorName)
        {
            CursorName = cursorName;
        }
    }
}
