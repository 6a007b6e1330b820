/*
 * Tags enum fields with the application names they belong to and filters an enum's values for one
 * application.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ApplicationAttribute : Attribute
    {
        public string[] AppName { get; set; }

        public ApplicationAttribute(params string[] appName)
        {
            AppName = appName;
        }

        public override string ToString()
        {
            return AppName == null ? "NULL" : String.Join(",", AppName);
        }

        /// <summary>
        /// Keeps values whose field has no attribute, an empty name list, or the given name as an
        /// exact case-sensitive match. Values come in Enum.GetNames order, and T must be an enum
        /// type.
        /// </summary>
        public static T[] FilterEnum<T>(string app)
        {
            var type = typeof(T);
            return Enum.GetNames(type)
                .Select(f => type.GetField(f))
                .Where(f =>
                {
                    var t = f.GetCustomAttribute<ApplicationAttribute>();
                    return t == null || t.AppName.Length == 0 || t.AppName.Contains(app);
                })
                .Select(f => f.GetValue(null))
                .Cast<T>()
                .ToArray();
        }
    }
}
