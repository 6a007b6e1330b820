using System;
using System.Collections.Generic;
using Synevan.Data;
using Synevan.Numeric;
using Telmeza.Fem;
using Telmeza.Extensions;
using Synevan.Parameters;

namespace Synevan.Analysis.G2 {

	public static partial class G2FElementStatic {

		#region SolidOperators

		/// <summary>
		/// Forms the block of the solid equilibrium matrix B(u,σ) that couples displacement node <paramref name="nodVel"/>
		/// to stress node <paramref name="nodSts"/> - analytical (linear displacements, exact integration).
		/// Rows are displacement components, columns stress components; dfm gives the displacement
		/// component and derivative direction of each stress component (-1: out-of-plane component).
		/// </summary>
		/// <param name="weighted">if true the block is weighted by the integral of the stress node shape function,
		/// otherwise the full element integral is given to the stress node</param>
		public static double[,] FormBSolidAnl(this G2FElement elt, EDimensionality prbSts, EFECode eltKod,
											  int n, int nodSts, int nodVel, double[][] vtxCrd, double[,] B,
											  Dictionary<EFEDof, int> dofSts, int[,] dfm, bool scale, bool setNil, bool weighted) {

			double vol = elt.Smp.Sze;
			// Linear shape functions have constant derivatives, so psi holds one value per
			// direction for the whole element.
			double[] psi = Lagrange.DrvSmpSingleAnl(new double[n], n, nodVel, vtxCrd, vol, scale);
			// A constant strain element has a single stress node.
			int numSts = eltKod == EFECode.ConstStrain ? 1 : CountNodes(elt, EFEDofType.e, n);
			bool axisym = prbSts == EDimensionality.Axisym;

			// fraction of the element integral (radius weighted in axisymmetry) belonging to the stress node
			double grd = 0, hop = 0;
			// Unweighted, each vertex gives 1/(n+1). In a plane triangle (n = 2) this makes grd =
			// 1; in axisymmetry grd becomes the mean |r| of the vertices.
			for (int k = 0; k <= n; k++) {
				double fct = weighted ? IntShapeLinear(n, k, nodSts, numSts, 1.0) : 1.0 / (n + 1);
				grd += axisym ? Math.Abs(vtxCrd[k][0]) * fct : fct;
			}
			// The hoop term is scaled by the element size only when scale is false, the same rule
			// as for psi.
			hop = weighted ? IntShapeLinear(n, nodVel, nodSts, numSts, scale ? 1.0 : vol) : Lagrange.IntTriAnlN(n, nodVel, 1, scale ? 1.0 : vol);

			// FillB adds into B, so without setNil the block accumulates onto the values already
			// there.
			if (setNil) {
				Dense.Init(B, 0.0);
			}

			FillB(B, psi, grd, hop, n, dofSts, dfm, axisym);

			return B;
		}

		/// <summary>
		/// Forms the block of the solid equilibrium matrix B(u,σ) of displacement node shape function
		/// (value <paramref name="shp"/>, local derivatives <paramref name="drvLcl"/>) at an integration point - numerical.
		/// The global derivatives are stored in <paramref name="R"/>; in axisymmetry the block is weighted by the radius.
		/// </summary>
		/// <param name="constant">if true the radius is taken at the element centre (one point radial integration)</param>
		public static double[,] FormBSolidNum(this G2FElement elt, EDimensionality prbSts, double shp, double[] drvLcl,
											  double[] R, double[,] T, double[,] B, Dictionary<EFEDof, int> dofSts,
											  int[,] dfm, double[] pntCrd, bool setNil, bool constant) {

			int n = drvLcl.Length;
			bool axisym = prbSts == EDimensionality.Axisym;

			R = Dense.MatMul(T, drvLcl, ref R, 0, -1, false);

			// In axisymmetry the derivatives are weighted by the radius at the point, or at the
			// element centre when constant is set.
			double rad = axisym ? Math.Abs((constant ? elt.Smp.Cnt : pntCrd)[0]) : 1.0;

			if (setNil) {
				Dense.Init(B, 0.0);
			}

			// shp is passed as the hoop value, while the derivatives carry the radius.
			FillB(B, R, rad, shp, n, dofSts, dfm, axisym);

			return B;
		}

		/// <summary>
		/// Forms the pore pressure coupling vector P(u,p) of displacement node <paramref name="nodVel"/> and
		/// pore pressure node <paramref name="nodPwp"/> - analytical (linear displacements, exact integration).
		/// </summary>
		public static double[] FormPSolidAnl(this G2FElement elt, EDimensionality prbSts, EFECode eltKod,
											 int n, int nodPwp, int nodVel, double[][] vtxCrd, double sze, double[] R, bool scale) {

			double[] psi = Lagrange.DrvSmpSingleAnl(new double[n], n, nodVel, vtxCrd, sze, scale);
			// A constant strain element counts its pore pressure nodes as its stress nodes.
			int numPwp = eltKod == EFECode.ConstStrain ? CountNodes(elt, EFEDofType.e, n) : CountNodes(elt, EFEDofType.w, n);
			bool axisym = prbSts == EDimensionality.Axisym;

			double grd = 0;
			for (int k = 0; k <= n; k++) {
				double fct = IntShapeLinear(n, k, nodPwp, numPwp, 1.0);
				grd += axisym ? Math.Abs(vtxCrd[k][0]) * fct : fct;
			}

			// R is reused only when it has n entries; otherwise a new array is returned, so
			// callers must use the return value.
			if (R == null || R.Length != n) {
				R = new double[n];
			}

			for (int a = 0; a < n; a++) {
				R[a] = psi[a] * grd;
			}

			// hoop term of the pore pressure in axisymmetry: N(p)·N(u)/r·r
			if (axisym) {
				// Only the radial component (index 0) gets the hoop term, because the radius
				// cancels in N(p)·N(u)/r·r.
				R[0] += IntShapeLinear(n, nodVel, nodPwp, numPwp, scale ? 1.0 : sze);
			}

			return R;
		}

		/// <summary>
		/// Forms the pore pressure coupling vector P(u,p) of the displacement node shape function at an integration point - numerical.
		/// </summary>
		public static double[] FormPSolidNum(EDimensionality prbSts, double shp, double[] drvLcl, double[] R, double[,] T, double[] pntCrd) {

			bool axisym = prbSts == EDimensionality.Axisym;

			R = Dense.MatMul(T, drvLcl, ref R, 0, -1, false);

			if (axisym) {
				double rad = Math.Abs(pntCrd[0]);
				for (int a = 0; a < R.Length; a++) {
					R[a] *= rad;
				}
				// Per point this gives r·∂N/∂x in each direction, plus N in the radial one.
				R[0] += shp;
			}

			return R;
		}

		#endregion

		#region SolidLoads

		/// <summary>
		/// Forms one point of the gravity and body load vector (RBE) of a solid element - analytical
		/// </summary>
		public static void FormRSolidAnlGravity(this G2FElement elt, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE,
												ELoadCategory category, int pos, G2FEM fem, SynevanParameters info, int n, EFEType femTyp, int nodVel,
												EFECode eltKod, Dictionary<ELoadOption, double[]> bodyLoad, Dictionary<ELoadOption, ELoadUnits> bodyUnits,
												double[] stg, double safFxd, double safMlt, double safWgh) {

			double[] pntAre = FElement.Are[femTyp][EFEDofType.u][nodVel];
			double[] pnt = Lagrange.GetGlobalCrd(elt.Crd, pntAre);
			double vol = elt.Smp.Sze;

			// integral of the displacement node shape function (radius weighted in axisymmetry)
			double intN = 0;
			if (fem.Info.Dimensionality == EDimensionality.Axisym) {
				// Constant strain takes the centre radius. Otherwise the radius is interpolated
				// linearly from the vertices, giving Σ |r_k|·∫ N_nodVel N_k.
				if (eltKod == EFECode.ConstStrain) {
					intN = Lagrange.IntTriAnlN(n, nodVel, 1, vol) * Math.Abs(elt.Smp.Cnt[0]);
				}
				else {
					for (int k = 0; k <= n; k++) {
						intN += Math.Abs(elt.Crd[k][0]) * Lagrange.IntTriAnlNxN(n, nodVel, 1, k, 1, vol);
					}
				}
			}
			else {
				intN = Lagrange.IntTriAnlN(n, nodVel, 1, vol);
			}

			AddSolidGravity(elt, RBE, category, pos, fem, n, pntAre, pnt, intN, bodyLoad, bodyUnits, stg, safFxd, safMlt, safWgh);
		}

		/// <summary>
		/// Forms one integration point of the gravity and body load vector (RBE) of a solid element - numerical.
		/// <paramref name="dWS"/> is the integration weight times the displacement node shape function (and the radius in axisymmetry).
		/// </summary>
		public static void FormRSolidNumGravity(this G2FElement elt, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE,
												ELoadCategory category, int pos, G2FEM fem, SynevanParameters info, double[] pntCrd, double[] pntAre,
												double dWS, Dictionary<ELoadOption, double[]> bodyLoad, Dictionary<ELoadOption, ELoadUnits> bodyUnits,
												double[] stg, double safFxd, double safMlt, double safWgh) {

			AddSolidGravity(elt, RBE, category, pos, fem, fem.Mesh.Dim, pntAre, pntCrd, dWS, bodyLoad, bodyUnits, stg, safFxd, safMlt, safWgh);
		}

		/// <summary>
		/// Forms one integration point of the static pore-pressure vector (RBE) of a solid element - numerical.
		/// The pore pressure gradient is evaluated at the integration point <paramref name="pntAre"/> with the
		/// inverse Jacobian <paramref name="T"/>; <paramref name="nodAre"/> locates the displacement node of the row.
		/// </summary>
		public static void FormRSolidNumPorePressure(this G2FElement elt, Dictionary<int, double> RBE, int pos, G2FEM fem, SynevanParameters info,
													 double[] pntAre, double dWS, double[] nodAre, double[,] T, double[] spwp, double safWgh) {

			int n = fem.Mesh.Dim;

			double[][] psi = elt.GetVarDrv(spwp, n, fem, EFEType.Solid, EFEDofType.w, EFEDofType.w, T, -1, null, pntAre, null, false);

			// Without a pore pressure gradient the point adds nothing.
			if (psi == null) {
				return;
			}

			// The load is minus the pressure gradient times the weight dWS.
			double[] RBE1 = Vec.Multiply(psi[0], -dWS, new double[n]);

			RBE.Add(RBE1, pos, 1.0E-16, false, Tables.SclFct["Stress"] * safWgh);
		}

		#endregion

		#region SolidHelpers

		/// <summary>
		/// Adds self weight and body loads of the element material at a point, times the integral <paramref name="intN"/>.
		/// The saturation is taken from the solid pore nodes, as the equilibrium does.
		/// Nominal body loads are factors of the self weight, other units are loads per volume.
		/// </summary>
		private static void AddSolidGravity(G2FElement elt, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE,
											ELoadCategory category, int pos, G2FEM fem, int n, double[] pntAre, double[] pnt,
											double intN, Dictionary<ELoadOption, double[]> bodyLoad, Dictionary<ELoadOption, ELoadUnits> bodyUnits,
											double[] stg, double safFxd, double safMlt, double safWgh) {

			// Elements without a material get no gravity or body load.
			if (elt.Mat == null) {
				return;
			}

			double S = 0;
			if (stg != null) {
				double[] sat = elt.GetVarValue(stg, n, fem, EFEType.Solid, EFEDofType.w, EFEDofType.w, -1, null, pntAre, null, null, EElementFamily.Lagrange, 1);
				// Saturation is clamped to [0, 1]. Without a value, or without stg, the weight is
				// taken at S = 0.
				S = sat != null ? Math.Max(0, Math.Min(1, sat[0])) : 0;
			}

			double wgt = elt.Mat.GetWeight(S, pnt);

			// gravity acts against y, its reversal (the pore pressure load) is kept under the other option
			ELoadOption optGravity = category == ELoadCategory.Undrained ? ELoadOption.PorewaterBodyLoad : ELoadOption.NonPorewaterBodyLoad;

			// Gravity goes only to the second component (pos + 1), with a negative sign.
			RBE[ELoadType.Gravity][optGravity].Add(-wgt * intN * safWgh, pos + 1);

			foreach (var opt in new[] { ELoadOption.PorewaterBodyLoad, ELoadOption.NonPorewaterBodyLoad }) {
				if (!bodyLoad.ContainsKey(opt)) {
					continue;
				}
				// Nominal loads are multiples of the unit weight, and other units are scaled by
				// the Gamma factor. bodyUnits must hold every option present in bodyLoad, and each
				// load array needs n entries.
				double unt = bodyUnits[opt] == ELoadUnits.Nominal ? wgt : Tables.SclFct["Gamma"];
				// Porewater body loads take safFxd; other body loads take safMlt.
				double saf = opt == ELoadOption.PorewaterBodyLoad ? safFxd : safMlt;
				for (int k = 0; k < n; k++) {
					if (bodyLoad[opt][k] != 0) {
						RBE[ELoadType.Body][opt].Add(bodyLoad[opt][k] * unt * intN * saf, pos + k);
					}
				}
			}
		}

		/// <summary>
		/// Fills a B block from the global derivatives <paramref name="drv"/> (times <paramref name="grd"/>) and
		/// the out-of-plane (hoop) value <paramref name="hop"/>.
		/// </summary>
		private static void FillB(double[,] B, double[] drv, double grd, double hop, int n, Dictionary<EFEDof, int> dofSts, int[,] dfm, bool axisym) {

			// Components beyond the stress dofs, the B columns or the dfm rows are ignored.
			int numCmp = Math.Min(Math.Min(dofSts.Count, B.GetLength(1)), dfm.GetLength(0));

			for (int i = 0; i < numCmp; i++) {
				int a = dfm[i, 0];
				int b = dfm[i, 1];
				if (a >= 0 && b >= 0) {
					B[a, i] += drv[b] * grd;
					// A shear component (a ≠ b) fills both displacement rows, while a normal
					// component is added once.
					if (a != b) {
						B[b, i] += drv[a] * grd;
					}
				}
				else if (axisym && i == n) {
					// Components with a negative dfm entry contribute only in axisymmetry and only
					// at index n, where the hoop value goes to the radial row.
					B[0, i] += hop;
				}
			}
		}

		/// <summary>
		/// Number of nodes of a dof type of the element (linear simplex if the element has none)
		/// </summary>
		private static int CountNodes(G2FElement elt, EFEDofType dofTyp, int n) {
			// Elements without nodes of this type fall back to the n+1 vertices of a linear
			// simplex.
			return elt.Nod.ContainsKey(dofTyp) ? elt.Nod[dofTyp].Length : n + 1;
		}

		/// <summary>
		/// Integral over the element of the product of linear shape function <paramref name="nodLin"/> and the shape
		/// function of node <paramref name="nod"/> of a field with <paramref name="numNod"/> nodes (constant for one node).
		/// </summary>
		private static double IntShapeLinear(int n, int nodLin, int nod, int numNod, double factor) {
			if (numNod <= 1) {
				return Lagrange.IntTriAnlN(n, nodLin, 1, factor);
			}
			// A field with n+1 nodes is linear; any other count takes its order from the AreDeg
			// table.
			int ord = numNod == n + 1 ? 1 : (int)Lagrange.AreDeg[n][numNod];
			return Lagrange.IntTriAnlNxN(n, nodLin, 1, nod, ord, factor);
		}

		#endregion

	}

}
