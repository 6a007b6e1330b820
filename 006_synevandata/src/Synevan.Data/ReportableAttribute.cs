/*
 * Marks a property as included in or left out of reports through Include; one per property.
 */
using System;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ReportableAttribute : Attribute
    {
        public bool Include { get; set; }

        public ReportableAttribute(bool include)
        {
            Include = include;
        }
    }
}
