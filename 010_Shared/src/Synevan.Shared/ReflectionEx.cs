using System;
using System.Reflection;

namespace Synevan.Shared
{
	/// <summary>
	/// Reflection helpers: read and write a property given by name.
	/// </summary>
	public static class ReflectionEx
	{
		public static void SetStaticPropertyValue(Type type, string propertyName, object value)
		{
			// A missing property is silently ignored.
			var property = type.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (property != null)
				property.SetValue(null, value, null);
		}

		public static T GetPropertyValue<T>(this object me, string propertyName)
		{
			var property = me.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// A missing property gives default(T). A value of another type throws on the cast.
			return property == null ? default(T) : (T)property.GetValue(me, null);
		}

		public static void SetPropertyValue(this object me, string propertyName, object value)
		{
			var property = me.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (property != null)
				property.SetValue(me, value, null);
		}
	}
}
