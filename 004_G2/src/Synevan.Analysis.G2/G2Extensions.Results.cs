/*
 * Extension methods on the two-dimensional finite-element model read results back, check
 * parameters and update state. The two pressure methods share one path: for each node of an
 * element, they follow its couplings to a node of a neighbouring element, sample that side's
 * result there, rotate it into the element's local frame and place it in one half of a 2n vector
 * picked by the coupling's orientation. The node vectors are then blended with weights from the
 * requested point. Other helpers add distribution variables, interpolate named variables, check
 * parameter ranges, update state variables per option, and reduce displacement or pore-pressure
 * vectors.
 */
using System.Collections.Generic;
using System.Linq;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Localize;
using System.Windows;
using System.ComponentModel;
using System.Reflection;
using System;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
	public static partial class G2Extensions
	{
		/// <summary>
		/// Each node's contribution is weighted by the area coordinate of the point, so a point
		/// with coordinates (0.25, 0.75) gets 0.25 of node 0's vector plus 0.75 of node 1's. MPE
		/// elements walk their StressGlobal nodes and others their Displacement nodes. A node
		/// without a coupling to this element adds zeros, and if no Quadrilateral DOF layout exists
		/// the result is all zeros.
		/// </summary>
		public static double[] GetResultEarthPressures(this G2FElement elt, double[] point, EFECode eltKod, G2FEM fem, ResultBlock solids, string setName)
		{
			var dfm = fem.Dfm;
			var cplDct = fem.CplDic;
			// Multiplying coordinates by this factor puts them in the units of the result trees
			// used by FindSimplex.
			double unt = 1 / fem.Mesh.SclFct;
			int n = elt.Smp.Cnt.Length;
			double[] ptSlds = new double[n];
			double[] cntSlds = new double[n];
			double[] cntSlidSts = new double[n];
			double[] nodSlide = new double[2 * n];
			double[] accSlide = new double[2 * n];
			double[] val = null;
			double[] shpSld = null;
			var slidDofTyp = (eltKod == EFECode.MPE) ? EFEDofType.StressGlobal : EFEDofType.Displacement;
			double[] sts = fem.Analysis.Var["σ"];
			double lft = double.MaxValue;
			double[] pntcrd = elt.Smp.GetAreaCrd(point);
			if (FENode.Dof.ContainsKey(EFEType.Quadrilateral))
			{
				var dofStsPos = FENode.Dof[EFEType.Quadrilateral][EFEDofType.StressGlobal];
				double[][] qcjmLCS = Stress.FormTransformMatrix(elt.Crd.FormLCS(true), ECoordinateSystem.Local, n, EFEDofType.StressGlobal, FENode.Dof[EFEType.Quadrilateral][EFEDofType.StressGlobal], dfm[EFEType.Quadrilateral], false);
				
				for (int i = 0; i < Math.Min(elt.Nod[slidDofTyp].Length, n); i++)
				{
					FENode nod = elt.Nod[slidDofTyp][i];
					// The node vector is cleared for each node so a node without couplings adds
					// nothing. Two couplings with the same orientation overwrite the same half.
					Vec.Init(nodSlide, 0d);
					if (cplDct.ContainsKey(nod))
					{
						foreach (FECoupling cpl in cplDct[nod].Where(cpl => cpl.CurElt == elt))
						{
							var nod1 = cpl.CplNod as G2FENode;
							G2FElement elt1 = (G2FElement)nod1.Elt;
							// A negative orientation fills the first n entries and any other the
							// second n, so each side of the element gets its own half.
							int str = (cpl.Orn < 0) ? 0 : n;
							if (elt1 != null)
							{
								switch (elt1.Typ)
								{
									case EFEType.Quadrilateral:
										{
											SynevanShape shp = (elt1.Dom as D2Domain).Shp.Clone;
											// Finds the result simplex holding the coupled node's
											// scaled position and fills shpSld with its shape
											// values. ptSlds and cntSlds are only scratch buffers
											// for the scaled coordinates.
											var tree = solids.ShapeResults[shp].Trees.FindSimplex(nod1.Crd.Multiply(unt, ptSlds), ref shpSld, solids.ShapeResults[shp].TreePoints, ref lft, null, elt1.Smp.Cnt.Multiply(unt, cntSlds));

											var slidSet = solids.ResultSets[setName];
											var averaged = slidSet.Averaged;

											if (slidSet.Variables.Values.Any(v => v.Category == Localize.Resources.Anl.Out_TotalStresses))
											{
												// Keeps total-stress variables whose names contain
												// one of the quadrilateral stress DOF names or the
												// hoop component. Each is interpolated from the
												// simplex nodes, which are first mapped through
												// Indexes when the set holds averaged values.
												var stsVar = slidSet.Variables.Values.Where(v => v.Category == Localize.Resources.Anl.Out_TotalStresses && dofStsPos.Keys.Any(d => v.Name.Contains(d.ToString()) || v.Name.Contains("σ[θθ]"))).ToList();
												val = new double[stsVar.Count];
												for (int j = 0; j < stsVar.Count; j++)
													val[j] = tree.Nod.Select(t => averaged ? solids.Indexes[t] : t).Select((pnt, i1) => stsVar[j].Values[pnt] * shpSld[i1]).Sum();
											}
											break;
										}
									case EFEType.Joint:
										{
											// A joint neighbour is read directly at the requested
											// point rather than through the result trees.
											val = G2FElementStatic.GetVarValue(elt1, sts, n, fem, elt1.Typ, EFEDofType.StressGlobal, EFEDofType.StressGlobal, -1, null, null, point, null, EElementFamily.Standard, -1);
											break;
										}
								}

								// Turns the sampled stresses into the frame built from this
								// element's local coordinate system before storing the first n
								// values at the chosen offset.
								cntSlidSts = qcjmLCS.MatMul(val, ref cntSlidSts, 0, -1, false);
								nodSlide = cntSlidSts.CopyTo(nodSlide, 0, n, str);
							}
						}
					}

					for (int j = 0; j < nodSlide.Length; j++)
						accSlide[j] += nodSlide[j] * pntcrd[i];
				}
			}

			return accSlide;
		}

		/// <summary>
		/// Follows the same coupling path as the earth pressures but samples pore pressure. For
		/// each coupled node it takes the interpolated seepage pressure p[s], clipped to values at
		/// or below zero, plus the excess pressure p[e], and spreads that scalar over FENode.MM.
		/// For example, p[s] = 5 and p[e] = 2 give 2, while p[s] = −3 and p[e] = 2 give −1.
		/// </summary>
		public static double[] GetResultWaterPressures(this G2FElement elt, double[] point, EFECode eltKod, G2FEM fem, ResultBlock solids, string setName)
		{
			var dfm = fem.Dfm;
			var cplDct = fem.CplDic;
			double unt = 1 / fem.Mesh.SclFct;
			int n = elt.Smp.Cnt.Length;
			double[] ptSlds = new double[n];
			double[] cntSlds = new double[n];
			double[] cntSlidSts = new double[n];
			double[] nodSlide = new double[2 * n];
			double[] accSlide = new double[2 * n];
			var slidDofTyp = (eltKod == EFECode.MPE) ? EFEDofType.StressGlobal : EFEDofType.Displacement;
			double[] shpSld = null;
			double[] val = null;
			double[] pntcrd = new double[n];
			double lft = double.MaxValue;

			if (FENode.Dof.ContainsKey(EFEType.Quadrilateral))
			{
				var dofPrePos = FENode.Dof[EFEType.Quadrilateral][EFEDofType.StressGlobal];
				double[][] qcjmLCS = Stress.FormTransformMatrix(elt.Crd.FormLCS(true), ECoordinateSystem.Local, n, EFEDofType.StressGlobal, FENode.Dof[EFEType.Quadrilateral][EFEDofType.StressGlobal], dfm[EFEType.Quadrilateral], false);
				// The point weights come from Lagrange shape values on coordinates enlarged by
				// 0.0001 of the element size, not from the plain area coordinates used for earth
				// pressures.
				pntcrd = Lagrange.Smp(n, point, elt.GetExpandedCrd(0.0001 * elt.Smp.Sze), ref val, true).CopyTo(pntcrd, 0, n, 0);
				for (int i = 0; i < Math.Min(elt.Nod[slidDofTyp].Length, n); i++)
				{
					FENode nod = elt.Nod[slidDofTyp][i];
					Vec.Init(nodSlide, 0d);

					if (cplDct.ContainsKey(nod))
					{
						foreach (FECoupling cpl in cplDct[nod].Where(cpl => cpl.CurElt == elt))
						{
							var nod1 = cpl.CplNod as G2FENode;
							G2FElement elt1 = (G2FElement)nod1.Elt;
							int str = (cpl.Orn < 0) ? 0 : n;

							// A collapsed joint has no area of its own, so its referenced element
							// supplies the shape searched in the result trees.
							G2FElement eltref = elt1.IsCollapsed() ? (elt1 as G2FEJoint).Ref : elt1;
							if (eltref != null)
							{
								SynevanShape shp = (eltref.Dom as D2Domain).Shp.Clone;
								var tree = solids.ShapeResults[shp].Trees.FindSimplex(nod1.Crd.Multiply(unt, ptSlds), ref shpSld, solids.ShapeResults[shp].TreePoints, ref lft, null, eltref.Smp.Cnt.Multiply(unt, cntSlds));
								var slidSet = solids.ResultSets[setName];
								var averaged = slidSet.Averaged;
								double[] valload = new double[FENode.MM.Length];
								double wel = 0d;

								if (slidSet.Variables.Values.Any(v => v.Name == "p[s]"))
								{
									var seepage = slidSet.Variables.Values.FirstOrDefault(v => v.Name == "p[s]");
									// Math.Min drops positive seepage pressure, so only negative
									// values add to the total.
									wel += tree.Nod.Select(t => averaged ? solids.Indexes[t] : t).Select((pnt, i1) => Math.Min(0d,seepage.Values[pnt]) * shpSld[i1]).Sum();
								}
								if (slidSet.Variables.Values.Any(v => v.Name == "p[e]"))
								{
									var excess = slidSet.Variables.Values.FirstOrDefault(v => v.Name == "p[e]");
									wel += tree.Nod.Select(t => averaged ? solids.Indexes[t] : t).Select((pnt, i1) => excess.Values[pnt] * shpSld[i1]).Sum();
								}
								// The scalar pressure is spread over FENode.MM, so every stress
								// component gets the same multiple of it before the rotation.
								valload = Vec.Multiply(FENode.MM, wel, valload);
								cntSlidSts = qcjmLCS.MatMul(valload, ref cntSlidSts, 0, -1, false);
								nodSlide = cntSlidSts.CopyTo(nodSlide, 0, n, str);
							}
						}
					}

					for (int j = 0; j < nodSlide.Length; j++)
						accSlide[j] += nodSlide[j] * pntcrd[i];
				}
			}
			return accSlide;
		}

		/// <summary>
		/// Writes consecutive entries into varSet starting at key and leaves key just past the last
		/// one. Existing entries at those keys are replaced. The values and a 1-based count axis
		/// are always added; five more are added when the spread is large enough. A variable's Refs
		/// point to its X axes.
		/// </summary>
		public static Dictionary<int, ResultVariable> FormPDFandCDF(this double[] v, Dictionary<int, ResultVariable> varSet, ref int key, string varNme)
		{
			// This reduces to Math.Min(100, v.Length), because the inner Max always yields 100.
			// For example, 40 values give 40 points.
			int nbrpdf = Math.Min(Math.Max(100, Math.Min(100, v.Length / 10)), v.Length);
			int nbrcdf = Math.Min(10, v.Length);

			varSet[key] = new ResultVariable(varNme, EResVarType.Numeric, varNme); // Used to retain the plotted variable that was subsequently averaged in some output devices
			varSet[key++].Values = v;
			varSet[key] = new ResultVariable(varNme + "(Count)", EResVarType.X, varNme + "(Count)"); // The independent variable sized same as the target variable
			varSet[key++].Values = new double[v.Length];
			for (int j = 0; j < v.Length; j++)
			{
				varSet[key - 1].Values[j] = j + 1;
			}
			varSet[key - 2].Refs = new List<ResultVariable>() { varSet[key - 1] };

			var stoc = new Stochastic(v, 10d, 1d);
			// Skips the distributions when there are no values, or when the deviation is within
			// 1e-8 of zero or 1e-8 of the mean's size, so near-constant data adds only the two
			// base entries.
			if (stoc.Value.Length > 0 && stoc.Deviation > 1e-8 * Math.Abs(stoc.Mean) && stoc.Deviation > 1e-8)
			{
				// The CDF uses up to 100 points and the PDF up to 10. Each CDF row gives X at
				// index 0 and the value at index 1. Each PDF row gives two X bounds at indexes 0
				// and 1 and the value at index 2.
				var cdf = stoc.FormCDF(nbrpdf);
				var pdf = stoc.FormPDF(nbrcdf);
				varSet[key] = new ResultVariable(varNme + " - CDF", EResVarType.Numeric, varNme + " - CDF");
				varSet[key++].Values = cdf.Select(b => b[1]).ToArray();
				varSet[key] = new ResultVariable(varNme + " - CDF(X)", EResVarType.X, varNme + " - CDF(X)");
				varSet[key++].Values = cdf.Select(b => b[0]).ToArray();
				varSet[key - 2].Refs = new List<ResultVariable>() { varSet[key - 1] };
				varSet[key] = new ResultVariable(varNme + " - PDF", EResVarType.Numeric, varNme + " - PDF");
				varSet[key++].Values = pdf.Select(b => b[2]).ToArray();
				varSet[key] = new ResultVariable(varNme + " - PDF(X1)", EResVarType.X, varNme + " - PDF(X1)");
				varSet[key++].Values = pdf.Select(b => b[0]).ToArray();

				varSet[key] = new ResultVariable(varNme + " - PDF(X2)", EResVarType.X, varNme + " - PDF(X2)");
				varSet[key++].Values = pdf.Select(b => b[1]).ToArray();
				// key − 3 is the PDF variable, which refers to both of its X axes.
				varSet[key - 3].Refs = new List<ResultVariable>() { varSet[key - 2], varSet[key - 1] };
			}

			return varSet;
		}

		/// <summary>
		/// Returns one value per name in nmeLst, in the same order. It projects the point onto the
		/// shape and interpolates each numeric variable with the shape values of the simplex found
		/// there. Entries stay 0 when the shape is null, no simplex is found, the point lies
		/// outside the simplex, or a name is missing or not numeric.
		/// </summary>
		public static double[] GetVarVector(this ResultBlock resBlk, ResultSet resSet, double[] point, SynevanShape shape, List<string> nmeLst)
		{
			double[] vrbValues = new double[nmeLst.Count];

			if (shape != null)
			{
				double[] shpVls = null;
				double lft = double.MaxValue;
				double[] prjPnt = shape.ProjectPoint(point.ToPoint(), true);

				var tree = resBlk.ShapeResults[shape].Trees.FindSimplex(prjPnt, ref shpVls, resBlk.ShapeResults[shape].TreePoints, ref lft, null, prjPnt);
				// Any shape value below −1e-6 means the projected point lies outside the simplex
				// found, so nothing is interpolated.
				if (tree != null && Vec.MinVal(shpVls) > -1e-6)
				{
					bool averaged = resSet.Averaged;
					for (int i = 0; i < nmeLst.Count; i++)
					{
						string name = nmeLst[i];
						var variable = resSet.Variables.Values.FirstOrDefault(v => v.Name == name);
						if (variable != null && variable.Type == EResVarType.Numeric)
							vrbValues[i] = tree.Nod.Select(t => averaged ? resBlk.Indexes[t] : t).Select((pnt, i1) => variable.Values[pnt] * shpVls[i1]).Sum();
					}
				}
			}

			return vrbValues;
		}

		public static double[] GetNodalReactions(this PlateBC plateBC, int n, double[] R, int str)
		{
			// Takes the n + 1 entries of R from index str onward and shifts them down so they
			// start at index 0 of the new array.
			return R.CopyTo(new double[n + 1], str, str + n + 1, -str);
		}

		/// <summary>
		/// Only the Material and Seepage categories are checked; anything else returns true. A
		/// MaterialParameter is evaluated at the point, and its own Min and Max replace any bound
		/// left at infinity. A plain double is used as given, and any other object is tested as 0.
		/// </summary>
		public static bool ParameterValid(this object param, string parName, string parContainer, string stageName, string parCategory, Point point, bool first, IAnalysisProgress progress, double min = double.NegativeInfinity, double max = double.PositiveInfinity, string comment = "")
		{
			bool valid = true;
			double value = 0d;
			// True when param is not a MaterialParameter or its global data is constant. Such a
			// value is the same everywhere, so its warning is written only on the call marked
			// first.
			bool unSpecifiedConst = param is MaterialParameter ? (param as MaterialParameter).Data[EMaterialParameterDependency.Global].Type == EMaterialParameterType.Const : true;
			if (parCategory == "Material" || parCategory == "Seepage")
			{
				if(param is MaterialParameter)
				{
					value = ((MaterialParameter)param).GetValue(point.ToArray());
					if (min == double.NegativeInfinity)
						min = ((MaterialParameter)param).Min;
					if (max == double.PositiveInfinity)
						max = ((MaterialParameter)param).Max;
				}
				else if(param is double)
					value = (double)param;
				
				// A NaN value stops the run with an exception naming the stage, category,
				// container, parameter and point.
				if (double.IsNaN(value))
					throw new Exception("Stage: " + stageName + ", " + parCategory + " " + (string.IsNullOrEmpty(parContainer) ? "" : parContainer + ", ") + "Parameter: " + parName + " - point (" + string.Join(", ", point.ToArray()) + ") is outside the allowable parameter range");
				valid = value >= min && value <= max;
				
				if (!valid && (!unSpecifiedConst || first))
				{
					// Varying parameters also report the point where the value was evaluated.
					progress.WriteLine(EProgressPage.Solve, stageName + ": Parameter " + parName + (string.IsNullOrEmpty(parContainer) ? "" : " of " + parContainer + " ") + parCategory + " is out of range, it equals to " + value.ToString("#.000") + (!unSpecifiedConst ? " at point (" + point.X.ToString("#.000") + ", " + point.Y.ToString("#.000") + ")." : ".") + comment, EProgressIcon.Warning);
				}
			}
			return valid;
		}
		/// <summary>
		/// Visits every node that carries global-stress DOFs and lets option decide whether
		/// G2FENodeStatic.SyncVar updates it. An option not listed changes nothing. ofd starts with
		/// a zero for each material variable DOF and is passed to every call with the caller's var.
		/// </summary>
		internal static void SyncVars(string option, G2FEM fem, G2Assemble asm, bool selective = true, double[] var = null)
		{
			var analVar = fem.Analysis.Var;
			var analPar = fem.Analysis.Par;
			var fan = fem.Analysis;
			var ofd = new Dictionary<EFEDof, double>();
			EDimensionality dim = fem.Info.Dimensionality;
			var rec = fan.Info.GetValue("ReductionOption");
			EAnalysisPhase anlPhs = (fan.Solve != null) ? fan.Solve.anlPhs : fan.Analyses[fan.Type].First();
			EFECode eltCod = fem.Info.ElementCode;
			ETimeScope tmeScp = fan.TimeScope;

			foreach (EFEDof dofVar in FENode.MatVar.Keys)
				ofd[dofVar] = 0d;

			foreach (EFEType typ in fem.Nod.Keys.Where(femTyp => fem.Nod[femTyp].ContainsKey(EFEDofType.StressGlobal)))
			{
				var are = FElement.Are[typ][EFEDofType.StressGlobal];

				foreach (G2FENode nod in fem.Nod[typ][EFEDofType.StressGlobal])
				{
					var typAsm = FElement.TypAsm[typ];
					var sro = typ.GetType().GetField(typ.ToString()).FirstAttribute<AssociatedSROption>().SROption;
					// Inside a strength-reduction phase, element types whose reduction option
					// matches the analysis setting get the factor 1/RF. All others get 1.
					var sro1 = (rec != null && sro == (ESROption)rec && anlPhs == EAnalysisPhase.ShearStrengthReductionMethod) ? 1 / fan.Val["RF"] : 1;

					bool adapt = false;
					var dofPos = FENode.MatDof[((nod.Elt as G2FElement).Mat)][EFEDofType.StressGlobal];
					string matInst = (nod.Elt as G2FElement).Mat.MaterialTypeName.Name;

					switch (option)
					{
						case "correct σ2 (K0g)":
						case "correct σ2 (LA/SR)":
						case "correct σ2 (EP/MEP)":
							switch (matInst)
							{
								case "Fluid":
								case "HMC":
									if (fem.Info.Dimensionality == EDimensionality.Plane)
										adapt = true;
									break;
								case "AUS":
								case "Tresca":
								case "Mohr-Coulomb":
								case "Drucker-Prager":
								case "Hoek-Brown":
								case "GSK":
								case "Modified Cam Clay":
								case "Bolton":
									if (fem.Info.Dimensionality == EDimensionality.Plane)
										adapt = true;
									break;
								default:
									break;
							}
							break;
						// Applies only to joint nodes. It uses the quadrilateral stress layout and
						// updates a node only when its joint shares its material with the
						// referenced element.
						case "map σ joints":
							if (typ != EFEType.Joint)
								break;
							var elt = (nod.Elt as G2FEJoint).Ref;
							are = FElement.Are[EFEType.Quadrilateral][EFEDofType.StressGlobal];
							adapt = elt.Mat == (nod.Elt as G2FElement).Mat;
							break;
						case "init hardening":
						case "sync hardening":
							// Applies to any node whose material has at least one of the three
							// hardening DOFs.
							adapt = dofPos.ContainsKey(EFEDof.Hardening) || dofPos.ContainsKey(EFEDof.Hardening_U) || dofPos.ContainsKey(EFEDof.Hardening_V);
							break;
						case "recover hardening":
							switch (matInst)
							{
								case "Modified Cam Clay":
									// Modified Cam Clay nodes are restored only while H at the
									// node is at most the "H rcv" parameter. HMC and AUS nodes are
									// always restored.
									adapt = analVar["H"][nod.ID] <= analPar["H rcv"];
									break;
								case "HMC":
								case "AUS":
									adapt = true;
									break;
								default:
									break;
							}
							break;
						default:
							break;
					}

					if (adapt)
						G2FENodeStatic.SyncVar(nod, fem, dim, typAsm, eltCod, tmeScp, fan.Type, anlPhs, Telmeza.Extensions.Tables.SclFct, sro1, fan.Info, dofPos, are, analVar, analPar, ofd, option, var);
				}
			}
		}

		/// <summary>
		/// Returns the largest absolute DOF value in u, starting at 0, so a model without
		/// displacement nodes yields 0. Each node reads a block starting at its Str offset. The
		/// block holds Mesh.Dim entries when noRotations is set, or every displacement DOF of the
		/// assembled type otherwise. noJoints skips joint elements.
		/// </summary>
		internal static double FindMaxDisplacement(this double[] u, G2FEM fem, bool noJoints = false, bool noRotations = false)
		{
			double mxD = 0d;
			foreach (EFEType typ in fem.Nod.Keys.Where(femTyp => (!noJoints || femTyp != EFEType.Joint) && fem.Nod[femTyp].ContainsKey(EFEDofType.Displacement)))
			{
				int n = noRotations ? fem.Mesh.Dim : FENode.Dof[FElement.TypAsm[typ]][EFEDofType.Displacement].Count;
				foreach (G2FENode nod in fem.Nod[typ][EFEDofType.Displacement])
				{
					for (int i = nod.Str; i < nod.Str + n; i++)
						mxD = Math.Max(mxD, Math.Abs(u[i]));
				}
			}
			return mxD;
		}

		/// <summary>
		/// Returns 1 when there is no Solid feature or no local-stress layout on quadrilaterals,
		/// and 0 when pe is all zero. Otherwise each qualifying element's integral is weighted by
		/// its size. For example, sizes 1 and 3 with values 2 and 6 give (2·1 + 6·3)/4 = 5 before
		/// scaling to stress units.
		/// </summary>
		internal static double GetAveragePe(this double[] pe, G2FEM fem, double[] pe0)
		{
			if (!fem.Analysis.Features.ContainsValue(typeof(Solid)) || !FElement.Are[EFEType.Quadrilateral].ContainsKey(EFEDofType.StressLocal))
				return 1d;
			else if (pe.MaxValAbs() == 0)
				return 0;

			double nmr_pe = 0;
			double dnm_pe = 0;

			int n = fem.Mesh.Dim;
			int x = fem.Mesh.Dim;
			var are = FElement.Are[EFEType.Quadrilateral][EFEDofType.StressLocal];
			double[] wgt = null;
			List<double[]> crd = null;
			double[] dat = new double[pe.Length];
			double[] dat1 = new double[pe0.Length];

			// Find nominal pore pressure
			dat = pe.CopyTo(dat).Abs();
			dat1 = pe0.CopyTo(dat1).Abs();
			// Elementwise, this keeps whichever of |pe| and |pe0| is smaller.
			dat = dat.Min(dat1, dat);

			// The quadrature order is twice the Lagrange degree matching the number of area stress
			// DOFs.
			int m = (int)Lagrange.AreDeg[x][are.Count];
			crd = Gauss.GetAreaCrd(x, m * 2);
			wgt = Integration.GetGaussWeights(x, m * 2);
			foreach (D2Domain dom in fem.Elt.Keys.Where(d => d.Shp.ContainsFeature(typeof(Solid)) && fem.Elt[d].ContainsKey(EFEType.Quadrilateral)))
			{
				foreach (G2FElement elt in fem.Elt[dom][EFEType.Quadrilateral].Where(e => e.Nod.ContainsKey(EFEDofType.StressLocal)))
				{
					// Impermeable materials and no-flow shapes take no part in either the
					// numerator or the denominator.
					if (elt.Mat.IsImpermeable || fem.Analysis.NoFlowDomains.Contains((elt.Dom as D2Domain).Shp))
						continue;

					// Find average pressure in each element
					double sum = 0;
					for (int i = 0; i < wgt.Length; i++)
						sum += G2FElementStatic.GetVarValue(elt, dat, n, fem, EFEType.Quadrilateral, EFEDofType.StressLocal, EFEDofType.StressLocal, -1, null, crd[i], null, null, EElementFamily.Standard, -1)[0] * wgt[i];
					nmr_pe += sum * elt.Smp.Sze;
					dnm_pe += elt.Smp.Sze;
				}
			}
			double avg = nmr_pe * Telmeza.Extensions.Tables.SclFct["Stress"] / dnm_pe;

			return avg;
		}

		/// <summary>
		/// Returns the first DescriptionAttribute on the enum field. Otherwise it returns defDesc,
		/// or the enum's name when defDesc is null. Values with no single matching field, such as
		/// combined flags, also get the fallback.
		/// </summary>
		public static string GetDescription(this Enum enumValue, string defDesc = null)
		{
			var output = defDesc ?? enumValue.ToString();
			FieldInfo field = enumValue.GetType().GetField(enumValue.ToString());
			if (field != null)
			{
				var attributes = field.GetCustomAttributes(typeof(DescriptionAttribute), true);

				if (attributes != null && attributes.Length > 0)
				{
					DescriptionAttribute attribute = (DescriptionAttribute)attributes[0];
					return attribute.Description;
				}
			}

			return output;
		}

		/// <summary>
		/// Maps each DOF name to its position in the material's layout for the given DOF type.
		/// </summary>
		private static Dictionary<string, int> GetVarPos(EFEType femTyp, EFEDofType dofTyp, Material mat)
		{
			Dictionary<string, int> pos = new Dictionary<string, int>();
			var posDofs = FENode.MatDof[mat][dofTyp];
			foreach (EFEDof dof in posDofs.Keys)
				pos[dof.ToString()] = posDofs[dof];
			return pos;
		}
	}
}
