/*
 * Lets enum members be hidden, either everywhere or only for one app name. FilterEnum reads each
 * member's HiddenAttribute by reflection and returns the values that remain visible.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Synevan.Shared.Attributes
{
  /// <summary>
  /// Призначений для запобігання відображення поля анотованого enum.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
  public sealed class HiddenAttribute : Attribute
  {
    private readonly string _app;

    public HiddenAttribute(string app = null)
    {
      _app = app;
    }

    /// <summary>
    /// The non-generic overload returns boxed values, so Cast only unboxes them to T.
    /// </summary>
    public static T[] FilterEnum<T>(string app = null)
    {
      return FilterEnum(typeof(T), app).Cast<T>().ToArray();
    }

    public static object[] FilterEnum(Type type, string app = null)
    {
      return Enum.GetNames(type)
                    .Select(f => type.GetField(f))
                    .ToArray()
                    .Where(f => {
                      var h = f.GetCustomAttribute<HiddenAttribute>();
											// A member without the attribute is always kept.
											if (h == null) return true;
                      // An attribute with no app hides the member for every caller.
                      if (h._app == null) return false;
                      // An app-specific attribute hides the member only when the names match. A
                      // null app argument therefore keeps it.
                      return h._app != app;
                     })
                    .Select(f => f.GetValue(null)).ToArray();
      }
    }
}
