using System;
using System.Linq;

namespace Synevan.Numeric
{
	public class Gradient : ICloneable
	{
		/// <summary>
		/// Point where the gradient was obtained
		/// </summary>
		public double[] Ref { get; private set; }
		/// <summary>
		/// Gradient vector of a type 
		/// </summary>
		public double[] Grad { get; private set; }
		/// <summary>
		/// Gradient constructor
		/// </summary>
		/// <param name="Ref">point reference</param>
		/// <param name="Grad">slope of the function</param>
		public Gradient(double[] Ref, double[] Grad)
		{
			this.Ref = Ref.CopyTo(new double[Ref.Length]);
			this.Grad = Grad.CopyTo(new double[Grad.Length]);
		}
		/// <summary>
		/// To scale the gradient with different value and position magnitude factor
		/// </summary>
		/// <param name="valFct">value factor</param>
		/// <param name="posFct">position factor</param>
		/// <returns>scaled gradient</returns>
		public Gradient Scale(double valFct, double posFct)
		{
			// Scales in place and returns this. Positions grow by posFct and values by valFct, so
			// the slope grows by valFct / posFct: for 10 and 2 it grows fivefold. posFct must not
			// be zero.
			Vec.Multiply(Ref, posFct);
			Vec.Multiply(Grad, valFct / posFct);
			return this;
		}
		/// <summary>
		/// Gets the maximum value of the function enclosed in the 
		/// box with a linear upper  bound given by this gradient
		/// </summary>
		/// <param name="value">value at reference</param>
		/// <param name="box">domain descritized as a box</param>
		/// <returns>maximum value</returns>
		public double MaxValue(double value, Box box)
		{
			double[] dum;
			// A linear bound peaks at a corner of the box, so checking the 2^d vertices is enough.
			// Without a box, the value at Ref is returned.
			return box != null
				? (box.Vertices.Select(v => value + Calc.DotProduct(Vec.Minus(v, Ref, dum = new double[box.Bot.Length]), Grad)).ToArray()).Max()
				: value;
		}

		public override bool Equals(object obj)
		{
			var grad = obj as Gradient;
			if (grad == null) return false;
			return Vec.Equal(Ref, grad.Ref, 1e-12) && Vec.Equal(Grad, grad.Grad, 1e-12);
		}
		public override int GetHashCode()
		{
			// Only the lengths are hashed, so gradients equal within the 1e-12 tolerance of Equals
			// still share a hash.
			return (Ref.Length.GetHashCode()) * 397 ^ (Grad.Length.GetHashCode());
		}
		public object Clone()
		{
			return new Gradient(this.Ref, this.Grad);
		}
	}
}
