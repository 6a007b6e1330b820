using System;
using Synevan.Data;

namespace Synevan.Analysis.G2
{
	/// <summary>
	/// Class to interpret analysis settings into a finite element formulation
	/// </summary>
	public class FEInfo
	{
		/// <summary>
		/// Analysis type (e.g. FullyCrouped, Consolidation, Diffusion, etc)
		/// </summary>
		public EAnalysisType AnalysisType;
		/// <summary>
		/// Element code given to each analysis
		/// </summary>
		public EFECode ElementCode;
		/// <summary>
		/// Element family of the element (default: Standard)
		/// </summary>
		public EElementFamily ElementFamily;
		/// <summary>
		/// Dimensionality of the problem: Axisymmetric, Planar, 3D
		/// </summary>
		public EDimensionality Dimensionality;
		/// <summary>
		/// Discontinuities loaded?
		/// </summary>
		public bool Discontinuities;
		/// <summary>
		/// Order of the kinematic interpolation functions
		/// </summary>
		public int KinematicInterpolation;
		/// <summary>
		/// Order fo the static interpolation functions
		/// </summary>
		public int StaticInterpolation;
		/// <summary>
		/// Order of the geometry interpolation functions: currently default 1
		/// </summary>
		public int GeometryInterpolation;
		/// <summary>
		/// Constructor to interpret analysis settings into a finite element formulation
		/// </summary>
		/// <param name="analysis"></param>
		public FEInfo(G2Analysis analysis)
		{
			var info = analysis.Info;
			AnalysisType = analysis.Type;
			Dimensionality = analysis.Stage.Dimensionality;
			ElementCode = analysis.Element;

			#region Element Family
			// A stored ElementFamily is honoured only for GradientSmoothed; other codes take
			// Simplex for Eight and Standard otherwise. The switch below may still overwrite this.
			if (ElementCode == EFECode.GradientSmoothed && info.GetValue("ElementFamily") != null)
				ElementFamily = (EElementFamily)info.GetValue("ElementFamily");
			else
				ElementFamily = (ElementCode == EFECode.Eight) ? EElementFamily.Simplex : EElementFamily.Standard;
			#endregion

			#region Discontinuities
			// A missing Discontinuities entry counts as false; a stored value that is not a bool
			// makes the cast throw.
			Discontinuities = info.GetValue("Discontinuities") != null && (bool) info.GetValue("Discontinuities");
			#endregion

			#region Kinematic Interpolation
			// A missing InterpolationOrder gives 0. The switch replaces it for planar Six/Eight
			// (2) and for TetraFour (4).
			KinematicInterpolation = (info.GetValue("InterpolationOrder") == null) ? 0 : (int)info.GetValue("InterpolationOrder");
			// This runs after the family is chosen, so these remaps win over any stored family or
			// order.
			switch (ElementCode)
			{
				case EFECode.Six:
				case EFECode.Eight:
					if (Dimensionality == EDimensionality.Planar)
					{
						ElementCode =  EFECode.GradientSmoothed;
						ElementFamily = EElementFamily.Simplex;
						KinematicInterpolation = 2;
					}
					break;
				case EFECode.TetraFour:
					ElementCode = EFECode.GradientSmoothed;
					ElementFamily = EElementFamily.Simplex;
					KinematicInterpolation = 4;
					break;
			}
			#endregion

			#region Static Interpolation
			// One order below the kinematic one, e.g. TetraFour 4 gives 3.
			StaticInterpolation = KinematicInterpolation - 1;
			#endregion

			#region Geometry Interpolation
			GeometryInterpolation = 1;
			#endregion


		}
	}
}
