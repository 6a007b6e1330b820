/*
 * Strips leading dots and everything before the first tilde.
 */
using System;

namespace Synevan.Shared.Extensions
{
	public static class PropertyExtensions
	{
		public static string Trimmed(this string value)
		{
			if (string.IsNullOrEmpty(value)) {
				return value;
			}
		  // For example, "..a~~b" becomes "a~~b", then "~~b", then "b".
		  var s = value.TrimStart('.');
		  var d = s.IndexOf("~", StringComparison.Ordinal);
		  if (d >= 0) {
			  s = s.Substring(d).TrimStart('~');
		  }
		  return s;
		}
	}
}
