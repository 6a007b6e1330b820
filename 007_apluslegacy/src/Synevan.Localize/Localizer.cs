/*
 * Pads a string on the right to width n through the PaddRight string extension.
 */
using System.Resources;

namespace Synevan.Localize
{
	public static class Localizer
	{
        public static string PaddRight(string s, int n)
		{
			return s.PaddRight(n);
		}
	}
}
