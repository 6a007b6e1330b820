/*
 * Builds per-element constitutive matrices and assembles the equilibrium operators of a 2-D finite
 * element model. FormK0 and FormSig0K0 fill a stress-space matrix and an initial stress vector
 * from material parameters, and FormK fills a diagonal kx/ky matrix scaled by a smooth weight of
 * an interpolated value. FormEquilibrium picks a routine by element type. For each element of a
 * domain and type, FormEquilibriumSolid adds into the coupling operators BE, BP and BT and the
 * load dictionary RBE, using either closed-form element routines or numerical quadrature. On the
 * quadrature path the Lagrange and Gauss caches are filled before the element loop, because the
 * loop reads shape values by point. Results accumulate in the CoordList and dictionary arguments,
 * and the Var entry Sˢe may be raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Numeric;
using Telmeza.Mesh.D2;
using Telmeza.Fem;
using Telmeza.Extensions;
using Synevan.Parameters;

namespace Synevan.Analysis.G2 {

	public static partial class G2FElementStatic {

		#region StiffnessAndLoad

		/// <summary>
		/// Writes a stress-space matrix at the slots given by dofSts and returns it scaled. With v
		/// = (1, -K0Val) over the X and Y slots, the plane-stress block is v·vᵀ; for example K0Val
		/// = 0.5 gives 1, -0.5, -0.5 and 0.25. When K0 is passed in, only the listed entries are
		/// overwritten and every other entry keeps its prior value.
		/// </summary>
		public static double[,] FormK0(this G2FElement elt,
									   int numSts,
									   EDimensionality prbSts,
									   double[] pntCrd,
									   Dictionary<EFEDof, int> dofSts,
									   double sclFct,
									   double[,] K0 = null) {

			// A matrix is allocated only when no buffer is supplied, so callers can reuse one.
			if (K0 == null) {
				K0 = new double[numSts, numSts];
			}

			object valK0 = elt.Mat.GetParameterValue("K0", pntCrd, true);

			// K0Val falls back to 1 for rigid materials, for materials without weight, or when the
			// K0 parameter is absent; otherwise the parameter must unbox to double.
			double K0Val = elt.Mat.MaterialTypeName.Name == "Rigid" || !elt.Mat.HasWeight() || valK0 == null ? 1 : (double)valK0;
			double val = 0;

			// Dimensionalities other than the three listed set no entries, so the result is just
			// the scaled input or a zero matrix.
			switch (prbSts) {

			case EDimensionality.PlaneStress:
				K0[dofSts[EFEDof.X], dofSts[EFEDof.X]] = K0[dofSts[EFEDof.xy], dofSts[EFEDof.xy]] = val = 1;
				K0[dofSts[EFEDof.X], dofSts[EFEDof.Y]] = K0[dofSts[EFEDof.Y], dofSts[EFEDof.X]] = val = -K0Val;
				K0[dofSts[EFEDof.Y], dofSts[EFEDof.Y]] = K0Val * K0Val;

				break;

			// Plane strain and axisymmetry share one pattern. The X-Y-Z block is the sum of the
			// outer products of (1, -K0Val, 0) and (0, -K0Val, 1), except that the Y-Z coupling is
			// scaled by 0.9999. The shear slot gets a small diagonal of 0.01. With K0Val = 0.5 the
			// Y diagonal is 2·0.25 = 0.5.
			case EDimensionality.PlaneStrain:
			case EDimensionality.Axisym:
				K0[dofSts[EFEDof.X], dofSts[EFEDof.X]] = K0[dofSts[EFEDof.Z], dofSts[EFEDof.Z]] = val = 1;
				K0[dofSts[EFEDof.xy], dofSts[EFEDof.xy]] = 0.01;
				K0[dofSts[EFEDof.X], dofSts[EFEDof.Y]] = K0[dofSts[EFEDof.Y], dofSts[EFEDof.X]] = val = -K0Val;
				K0[dofSts[EFEDof.Y], dofSts[EFEDof.Z]] = K0[dofSts[EFEDof.Z], dofSts[EFEDof.Y]] = val = -K0Val * 0.9999;
				K0[dofSts[EFEDof.Y], dofSts[EFEDof.Y]] = 2 * K0Val * K0Val;

				break;

			}

			// Rigid and fluid materials get the same pattern shrunk by a further 1e-6, so sclFct =
			// 2 gives a factor of 2e-6 instead of 2.
			if (elt.Mat.MaterialTypeName.Name != "Rigid" && elt.Mat.MaterialTypeName.Name != "Fluid") {
				return K0.Multiply(sclFct);
			}

			return K0.Multiply(sclFct * 1e-6);

		}

		//----------------------------------------------------------------------

		public static void FormSig0K0(this G2FElement elt,
									  EDimensionality prbSts,
									  int strSts,
									  double[] pntCrd,
									  Dictionary<EFEDof, int> dofSts,
									  double[] Sig0) {

			// Writes the K0Sig0 parameter, or 0 when it is absent, into Sig0 at the X slot, plus
			// the Z slot for plane strain and axisymmetry. The write is offset by strSts so
			// several points can share one vector. Y, shear and other dimensionalities are left
			// unchanged.
			object valK0Sig0 = elt.Mat.GetParameterValue("K0Sig0", pntCrd, true);

			double valSigZ = valK0Sig0 != null ? (double)valK0Sig0 : 0;

			switch (prbSts) {

			case EDimensionality.PlaneStress:
				Sig0[strSts + dofSts[EFEDof.X]] = valSigZ;
				break;

			case EDimensionality.PlaneStrain:
			case EDimensionality.Axisym:
				Sig0[strSts + dofSts[EFEDof.X]] = valSigZ;
				Sig0[strSts + dofSts[EFEDof.Z]] = valSigZ;
				break;

			}

		}

		//----------------------------------------------------------------------

		public static double[,] FormK(this G2FElement elt,
									  double[] spwp,
									  G2FEM fem,
									  int dim,
									  int ordHed,
									  List<double[]> areHed,
									  double[] pntLcl,
									  double[] pntCrd,
									  double[,] K = null) {
			// Only allocated when no buffer is given; off-diagonal entries of a passed buffer are
			// not reset.
			if (K == null) {
				K = new double[dim, dim];
			}
            // Interpolates the first w-type value from spwp at pntLcl, using the element's w area
            // coordinates and order ordHed.
            double[] hed = elt.GetVarValue(spwp,
                                           dim,
                                           fem,
                                           EFEType.Solid,
                                           EFEDofType.w,
                                           EFEDofType.w,
                                           ordHed,
                                           areHed,
                                           pntLcl,
                                           null,
                                           null,
                                           EElementFamily.Lagrange);
            // Smooth weight between 0 and 1. hed = 0 gives 0.5, hed = 20 gives about 0.98 and hed
            // = -20 about 0.02. With no interpolated value the weight is 1.
            double w = hed == null ? 1 : 0.5 * (1 + Math.Tanh(0.1 * hed[0]));

			// kx and ky are unboxed directly, so both parameters must exist at pntCrd.
			K[0, 0] = (double)elt.Mat.GetParameterValue("kx", pntCrd, true) * w;
            K[1, 1] = (double)elt.Mat.GetParameterValue("ky", pntCrd, true) * w;

			return K;
		}

		//----------------------------------------------------------------------

		public static void FormEquilibrium(G2Assemble asm,
										   Dictionary<string, CoordList> MC,
										   Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE,
										   D2Domain dom,
										   EFEType femTyp,
										   EAnalysisPhase anlPhs,
										   Dictionary<EFEType, int[,]> dfm,
										   SynevanParameters info,
										   double[] dfmFct) {

			// Dispatches by element type. MC must hold every key the chosen branch reads, and
			// types not listed add nothing. Solid and interface elements receive only the Solid
			// entry of dfm, while structural and spring types get the whole map.
			switch (femTyp) {

			case EFEType.Solid:
			case EFEType.Interface:
				FormEquilibriumSolid(asm, MC["Be,σ"], MC["Bd,ε"], MC["Be,h"], RBE, dom, femTyp, anlPhs, dfm[EFEType.Solid], info, dfmFct);
				break;

			case EFEType.Beam:
			case EFEType.Truss:
			case EFEType.Plate:
			case EFEType.Point:
			case EFEType.Membrane:
				FormEquilibriumStruc(asm, MC["Be,σ"], MC["Bd,ε"], MC["Bb,u"], RBE, dom, femTyp, anlPhs, dfm, info, dfmFct);
				break;

			// Hinges only contribute to the Be,σ operator.
			case EFEType.Hinge:
				FormEquilibriumHinge(asm, MC["Be,σ"], dom, femTyp, anlPhs);
				break;

			case EFEType.Tether:
			case EFEType.Tendon:
				FormEquilibriumSpring(asm, MC["Be,σ"], MC["Bd,ε"], MC["Bb,u"], RBE, dom, femTyp, anlPhs, dfm, dfmFct);
				break;
			}
		}

		//----------------------------------------------------------------------

		public static void FormEquilibriumSolid(G2Assemble asm,
												CoordList BE,
												CoordList BT,
												CoordList BP,
												Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE,
												D2Domain dom,
												EFEType femTyp,
												EAnalysisPhase anlPhs,
												int[,] dfm,
												SynevanParameters info,
												double[] dfmFct) {

            // Pore pressure pᶠ and stress Sˢ are optional. Sˢe is only written when it already
            // exists in Var.
            G2FEM fem = asm.Fem;
            Dictionary<string, double[]> Var = asm.Analysis.Var;

            double[] spwp = Var.ContainsKey("pᶠ") ? Var["pᶠ"] : null;
            double[] stgˢ = Var.ContainsKey("Sˢ") ? Var["Sˢ"] : null;
            bool Sˢe = Var.ContainsKey("Sˢe");

            // BE takes its rows from the u node set and its columns from the e set. Pore coupling
            // columns in BP come from the w set.
            EFEDofType typU = EFEDofType.u;
            EFEDofType typP = EFEDofType.e;
            EFEDofType typW = EFEDofType.w;

            EFEType unsEltTyp = FElement.TypAsm[femTyp];

            EFECode unsEltCde = fem.Info.ElementCode;
            EDimensionality prbSts = fem.Info.Dimensionality;

            int dim = fem.Mesh.Dim;

			int numP = FENode.Dof[unsEltTyp][typP].Count;
			int numU = FENode.Dof[unsEltTyp][typU].Count;

            EElementFamily ordVol = femTyp == EFEType.Interface ? EElementFamily.Lagrange : asm.Fem.Info.ElementFamily;

            // Exactly one of two paths runs for the whole call. Closed-form routines are used when
            // the element code is not Nonlinear or the type is Interface; numerical quadrature is
            // used otherwise.
            bool Anly = femTyp == EFEType.Interface || unsEltCde != EFECode.Nonlinear;
            // First is passed on to the B-matrix routines and is only true for linear solid
            // elements.
            bool First = fem.Info.ElementCode == EFECode.Linear && femTyp == EFEType.Solid;
			bool Diff = !Anly;

			List<double[]> areU  = FElement.Are[femTyp][typU];
            List<double[]> areP  = FElement.Are[femTyp][typP];
            List<double[]> areUP = FElement.Are[femTyp][EFEDofType.wu];
            
			// Polynomial orders are inferred from how many area-coordinate points each DOF set
			// has, read through the degree tables.
			int ordP  = (int)Lagrange.AreDeg[dim][areU.Count];
            int ordU = ordVol == EElementFamily.Lagrange ? (int)Lagrange.AreDeg[dim][areP.Count] : (int)Gauss.AreDeg[dim][areP.Count];
			int arrUP = (int)Lagrange.AreDeg[dim][areUP.Count];
			int arrPT = FElement.Are[femTyp].ContainsKey(EFEDofType.w) ? (int)Lagrange.AreDeg[dim][FElement.Are[femTyp][EFEDofType.w].Count] : 1;

			double[] crdMtr = new double[dim];
			double[] crdPsd = new double[dim];
			double[] shpP = new double[dim + 1];

			double[] arsBP = null;
			double[] arsPT = null;

			List<double[]> arsU = null;
			List<double[]> arsP = null;

            // Scratch buffers, reused across node pairs and quadrature points.
            double[,] BuE = new double[numU, numP];
            double[,] BuT = new double[numU, numP];
			double[,] T = new double[dim, dim];

			double[] Rud = new double[numU];
			double[] Rpd = new double[numU];         

            object valLdc = info.GetValue("LoadCategory");
            // Without a LoadCategory setting the analysis is treated as drained. Only an undrained
            // category routes pore loads to the non-porewater option.
            ELoadCategory loadCategory = valLdc != null ? (ELoadCategory)valLdc : ELoadCategory.Drained;

            ELoadOption optReversedGravity = loadCategory == ELoadCategory.Undrained
                ? ELoadOption.NonPorewaterBodyLoad : ELoadOption.PorewaterBodyLoad;

            // Safety factors start at 1, accelerations at zero and units at Nominal. They keep
            // these values when the matching body load feature is absent.
            double valSfb = 1.0;
            double valSf = 1.0;
            double valSfp = 1.0;

            Dictionary<ELoadOption, double[]> accBdy = new Dictionary<ELoadOption, double[]>() {
                { ELoadOption.PorewaterBodyLoad, new double[dim] },
                { ELoadOption.NonPorewaterBodyLoad, new double[dim] },
            };

            Dictionary<ELoadOption, ELoadUnits> unitBdy = new Dictionary<ELoadOption, ELoadUnits>() {
                { ELoadOption.PorewaterBodyLoad, ELoadUnits.Nominal },
                { ELoadOption.NonPorewaterBodyLoad, ELoadUnits.Nominal },
            };

            FixedBodyLoad fxdBdy = dom.Shp.ContainsFeature(typeof(FixedBodyLoad)) ? dom.Shp.FeatureOfType<FixedBodyLoad>() : null;
            MultiplierBodyLoad mltBdy = dom.Shp.ContainsFeature(typeof(MultiplierBodyLoad)) ? dom.Shp.FeatureOfType<MultiplierBodyLoad>() : null;

            // A fixed body load fills the porewater slot, and a multiplier body load fills the
            // non-porewater slot. Nominal units take the Xf/Yf components and any other unit takes
            // Xa/Ya. Only the first two components are written.
            if (fxdBdy != null) {
                valSfb = ((Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>)Tables.SafFct)[EDAType.Body][fxdBdy.LoadType][fxdBdy.LoadCategory];
                unitBdy[ELoadOption.PorewaterBodyLoad] = fxdBdy.BodyUnits;
                accBdy[ELoadOption.PorewaterBodyLoad][0] = fxdBdy.BodyUnits == ELoadUnits.Nominal ? fxdBdy.Xf : fxdBdy.Xa;
                accBdy[ELoadOption.PorewaterBodyLoad][1] = fxdBdy.BodyUnits == ELoadUnits.Nominal ? fxdBdy.Yf : fxdBdy.Ya;
            }

            if (mltBdy != null) {
                valSf = ((Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>)Tables.SafFct)[EDAType.Body][mltBdy.LoadType][mltBdy.LoadCategory];
                unitBdy[ELoadOption.NonPorewaterBodyLoad] = mltBdy.BodyUnits;
                accBdy[ELoadOption.NonPorewaterBodyLoad][0] = mltBdy.BodyUnits == ELoadUnits.Nominal ? mltBdy.Xf : mltBdy.Xa;
                accBdy[ELoadOption.NonPorewaterBodyLoad][1] = mltBdy.BodyUnits == ELoadUnits.Nominal ? mltBdy.Yf : mltBdy.Ya;
            }

			// Per-point shape and derivative caches, filled only on the quadrature path.
			Dictionary<double[], Dictionary<int, double[]>> LclDrvU = null;
			Dictionary<double[], Dictionary<int, double>>   LclShpP = null;

			Dictionary<double[], Dictionary<int, double>>   LclShpU = null;

			Dictionary<double[], Dictionary<int, double>>   LclShpT = null;

			if (Anly) { FormMatrices(unsEltTyp, fem.Info.ElementCode); }

			// Integration cubatures for Diff
			else {

                // Quadrature degree for the operator terms. For a Lagrange family it is max(ordP,
                // ordP + ordU - 1), so ordP = 2 and ordU = 1 give 2. Axisymmetry raises it to 3.
                int dgrP = fem.Info.ElementFamily == EElementFamily.Lagrange ? Math.Max(ordP, ordP + ordU - 1) : Gauss.IntegrationOrderFromPolynomial(dim, ordU);

                if (prbSts == EDimensionality.Axisym) { dgrP++; }

                arsU = Gauss.GetAreaCrd(dim, dgrP);
                arsBP = Integration.GetGaussWeights(dim, dgrP);

				// Load integration uses one degree above ordP, plus one more under axisymmetry.
				int dgrU = ordP + 1;
                
                if (prbSts == EDimensionality.Axisym) { dgrU++; }

                arsP = Gauss.GetAreaCrd(dim, dgrU);
                arsPT = Integration.GetGaussWeights(dim, dgrU);

                // The caches are keyed by the point arrays themselves. Every array later used as a
                // lookup key (entries of arsU, arsP and areP) must be registered here, before the
                // element loop.
                Lagrange.AddLclDrv(dim, ordP, arsU);
                Lagrange.AddLclDrv(dim, ordP, areP);
                LclDrvU = Lagrange.LclDrv[dim][ordP];

                // e-set shapes come from the Lagrange or Gauss family, matching ordVol.
                if (ordVol == EElementFamily.Lagrange) {
                    Lagrange.AddLclShp(dim, ordU, arsU);
                    LclShpP = Lagrange.LclShp[dim][ordU];
                }
                else {
                    Gauss.AddLclShp(dim, ordU, arsU);
                    LclShpP = Gauss.LclShp[dim][ordU];
                }

                Lagrange.AddLclShp(dim, ordP, arsU);

				Lagrange.AddLclShp(dim, ordP, arsP);
                Lagrange.AddLclShp(dim, ordP, areP);
				LclShpU = Lagrange.LclShp[dim][ordP];

				// w-set shapes at the operator points, used to spread the pore coupling.
				Lagrange.AddLclShp(dim, arrPT, arsU);
				LclShpT = Lagrange.LclShp[dim][arrPT];

			}

            foreach (G2FElement elt in fem.Elt[dom][femTyp]) {

                // Only drainage D makes SldPwp false, which enables BP terms and the Sˢe update
                // below. Only drainage U skips the pore pressure loads.
                bool Sld = elt.Mat.Category == EMaterialCategory.Solid;
                EDrainage drn = elt.Mat != null ? elt.Mat.Drainage() : EDrainage.Z;
                bool SldPwp = drn != EDrainage.D;

                // Surcharge safety factor for the shape's solid weight type, or 1 when the shape
                // has no Solid feature.
                valSfp = dom.Shp.ContainsFeature(typeof(Synevan.Data.Solid)) ? ((Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>)Tables.SafFct)[EDAType.Surcharge][dom.Shp.FeatureOfType<Synevan.Data.Solid>().WeightType][EDALoadCategory.Nominal] : 1;

                if (Anly) {

                    for (int gP = 0; gP < elt.Nod[typU].Length; gP++) {

                        int r = elt.Nod[typU][gP].Str;

						for (int gU = 0; gU < elt.Nod[typP].Length; gU++) {

							int d = elt.Nod[typP][gU].Str;

                            // Interface elements use ConstStrain when the model code is
                            // ConstStrain and Linear otherwise. Solid elements pass the model code
                            // as is.
                            BuE = FormBSolidAnl(elt, prbSts, femTyp == EFEType.Solid ? fem.Info.ElementCode : fem.Info.ElementCode == EFECode.ConstStrain ? EFECode.ConstStrain : EFECode.Linear, dim, gU, gP, elt.Crd, BuE, FENode.Dof[unsEltTyp][EFEDofType.e], dfm, false, true, !First);

                            BE.Add(BuE, r, d, 1e-16);

                        }

                        if (BP != null && !SldPwp) {

                            // For joints, the coupling at each pore node is spread over the
                            // adjacent solid elements that have w nodes.
                            if (elt is G2FEJoint elj) {

                                // Pore nodes are the e set under ConstStrain and the u set
                                // otherwise.
                                FENode[] nodPwp = fem.Info.ElementCode == EFECode.ConstStrain ? elt.Nod[EFEDofType.e] : elt.Nod[EFEDofType.u];

                                for (int gW = 0; gW < nodPwp.Length; gW++) {

                                    Rud = FormPSolidAnl(elt, prbSts, femTyp == EFEType.Solid ? fem.Info.ElementCode : fem.Info.ElementCode == EFECode.ConstStrain ? EFECode.ConstStrain : EFECode.Linear, dim, gW, gP, elt.Crd, elt.Smp.Sze, Rud, false);

									G2FENode nodRef = nodPwp[gW] as G2FENode;

									List<FElement> eltMtrs = nodRef.FindAdjacentSolid(elj, fem).Where(p0 => p0.Nod.ContainsKey(typW)).ToList();

									foreach (FElement eltMtr in eltMtrs) {

										// The node's shape values inside each neighbour are
										// divided by the neighbour count, so a node shared by two
										// solids gives each of them half its weight.
										shpP = Vec.Divide(Lagrange.Smp(dim, nodRef.Crd, eltMtr.Crd, ref shpP, true), eltMtrs.Count);

										for (int gU = 0; gU < eltMtr.Nod[typW].Length; gU++) {

                                            int dIDP = eltMtr.Nod[typW][gU].Str;

                                            BP.Add(Vec.Multiply(Rud, shpP[gU], Rpd), r, dIDP, 1e-16, -1, false);

                                        }
                                    }
								}

                            }
							else {

                                // Other elements add the coupling directly against their own w
                                // nodes.
                                for (int gU = 0; gU < elt.Nod[typW].Length; gU++) {

                                    int d = elt.Nod[typW][gU].Str;

                                    Rud = FormPSolidAnl(elt, prbSts, femTyp == EFEType.Solid ? fem.Info.ElementCode : fem.Info.ElementCode == EFECode.ConstStrain ? EFECode.ConstStrain : EFECode.Linear, dim, gU, gP, elt.Crd, elt.Smp.Sze, Rud, false);

									BP.Add(Rud, r, d, 1e-16, -1, false);

                                }
                            }
                        }

						// Gravity loads are added for every row node. Pore pressure loads follow
						// unless drainage is U, under the option chosen from the load category.
						FormRSolidAnlGravity(elt, RBE, loadCategory, r, fem, info, dim, femTyp, gP, unsEltCde, accBdy, unitBdy, stgˢ, valSfb, valSf, valSfp);

                        if (drn != EDrainage.U) {

                            FormRSolidAnlPorePressure(elt, RBE[ELoadType.SolidLoad][optReversedGravity], r, fem, info, dim, femTyp, gP, unsEltCde, spwp, valSfp);

						}

                        // For solid materials in a solid domain, the entry at r + 1 under that
                        // option is clamped, but only if it already exists. ConstStrain keeps only
                        // non-negative values (-3 becomes 0); other codes keep only non-positive
                        // values (2 becomes 0).
                        if (Sld && dom.FEType == EFEType.Solid && RBE[ELoadType.SolidLoad][optReversedGravity].ContainsKey(r + 1)) {

                            RBE[ELoadType.SolidLoad][optReversedGravity][r + 1] = fem.Info.ElementCode == EFECode.ConstStrain ? Math.Max(0, RBE[ELoadType.SolidLoad][optReversedGravity][r + 1]) : Math.Min(0, RBE[ELoadType.SolidLoad][optReversedGravity][r + 1]);
						}
                    }

					// Solid elements get deformation scaling per e node, using the element size,
					// or 1 when the size is not positive.
					if (femTyp == EFEType.Solid) {

                        for (int gU = 0; gU < elt.Nod[typP].Length; gU++) {

                            FormDfmSclAnl(elt, unsEltCde, femTyp, dfmFct, elt.Nod[typP][gU].Str, numP, elt.Smp.Sze > 0 ? elt.Smp.Sze : 1);

						}
                    }
                }



                if (Diff) {
					// crdMtr is the physical point, T the inverse Jacobian there, and wS the point
					// weight times the element size.
					for (int q = 0; q < arsBP.Length; q++) {

                        crdMtr = Numeric.Dense.MatMul(elt.Crd, arsU[q], ref crdMtr, 0, -1, true);
						T = Numeric.Dense.Invert(Numeric.Calc.FormJacobian(dim, dim, arrUP, elt.Crd, areUP, arsU[q], T, null), false, false);
                        double wS = arsBP[q] * elt.Smp.Sze;

						for (int gP = 0; gP < elt.Nod[typU].Length; gP++) {

							int r = elt.Nod[typU][gP].Str;

							// One BuT serves every column node; it is scaled by wS times the
							// e-shape value before each add.
							BuT = FormBSolidNum(elt, prbSts, LclShpU[arsU[q]][gP], LclDrvU[arsU[q]][gP], Rud, T, BuT, FENode.Dof[unsEltTyp][EFEDofType.e], dfm, crdMtr, true, First);

							for (int gU = 0; gU < elt.Nod[typP].Length; gU++) {

                                int d = elt.Nod[typP][gU].Str;
                                double shpU = LclShpP[arsU[q]][gU];

                                // Near-zero e-shape values are skipped, so nodes whose shape
                                // vanishes at this point add nothing.
                                if (Math.Abs(shpU) > 1e-12) {

                                    BuE = BuT.Multiply(wS * shpU, ref BuE);

                                    BE.Add(BuE, r, d, 1e-16);

								}
                            }

                            // Pore coupling needs a BP target, drainage D and w nodes on the
                            // element.
                            if (BP != null && !SldPwp && elt.Nod.ContainsKey(typW)) {

                                Rpd = FormPSolidNum(prbSts, LclShpU[arsU[q]][gP], LclDrvU[arsU[q]][gP], Rpd, T, crdMtr);

                                for (int gU = 0; gU < elt.Nod[typW].Length; gU++) {

                                    int d = elt.Nod[typW][gU].Str;
                                    double shpU = LclShpT[arsU[q]][gU];

                                    if (shpU != 0) {

					                    Rud = Vec.Multiply(Rpd, wS * shpU, Rud);

                                        BP.Add(Rud, r, d, 1e-16, -1);

                                    }
                                }
                            }
                        }
                    }

                    // Loads are integrated over the separate arsP points with their own weights.
                    for (int q = 0; q < arsPT.Length; q++) {

                        crdMtr = Numeric.Dense.MatMul(elt.Crd, arsP[q], ref crdMtr, 0, -1, true);
                        
                        double wS = arsPT[q] * elt.Smp.Sze;

                        // crdPsd is a copy of the point for the gravity routine, while crdMtr
                        // keeps the radius used in dWS.
                        crdPsd = Vec.CopyTo(crdMtr, crdPsd);

                        for (int gU = 0; gU < elt.Nod[typU].Length; gU++) {

                            int d = elt.Nod[typU][gU].Str;
                            
                            // Under axisymmetry the weight is multiplied by |r|. For example,
                            // weight 0.5, size 2, r = -3 and shape 0.25 give 0.25·0.5·2·3 = 0.75.
                            double dWS = LclShpU[arsP[q]][gU] * (prbSts == EDimensionality.Axisym ? wS * Math.Abs(crdMtr[0]) : wS);

                            FormRSolidNumGravity(elt, RBE, loadCategory, d, fem, info, crdPsd, arsP[q], dWS, accBdy, unitBdy, stgˢ, valSfb, valSf, valSfp);

                            if (drn != EDrainage.U) {

                                FormRSolidNumPorePressure(elt, RBE[ELoadType.SolidLoad][optReversedGravity], d, fem, info, arsP[q], dWS, areU[gU], T, spwp, valSfp);

							}

							// Unlike the closed-form path, entry d is zeroed first, then entry d +
							// 1 is clamped by the same sign rule.
							if (Sld && dom.FEType == EFEType.Solid) {

                                if (RBE[ELoadType.SolidLoad][optReversedGravity].ContainsKey(d)) {
                                    RBE[ELoadType.SolidLoad][optReversedGravity][d] = 0;
								}
                                
								if (RBE[ELoadType.SolidLoad][optReversedGravity].ContainsKey(d + 1)) {
									RBE[ELoadType.SolidLoad][optReversedGravity][d + 1] = fem.Info.ElementCode == EFECode.ConstStrain ? Math.Max(0, RBE[ELoadType.SolidLoad][optReversedGravity][d + 1]) : Math.Min(0, RBE[ELoadType.SolidLoad][optReversedGravity][d + 1]);
								}
							}
						} 
                    }
					
					// BT is not integrated. B is evaluated at each e node's own position with
					// First off and added unweighted, with u rows and e columns as in BE.
					if (prbSts == EDimensionality.PlaneStrain || prbSts == EDimensionality.PlaneStress) {

						for (int gP = 0; gP < elt.Nod[typP].Length; gP++) {

							FENode nodP = elt.Nod[typP][gP];

							int rP = nodP.Str;

							T = Numeric.Dense.Invert(Numeric.Calc.FormJacobian(dim, dim, arrUP, elt.Crd, areUP, areP[gP], T, null), false, false);

							for (int gU = 0; gU < elt.Nod[typU].Length; gU++) {

								int dU = elt.Nod[typU][gU].Str;

                                BuE = FormBSolidNum(elt, prbSts, LclShpU[areP[gP]][gU], LclDrvU[areP[gP]][gU], Rud, T, BuE, FENode.Dof[unsEltTyp][EFEDofType.e], dfm, nodP.Crd, true, false);

                                BT.Add(BuE, dU, rP, 1e-16);

							}
						}
					}
					else if (prbSts == EDimensionality.Axisym) {

                        // Axisymmetric elements add nothing to BT. Instead, deformation scaling
                        // uses the element size times the node's |r|.
                        for (int gP = 0; gP < elt.Nod[typP].Length; gP++) {

                            FormDfmSclAnl(elt, unsEltCde, femTyp, dfmFct, elt.Nod[typP][gP].Str, numP, (elt.Smp.Sze > 0 ? elt.Smp.Sze : 1) * Math.Abs(elt.Nod[typP][gP].Crd[0]));
						}
					}
				}

                // For drainage D, each e node is handled once, through the element that owns it,
                // and Sˢe may be raised from the interpolated Sˢ.
                if (!SldPwp) {

                    for (int gP = 0; gP < elt.Nod[typP].Length; gP++) {

                        FENode nodRef = elt.Nod[typP][gP];

                        G2FElement eltRef = elt;

                        shpP = Vec.CopyTo(areP[gP], shpP);

                        double val = 0;

                        if (nodRef.Elt == elt) {

                            // An interface reads Sˢ from its referenced element, skipped when that
                            // element is collapsed, at the node's local coordinates inside it.
                            if (femTyp == EFEType.Interface) {

                                eltRef = ((G2FEJoint)elt).Ref;

                                if (eltRef.IsCollapsed()) {

                                    continue;

                                }

                                shpP = Lagrange.Smp(dim, nodRef.Crd, eltRef.Crd, ref shpP, true);

                            }

                            // Without Sˢ in Var the value is 0.
                            double val0 = stgˢ != null ? eltRef.GetVarValue(stgˢ, dim, fem, EFEType.Solid, typW, typW, -1, null, shpP, null, null, EElementFamily.Lagrange)[0] : 0;

                            // val stays 0, so Sˢe at the node is set to val0 + 1e-6 whenever val0
                            // ≥ -1e-6 and Sˢe exists. For example, 0.3 becomes 0.300001, while
                            // -0.5 leaves the entry unchanged.
                            if (val0 >= val - 1e-6 & Sˢe) {

                                Var["Sˢe"][nodRef.ID] = val0 + 1e-6;

                            }
                        }
                    }
                }
            }
        }

        #endregion

    }

}
