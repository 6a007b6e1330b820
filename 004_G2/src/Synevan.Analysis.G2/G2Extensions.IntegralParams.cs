using System.Collections.Generic;
using Synevan.Data;
using Synevan.Parameters;
using Synevan.Numeric;
using System.Windows;

namespace Synevan.Analysis.G2
{
	/// <summary>
	/// Static class that contains extension methods:  G2Analysis
	/// </summary>
	public static partial class G2Extensions
	{
		#region Utility Methods

		/// <summary>
		/// Copy nodal variables for a set of variables
		/// </summary>
		static private void CopyVar(G2FENode nodTo, G2FENode nodFrom, 
			List<string[]> varSet, Dictionary<string, double[]> Var, Dictionary<string, int> varPos)
		{
			// Entry [2] names the array in Var and entry [3] the offset key in varPos. A key
			// missing from either dictionary throws.
			for (int j = 0; j < varSet.Count; j++)
			{
				double[] VAR = Var[varSet[j][2]];
				int pos = varPos[varSet[j][3]];
				// The same slot is copied between node blocks, e.g. with Str 10 and pos 2, index
				// 12.
				VAR[nodTo.Str + pos] = VAR[nodFrom.Str + pos];
			}
		}


		#endregion
		#region Internal Integral class
		/// <summary>
		/// Temporary object to hold parameters for an integral
		/// </summary>
		private class IntegralParams
		{
			public Vector vecEdg;
			public int idxBgn;
			public int idxEnd;
			public double bgnFct;
			public double endFct;
			public double vecLen;
		}
		#endregion 
	}

}
