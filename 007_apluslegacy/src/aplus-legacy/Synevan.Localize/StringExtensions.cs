/*
 * Right-pads a string, cutting the width by half the extra bytes the string takes in UTF-8.
 */
using System;
using System.Text;

namespace Synevan.Localize
{
	public static class StringExtensions
	{
		public static string PaddRight(this string s, int n)
		{
			// For example, "ää" is 4 bytes and 2 chars, giving (4-2)/2=1, so n=10 pads to 9.
			int extraBytesInUTF8Encoding = (Encoding.UTF8.GetByteCount(s) - s.Length) / 2;
			return s.PadRight(Math.Max(0, n - extraBytesInUTF8Encoding));
		}
	}
}
