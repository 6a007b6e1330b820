using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Synevan.Shapes;

namespace WelviRel.GUI
{
	/// <summary>
	///  Points typed or pasted as text, one "x,y" a line, parsed into nodes.
	/// </summary>
	public class XYData
	{
		private static readonly char[] Separators = { ',', ';', '\t', ' ' };

		/// <summary>
		///  Gets the parsed points, in the order of the lines.
		/// </summary>
		public List<Node> Points { get; } = new List<Node>();

		/// <summary>
		///  Parses one point a line: x and y separated by a comma, semicolon, tab or blanks, with '.' as the
		///  decimal point (invariant culture). Blank lines are skipped. On success <paramref name="badLine"/> is -1;
		///  otherwise it is the zero-based index of the first line that is no point, and <paramref name="data"/> is null.
		/// </summary>
		public static bool TryParse(string text, out XYData data, out int badLine)
		{
			data = new XYData();
			// Split on "\r\n" before "\n" and "\r" so a CRLF counts as one break; otherwise line
			// indexes after it would be off. Null text yields one blank line, so it parses as
			// success with no points.
			string[] lines = (text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

			// badLine doubles as the loop index, so on failure it already holds the offending
			// line.
			for (badLine = 0; badLine < lines.Length; badLine++)
			{
				if (string.IsNullOrWhiteSpace(lines[badLine]))
					continue;

				Point point;
				if (!TryParsePoint(lines[badLine], out point))
				{
					data = null;
					return false;
				}
				data.Points.Add(new Node(point));
			}

			badLine = -1;
			return true;
		}

		/// <summary>
		///  Parses "x,y" (or x;y, x&lt;tab&gt;y, x y) into a point with finite coordinates.
		/// </summary>
		public static bool TryParsePoint(string line, out Point point)
		{
			point = new Point();
			// RemoveEmptyEntries lets runs of separators act as one, so "1, 2" and "1  2" give two
			// parts.
			string[] parts = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
			double x, y;

			// "NaN" and "Infinity" parse in the invariant culture, so they are rejected here to
			// keep points finite.
			if (parts.Length != 2
				|| !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
				|| !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
				|| double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
				return false;

			point = new Point(x, y);
			return true;
		}
	}
}
