using System;
using System.Collections.Generic;

namespace Synevan.Numeric
{
	/// <summary>
	/// A general reaction box, will be used for box of contact, and 
	/// will be used further for bounding box and centroid of each element
	/// </summary>
	public class Box
	{
		/// <summary>
		/// Point vector coordinates of the bottom left corner
		/// </summary>
		public double[] Bot { get; set; }
		/// <summary>
		/// Point vector coordinates of the top right corner 
		/// </summary>
		public double[] Top { get; set; }
		/// <summary>
		/// Height of 2D Box, difference of the second entries
		/// </summary>
		public double Height { get { return (Top.Length > 1 ? (Top[1] - Bot[1]) : 0.0); } }
		/// <summary>
		/// Width of 2D Box, difference of the first entries
		/// </summary>
		public double Width { get { return Top[0] - Bot[0]; } }
		
		/// <summary>
		/// Centre of the box, matching the centroid for homogeneous elements
		/// </summary>
		public double[] Centre { get { return Vec.Plus(Bot, Vec.Multiply(DiagVec, 0.5), null); } }
		/// <summary>
		/// The vector going from the bottom (min) left corner to the top (max) right corner
		/// </summary>
		public double[] DiagVec { get { return Vec.Minus(Top, Bot); } }
		/// <summary>
		/// Retrieve the length of the diagonal
		/// </summary>
		public double DiagLength
		{
			get
			{
				// Example: Bot (0,0) and Top (3,4) give a diagonal of length 5.
				var vec = DiagVec;
				return Math.Sqrt(Calc.DotProduct(vec, vec));
			}
		}
		/// <summary>
		/// Gets the list of vertices
		/// </summary>
		/// <returns>vertices</returns>
		public List<double[]> Vertices
		{
			get
			{
				// Starts from Bot and doubles the list once per direction, so a box of dim d
				// yields 2^d vertices. In 2D the order is Bot, +x, +y, +x+y.
				var res = new List<double[]> { Bot };
				var dim = Bot.Length;
				for (int i = 0; i < dim; i++)
				{
					var dis = Top[i] - Bot[i];
					var add = new double[dim]; add[i] = dis;
					// The count is fixed before the pass, so vertices added in this direction are
					// not shifted again in the same pass.
					for (int j = 0, count = res.Count; j < count; j++)
						res.Add(Vec.Plus(res[j].CopyTo(new double[dim]), add));
				}
				return res;
			}
		}
		/// <summary>
		/// Instantiate a new box, with a positive dimension provided (matching 
		/// the boundary element when used for broadphase search of its contact 
		/// facets), else must provide the boundary points
		/// </summary>
		/// <param name="dim">positive dimension</param>
		/// <param name="bot">point1</param>
		/// <param name="top">point2</param>
		public Box(int dim = -1, double[] bot = null, double[] top = null)
		{
			// A non-negative dim builds an empty box with Bot at double.MaxValue and Top at
			// double.MinValue. The first Union then takes the united point or box as it is. Until
			// then Width and Height are negative.
			if (dim >= 0)
			{
				Bot = new double[dim]; Vec.Init(Bot, Double.MaxValue);
				Top = new double[dim]; Vec.Init(Top, Double.MinValue);
			}
			else
			{
				// Otherwise the given arrays are held by reference, not copied, and both should
				// have the same length.
				Bot = bot;
				Top = top;
			}
		}
		/// <summary>
		/// Compare object by value
		/// </summary>
		public bool EqualsTo(object item)
		{
			// Types must match exactly, so a subclass instance never equals a plain Box. Corners
			// must agree within 1e-12.
			if (item == null || GetType() != item.GetType()) return false;

			var box = (Box)item;
			// comparison as per grid tolerance 
			return Vec.Equal(Bot, box.Bot, 0.000000000001) && Vec.Equal(Top, box.Top, 0.000000000001);
		}
		/// <summary>
		/// Dodgy size of the box 
		/// </summary>
		/// <param name="k">coordinate direction</param>
		/// <returns>size</returns>
		public double Size(int k)
		{
			return Top[k] - Bot[k];
		}
		/// <summary>
		/// Creates a deep copy of this box
		/// </summary>
		/// <returns>the cloned box object</returns>
		public Box Clone()
		{
			// An empty box of the same dimension, united with this one, gives new arrays holding
			// the same corners.
			var res = new Box(Bot.Length);
			res.Union(this);
			return res;
		}
		/// <summary>
		/// It resets the box object for a fresh use
		/// </summary>
		public void Reset()
		{
			// Restores the empty state of the dim constructor, ready for a fresh run of Union
			// calls.
			Vec.Init(Bot, Double.MaxValue); Vec.Init(Top, Double.MinValue);
		}
		/// <summary>
		/// To enlarge each direction of the boundary box.
		/// Typically used as a safety factor. Although, one can even use it to obtain
		/// a reduced box making the extension value negative to reduce the size
		/// </summary>
		/// <param name="ext">extension factor</param>
		public void Enlarge(double ext)
		{
			Vec.Minus(Bot, ext); Vec.Plus(Top, ext);
		}
		/// <summary>
		/// Scales the box by the specified factor on all directions
		/// </summary>
		/// <param name="factor">scale factor</param>
		public void Scale(double factor)
		{
			Vec.Multiply(Bot, factor); Vec.Multiply(Top, factor);
		}
		/// <summary>
		/// Operation for a new coordinate
		/// </summary>
		/// <param name="pnt">"xyz..."</param>
		public void Union(double[] pnt)
		{
			// Both Union overloads rely on the empty-box sentinels: a min against MaxValue and a
			// max against MinValue simply take the new value.
			Vec.Min(Bot, pnt, Bot); Vec.Max(Top, pnt, Top);
		}
		/// <summary>
		/// Operation for a new fellah box
		/// </summary>
		/// <param name="box">fraction "that" box</param>
		public void Union(Box box)
		{
			Vec.Min(Bot, box.Bot, Bot); Vec.Max(Top, box.Top, Top);
		}
		/// <summary>
		/// To determine if the box strictly contains the point (< | >)
		/// </summary>
		/// <param name="pnt">"xyz..."</param>
		/// <returns>true or false</returns>
		public bool Contains(double[] pnt)
		{
			// Account for tolerance otherwise will not find 
			// the point in the coordinates of the corners
			var dim = Bot.Length;
			for (int k = 0; k < dim; k++)
			{
				// The margin is the larger of 1e-13 and 1e-15 times |Bot[k]|, so corner points
				// count as inside. For Bot[k] = 1000 the margin is 1e-12.
				if (pnt[k] < Bot[k] - Math.Max(0.00000_000_000_01, 0.00000_000_000_000_1 * Math.Abs(Bot[k]))) return false;
				if (pnt[k] > Top[k] + Math.Max(0.00000_000_000_01, 0.00000_000_000_000_1 * Math.Abs(Bot[k]))) return false;
			}
			return true;
		}
		/// <summary>
		/// To determine if the box strictly contains (< | >) the box_2
		/// </summary>
		/// <param name="box">fraction "xyz..."</param>
		/// <returns>true or false</returns>
		public bool Contains(Box box)
		{
			// Account for tolerance otherwise will not find 
			// the point in the coordinates of the corners
			var dim = Bot.Length;
			for (int k = 0; k < dim; k++)
			{
				if (box.Bot[k] < Bot[k] - Math.Max(0.00000_000_000_01, 0.00000_000_000_000_1 * Math.Abs(Bot[k]))) return false;
				if (box.Top[k] > Top[k] + Math.Max(0.00000_000_000_01, 0.00000_000_000_000_1 * Math.Abs(Bot[k]))) return false;
			}
			return true;
		}
		/// <summary>
		/// To determine if the 2 boxes strictly overlap (< | >) each other
		/// </summary>
		/// <param name="box">fraction "that" box</param>
		/// <returns>true or false</returns>
		public bool Overlaps(Box box)
		{
			var dim = Bot.Length;
			for (int k = 0; k < dim; k++)
			{
				// Only a gap fails the test, so boxes that merely touch on a face or corner count
				// as overlapping.
				if (box.Top[k] < Bot[k]) return false;
				if (box.Bot[k] > Top[k]) return false;
			}
			return true;
		}
	}
}
