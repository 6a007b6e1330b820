/*
 * Names the tool linked to a class; at most one may be applied per class.
 */
using System;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AssociatedToolAttribute : Attribute
    {
        public string ToolName { get; set; }

        public AssociatedToolAttribute(string tool)
        {
            ToolName = tool;
        }
    }
}
