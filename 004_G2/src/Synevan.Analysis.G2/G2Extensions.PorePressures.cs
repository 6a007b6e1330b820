/*
 * Converts hydraulic heads into pore pressures, derives saturation factors and saturation-weighted
 * pressures from them, builds fluxes through the assembled gradient matrices, and folds pressures
 * into total stress and per-element work integrals. The methods exchange data through string-keyed
 * arrays in the analysis variable dictionary, such as "pˢ", "hˢ", "Sˢ", "fˢ" and "pᶠ", each
 * indexed from a node's Str offset. SetPressureForce writes "pᶠ", which FormDissipation reads when
 * adding pressure to "σ", so it has to run first for that contribution to be non-zero. FormFluxes
 * calls SetSaturation itself before scaling permeabilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using static Synevan.Analysis.G2.G2FElementStatic;
using Telmeza.Extensions;

namespace Synevan.Analysis.G2
{
	public static partial class G2Extensions
	{
		/// <summary>
		/// Works only on element types whose assembly type is Quad, and visits each stress node
		/// through the element recorded as its owner. Missing increment arrays are replaced by zero
		/// arrays, so their dot products add nothing.
		/// </summary>
		public static void FormDissipation(this G2Assemble asm, Dictionary<string, double[]> Var, Dictionary<string, double> Val)
		{
			G2FEM fem = asm.Fem;
			EFECode potCode = fem.Info.ElementCode;
			int dim = asm.Fem.Mesh.Dim;
			object loadCategory = asm.Info.GetValue("LoadCategory");
			ELoadCategory loadCat = loadCategory != null ? (ELoadCategory)loadCategory : default(ELoadCategory);
			// αˢ scales only the "pᶠ" part of the total stress update: it is α for the Geo load
			// category, αᵗᵒᵗ for an Inilt4 analysis, and 1 otherwise.
			Val["αˢ"] = loadCat == ELoadCategory.Geo ? Val["α"] : asm.anlTyp == EAnalysisType.Inilt4 ? Val["αᵗᵒᵗ"] : 1;
			// These sums are reallocated on every call, so they start at zero, and are indexed by
			// elt.ID - 1.
			Var["∫∆σ′·∆εᵉ"] = new double[FElement.IDs[EFEType.Quad]];
			Var["∫σ′·∆εᵈ"] = new double[FElement.IDs[EFEType.Quad]];
			Var["∫dσ′·d∆εᵈ"] = new double[FElement.IDs[EFEType.Quad]];
			// Δσ is filled from "∫∆εᵈ" and is paired with σ′ in the second dot product below.
			double[] Δσ = Var.ContainsKey("∫∆εᵈ") ? Var["∫∆εᵈ"] : new double[Var["σ′"].Length];
			double[] Δε = Var.ContainsKey("∫∆εᵉ") ? Var["∫∆εᵉ"] : new double[Var["σ′"].Length];
			double[] Δσʹ = Var.ContainsKey("∆σ′") ? Var["∆σ′"] : new double[Var["σ′"].Length];
			foreach (D2Domain dom in fem.Elt.Keys)
			{
				foreach (EFEType FEType in fem.Elt[dom].Keys.Where(femTyp => FElement.TypAsm[femTyp] == EFEType.Quad))
				{
					Dictionary<EFEDof, int> DofCount = FENode.Dof[FElement.TypAsm[FEType]][EFEDofType.Nod];
					// Countσʹ is one larger than DofCount[σʹ], so the local buffers take one entry
					// more than the σ range updated further down.
					int Countσʹ = DofCount[EFEDof.σʹ] + 1;
					double[] Δε1 = new double[Countσʹ];
					double[] Δεˢ = new double[Countσʹ];
					// Both start as null and are passed by ref to Stress.I1, which fills them; the
					// same buffers are then reused for every node.
					double[] Σ = null;
					double[] Δσ1 = null;
					foreach (G2FElement elt in fem.Elt[dom][FEType])
					{
						if (elt.Nod.ContainsKey(EFEDofType.Nod))
						{
							for (int ndNo = 0; ndNo < elt.Nod[EFEDofType.Nod].Length; ndNo++)
							{
								FENode ft = elt.Nod[EFEDofType.Nod][ndNo];
								int Str = ft.Str;
								// Only the owning element handles a node, so a node shared by
								// several elements updates "σ" and the work sums once.
								if (ReferenceEquals(ft.Elt, elt))
								{
									if (FEType == EFEType.Quad)
									{
										// Increment the work done by changing stresses through strain increments
										Δεˢ = Vec.CopyTo(Δσʹ, Δεˢ, ft.Str, ft.Str + Countσʹ, -ft.Str, 0.0, 1.0);
										// Each copy moves this node's slice, starting at ft.Str,
										// to the front of a local buffer so the dot product covers
										// a single node.
										Δε1 = Vec.CopyTo(Δε, Δε1, ft.Str, ft.Str + Countσʹ, -ft.Str, 0.0, 1.0);
										Var["∫∆σ′·∆εᵉ"][elt.ID - 1] += Δεˢ.DotProduct(Δε1);
										
										Δεˢ = Vec.CopyTo(Var["σ′"], Δεˢ, ft.Str, ft.Str + Countσʹ, -ft.Str, 0.0, 1.0);
										Δε1 = Vec.CopyTo(Δσ, Δε1, ft.Str, ft.Str + Countσʹ, -ft.Str, 0.0, 1.0);
										Var["∫σ′·∆εᵈ"][elt.ID - 1] += Δεˢ.DotProduct(Δε1);
										// Stress.I1 is applied to both the σ′ slice and the "∫∆εᵈ"
										// slice, and the dot product of the two results feeds
										// "∫dσ′·d∆εᵈ".
										Stress.I1(Δεˢ, ref Σ, fem.Info.Dimensionality);
										Stress.I1(Δε1, ref Δσ1, fem.Info.Dimensionality);
										Var["∫dσ′·d∆εᵈ"][elt.ID - 1] += Σ.DotProduct(Δσ1);
									}

									// Interpolates "pᶠ" at the node coordinates from the potential
									// DOFs, using the nodal layout for the Phi element code and
									// the edge layout otherwise; it is 0 when "pᶠ" is absent.
									double ΔpF = Var.ContainsKey("pᶠ") ? elt.GetVarValue(Var["pᶠ"], dim, fem, EFEType.Quad, EFEDofType.Pot, potCode == EFECode.Phi ? EFEDofType.Nod : EFEDofType.Edg1, -1, null, null, ft.Crd)[0] : 0.0;
									// Falls back to the σg entry of σ′ at this node when "pₑ" is
									// missing, and to 0 when the layout has no σg.
									double Δpe = Var.ContainsKey("pₑ") ? elt.GetVarValue(Var["pₑ"], dim, fem, EFEType.Quad, EFEDofType.Pot, potCode == EFECode.Phi ? EFEDofType.Nod : EFEDofType.Edg1, -1, null, null, ft.Crd)[0] : DofCount.ContainsKey(EFEDof.σg) ? Var["σ′"][Str + DofCount[EFEDof.σg]] : 0.0;
									// Increment total stress by the corresponding pore pressure
									for (int i = Str; i < Str + DofCount[EFEDof.σʹ]; i++) { Var["σ"][i] += ΔpF * Val["αˢ"] + Δpe; }
									// The initial-stress set uses ΔpF without αˢ. Only GPPOpt and
									// GPPOptD analyses also push the excess pressure into "σ′ᵢ".
									if (Var.ContainsKey("σ′ᵢ"))
									{
										Δpe = Var.ContainsKey("pₑᵢ") ? elt.GetVarValue(Var["pₑᵢ"], dim, fem, EFEType.Quad, EFEDofType.Pot, potCode == EFECode.Phi ? EFEDofType.Nod : EFEDofType.Edg1, -1, null, null, ft.Crd)[0] : DofCount.ContainsKey(EFEDof.σg) ? Var["σ′ᵢ"][Str + DofCount[EFEDof.σg]] : 0.0;
										for (int i = Str; i < Str + DofCount[EFEDof.σʹ]; i++) { Var["σᵢ"][i] += ΔpF + Δpe; }
										if (asm.Analysis.Type == EAnalysisType.GPPOptD || asm.Analysis.Type == EAnalysisType.GPPOpt)	for (int i = Str; i < Str + DofCount[EFEDof.σʹ]; i++) { Var["σ′ᵢ"][i] += Δpe; } 
									}
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Resets p to zero, then sets p = -(h - y)·γF for every potential node in Quad, Tri or
		/// Line domains outside NoFlowDomains. Nodes of impermeable materials keep 0. When finalize
		/// is false, y stays unscaled and the result is divided by the Head scale; when it is true,
		/// y is divided by the Length scale. Example with finalize and Length scale 1: h = 12, y =
		/// 10, γF = 10 gives p = -20.
		/// </summary>
		public static double[] SetPorePressures(this G2Assemble asm, double[] p, double[] h, bool finalize =false)
		{
			G2FEM fem = asm.Fem;
			int dim = fem.Mesh.Dim;
			Vec.Init(p, 0);
			double γ = (double)asm.Info.GetValue("Gravity");
			foreach (D2Domain dom in fem.Elt.Keys.Where(d=>(d.FEType == EFEType.Quad||d.FEType == EFEType.Tri||d.FEType == EFEType.Line) && !asm.Analysis.NoFlowDomains.Contains(d.Shp)))
				foreach (EFEType FEType in fem.Elt[dom].Keys.Where(f => FElement.DofTyp[f].Contains(EFEDofType.Pot)))
					foreach (G2FElement elt in fem.Elt[dom][FEType])
						foreach (G2FENode nod in elt.Nod[EFEDofType.Pot])
						{
							int str = nod.Str;
							// A joint uses its own material when its domain shape has a ShearJoint
							// feature or its domain level equals the mesh dimension; otherwise it
							// uses its Ref element when that is set. Other elements use their own
							// material.
							Material mat = (elt is G2FEJoint ? dom.Shp.ContainsFeature(typeof(ShearJoint)) || ((DDomain)dom).Lvl == dim ? elt : (elt as G2FEJoint).Ref!=null ? (elt as G2FEJoint).Ref : elt : elt).Mat;
							double[] crd = nod.Crd.Divide(Tables.SclFct["Length"]);
							// Groundwater materials supply their own Gamma at the scaled
							// coordinates; every other material uses the global Gravity value.
							double γF = mat!=null && mat.Category == EMaterialCategory.Groundwater ? (double)GetParameterValue(mat, "Gamma", crd, !finalize) : γ;
							if (mat.IsImpermeable) continue;
							p[str] = -(h[str] - nod.Crd[1] / (finalize ? Tables.SclFct["Length"] : 1.0)) * γF / (finalize ? 1.0 : Tables.SclFct["Head"]);
						}
			return p;
		}
		
		/// <summary>
		/// Post-processes nodes of no-flow domains whose pressure is still exactly zero, and resets
		/// the head to elevation wherever the pressure is negligible. The material and domain are
		/// taken from each node's owning element.
		/// </summary>
		public static void FinalisePorePressures(this G2Assemble asm)
		{
			Dictionary<String, double[]> Var = asm.Analysis.Var;
			double[] S = Var["Sˢ"]; double[] h = Var["hˢ"]; double[] p = Var["pˢ"]; double[] pᵉ = Var.ContainsKey("pˢᵢ") ? Var["pˢᵢ"] : null;
			double γ = (double)asm.Info.GetValue("Gravity");
			foreach (EFEType FEType in asm.Fem.Nod.Keys.Where(f => asm.Fem.Nod[f].ContainsKey(EFEDofType.Pot)))
				foreach (G2FENode nod in asm.Fem.Nod[FEType][EFEDofType.Pot])
				{
					int str = nod.Str;
					Material mat = (nod.Elt as G2FElement).Mat;
					double[] crd = nod.Crd.Divide(Tables.SclFct["Length"]);
					double γF = mat != null && mat.Category == EMaterialCategory.Groundwater ? (double)GetParameterValue(mat, "Gamma", crd, false) : γ;
					// Takes the initial pressure when "pˢᵢ" exists. S becomes 1 for negative
					// (saturated) pressure and 0 otherwise, and the head is rebuilt as -p/γF plus
					// elevation. A pressure larger than 1e-4 in magnitude records the shape in
					// PastFlowDomains.
					if (p[str] == 0.0 && asm.Analysis.NoFlowDomains.Contains((nod.Elt.Dom as D2Domain).Shp))
					{
						if (pᵉ != null) p[str] = pᵉ[str];
						S[str] = p[str]<0.0 ? 1: 0; 
						h[str] = -p[str] / γF + crd[1];
						if (Math.Abs(p[str])>1e-4) asm.Analysis.PastFlowDomains.Add((nod.Elt.Dom as D2Domain).Shp);
					}
					// With no pressure, the head equals the scaled elevation; for example, y = 3
					// gives h = 3.
					if (Math.Abs(p[str])<1e-16) h[str] = crd[1];
				}
		}

		/// <summary>
		/// "SSˢ" is allocated only once and kept between calls, so nodes that are not processed
		/// here keep their earlier values.
		/// </summary>
		public static void SetPressureBand(this G2Assemble asm)
		{
			Dictionary<String, double[]> Var = asm.Analysis.Var;
			G2FEM fem = asm.Fem;
			double[] p = Var["pˢ"];
			if (!Var.ContainsKey("SSˢ")) Var["SSˢ"] = new double[asm.Fem.TotDof[EFEDofType.Pot]];
			// Each potential node is mapped to the Quad elements of flow domains that contain it.
			// Nodes with an empty list are skipped below.
			Dictionary<G2FENode, List<G2FElement>> NodElt = new Dictionary<G2FENode, List<G2FElement>>();
			foreach (EFEType FEType in asm.Fem.Nod.Keys.Where(f => asm.Fem.Nod[f].ContainsKey(EFEDofType.Pot)))
				foreach (G2FENode nod in asm.Fem.Nod[FEType][EFEDofType.Pot])
					NodElt[nod] = new List<G2FElement>();
			foreach (D2Domain dom in fem.Elt.Keys.Where(d => fem.Elt[d].ContainsKey(EFEType.Quad) && FElement.DofTyp[EFEType.Quad].Contains(EFEDofType.Pot) && !asm.Analysis.NoFlowDomains.Contains(d.Shp)))
				foreach (G2FElement elt in fem.Elt[dom][EFEType.Quad])
					foreach (G2FENode nod in elt.Nod[EFEDofType.Pot])
						NodElt[nod].Add(elt);
			foreach (G2FENode pNd in NodElt.Keys.Where(n=>NodElt[n].Count>0))
				{
					int n = pNd.Str;
					EMaterialCategory typ = (pNd.Elt as G2FElement).Mat.Category;
					switch (typ)
					{
						case EMaterialCategory.Geomechanical:
							// Takes the pressure range over all potential nodes of every element
							// around the node.
							double pMin = double.MaxValue; double pMax = double.MinValue; 
							foreach (G2FElement elt in NodElt[pNd]) foreach (FENode nod in elt.Nod[EFEDofType.Pot])
								{
									int str = (nod as G2FENode).Str;
									pMin = Math.Min(pMin, p[str]);
									pMax = Math.Max(pMax, p[str]);
								}
							double rng = 0.75 * (pMax - pMin);
							// A non-zero band appears only when the neighbourhood holds both
							// signs. Example: pMin = -4, pMax = 4 gives rng = 6; p = 0 gives 1, p
							// = 3 gives cos²(π/4) = 0.5, and |p| ≥ 6 gives 0. Categories other
							// than Geomechanical and Groundwater leave the entry unchanged.
							Var["SSˢ"][n] = pMin < -1e-12 && pMax > 1e-12 ? Math.Pow(Math.Cos(Math.Min(1.0, Math.Abs(p[n] / rng)) * Math.PI / 2.0),2) : 1e-16;
							break;
						case EMaterialCategory.Groundwater:
							Var["SSˢ"][n] = 1e-16;
							break;
					}
				}
		}

		/// <summary>
		/// Fills f, which has dim components per flux node, with the element's average
		/// relative-permeability factor over its potential nodes, clipped below at stmin. When
		/// setNodalSat is true, "Sˢ" is zeroed and then receives the saturation at each potential
		/// node.
		/// </summary>
		public static double[] SetSaturation(this G2Assemble asm, double[] f, double[] p, bool setNodalSat = false)
		{
			double γ = (double)asm.Info.GetValue("Gravity");
			G2FEM fem = asm.Fem;
			int dim = fem.Mesh.Dim;
			double[] Sˢ = setNodalSat ? asm.Analysis.Var["Sˢ"].Init(0.0) : null;
			// Saturation
			double hstar = 0;
			double atanScl = 0;
			double Sr = 0;
			double Ss = 0;
			double alpha = 0;
			double nnset = 0;
			double mn = 0;
			
			object fminVal = asm.Info.GetValue("fmin");
			double stmin = fminVal != null ? (double)fminVal : 1e-4;
			// Preloading with stmin leaves that floor in place for DOFs of impermeable elements
			// and of other material categories.
			f.Init(stmin);
			
			foreach (D2Domain dom in fem.Elt.Keys.Where(d => d.FEType == EFEType.Quad || d.FEType == EFEType.Tri || d.FEType == EFEType.Line))
				foreach (EFEType FEType in fem.Elt[dom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.Pot)))
					foreach (G2FElement elt in fem.Elt[dom][FEType])
					{
						double sft = 0;
						Material mt = (elt is G2FEJoint ? dom.Shp.ContainsFeature(typeof(ShearJoint)) || ((DDomain)dom).Lvl == dim ? elt : (elt as G2FEJoint).Ref!=null ? (elt as G2FEJoint).Ref : elt : elt).Mat;
						if (mt.IsImpermeable) continue;
						switch (mt.Category)
						{
							case EMaterialCategory.Geomechanical:
							case EMaterialCategory.Groundwater:
								object satOpt = GetParameterValue(mt, "Saturation", null, true);
								ESaturationOption opt = satOpt != null ? (ESaturationOption)satOpt : ESaturationOption.Constant;
								foreach (FENode nd in elt.Nod[EFEDofType.Flx])
								{
									double[] crd = nd.Crd.Divide(Tables.SclFct["Length"]);
									int str = nd.Str;
									double γF = mt != null && mt.Category == EMaterialCategory.Groundwater ? (double)GetParameterValue(mt, "Gamma", crd, true) : γ;
									switch (opt)
									{
										
										case ESaturationOption.vanGenuchten:
											Sr = (double)GetParameterValue(mt, "Sr", crd, true);
											Ss = (double)GetParameterValue(mt, "Ss", crd, true);
											alpha = (double)GetParameterValue(mt, "alpha", crd, true);
											mn = (double)GetParameterValue(mt, "n", crd, true);
											// For example, n = 2 gives nnset = 0.5, which serves
											// as the exponent m in the van Genuchten law.
											nnset = (mn - 1) / mn;
											break;
										case ESaturationOption.Constant:
											object hsVal = GetParameterValue(mt, "hstar", crd, true);
											// hstar is converted to a pressure by γF and is 0 when
											// the parameter is missing.
											hstar = hsVal != null ? (double)hsVal * γF : 0.0;
											break;
										case ESaturationOption.Atan:
											object atVal = GetParameterValue(mt, "hstar", crd, true);
											// Example: hstar = 0.5 and γF = 10 give atanScl = 0.4.
											atanScl = atVal != null ? 2.0 / (double)atVal / γF : 0.0;
											break;	
									}
									sft = 0;
									foreach (FENode ft in elt.Nod[EFEDofType.Pot])
									{
										int fstr = ft.Str;
										double qf = p[fstr];
										double Sqf = 1.0;
										double SqfI = 1.0;
										switch (opt)
										{
											case ESaturationOption.vanGenuchten:
												double hpc = -qf / γF;
												// A positive suction head (negative p) gives full
												// Ss; otherwise the van Genuchten curve applies. Sqf
												// is then the relative permeability factor built
												// from the effective saturation Se.
												SqfI = p != null ? hpc > 0.0 ? Ss : Sr + (Ss - Sr) * Math.Pow(1 + Math.Pow(Math.Abs(alpha * hpc), mn), -nnset) : 1.0; // Saturation
												double Se = (SqfI - Sr) / (Ss - Sr); // Effective Saturation
												Sqf = Math.Abs(Se - 1.0) < 1e-8 ? 1.0 : Math.Sqrt(Se) * Math.Pow(1.0 - Math.Pow(1.0 - Math.Pow(Se, 1.0 / nnset), nnset), 2);
											break;
											case ESaturationOption.Constant:
												// Example with hstar = 10: qf = 4 gives 0.6, qf at
												// or below 1e-6 gives 1, and qf above 10 gives 0.
												double qffCns = p != null ? qf < 1e-6 ? 1.0 : qf <= hstar ? 1 - qf / Math.Max(hstar,1e-8) : 0.0 : 1.0;
												SqfI = qffCns; Sqf = qffCns;
											break;
											case ESaturationOption.Atan:
												// Example with atanScl = 0.4: qf = 0 gives 0.5, and
												// qf = -5 gives 0.5·(1 + tanh 2) ≈ 0.98.
												double qffAtn = p != null ? Math.Max(stmin, 0.5 * (1 + Math.Tanh(atanScl * -qf))) : 1.0;
												SqfI = qffAtn; Sqf = qffAtn;
											break;
										}
										sft += Sqf;
										if (setNodalSat) Sˢ[fstr] = SqfI;
									}
									sft /= elt.Nod[EFEDofType.Pot].Length;
									// The same averaged factor is written to all dim components
									// starting at the flux node offset.
									for (int d = 0; d < dim; d++) f[str + d] = Math.Max(sft, stmin);
								}
								break;
						}
					}
			return f;
		}

		/// <summary>
		/// Builds "pᶠ" as a copy of "pˢ" and then adjusts it once per potential node. The default
		/// AverageAlphaDensity keeps only non-positive pressures (p = 5 gives 0). DensitySaturation
		/// weights p by the saturation factor (p = 5 with Sqf = 0.5 gives 2.5).
		/// </summary>
		public static double[] SetPressureForce(this G2Assemble asm)
		{
			double γ = (double)asm.Info.GetValue("Gravity");
			G2FEM fem = asm.Fem;
			int dim = fem.Mesh.Dim;
			Dictionary<String, double[]> Var = asm.Analysis.Var;
			object effVal = asm.Info.GetValue("EffectiveStress");
			EEffectiveStress method = effVal != null ? (EEffectiveStress)effVal : EEffectiveStress.AverageAlphaDensity;
			object fminVal = asm.Info.GetValue("fmin");
			double fmin = fminVal != null ? (double)fminVal : 1e-4;

			double[] p = Var["pˢ"];
			Var["pᶠ"] = new double[Var["pˢ"].Length];
			double[] pᶠ = Var["pᶠ"] = Vec.CopyTo(Var["pˢ"], Var["pᶠ"]);
			
			// Saturation
			// Var["pᶠ"] ...  adjusted pore pressures using saturation
			
			int[] skip = new int[Var["pˢ"].Length];
			foreach (D2Domain dom in fem.Elt.Keys.Where(d => d.FEType == EFEType.Quad || d.FEType == EFEType.Tri || d.FEType == EFEType.Line))
				foreach (EFEType FEType in fem.Elt[dom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.Pot)))
					foreach (G2FElement elt in fem.Elt[dom][FEType])
					{
						Material mt = (elt is G2FEJoint ? dom.Shp.ContainsFeature(typeof(ShearJoint)) || ((DDomain)dom).Lvl == dim ? elt : (elt as G2FEJoint).Ref!=null ? (elt as G2FEJoint).Ref : elt : elt).Mat;
						if (mt.IsImpermeable) continue;
						switch (mt.Category)
						{
							case EMaterialCategory.Groundwater:
							case EMaterialCategory.Geomechanical:
								object satOpt = GetParameterValue(mt, "Saturation", null, true);
								ESaturationOption opt = satOpt != null ? (ESaturationOption)satOpt : ESaturationOption.Constant;
								foreach (var nd in elt.Nod[EFEDofType.Pot])
								{
									int str = nd.Str;
									if (skip[str] == 0)
									{
										skip[str] = 1;
										double[] crd = nd.Crd.Divide(Tables.SclFct["Length"]);
										double γF = mt != null && mt.Category == EMaterialCategory.Groundwater ? (double)GetParameterValue(mt, "Gamma", crd, true) : γ;
										double qf = p[str];
										double Sqf = 1.0;
										switch (opt)
										{
											case ESaturationOption.vanGenuchten:
												double Sr = (double)GetParameterValue(mt, "Sr", crd, true);
												double Ss = (double)GetParameterValue(mt, "Ss", crd, true);
												double alpha = (double)GetParameterValue(mt, "alpha", crd, true);
												double mn = (double) GetParameterValue(mt, "n", crd, true);
												double nnset = (mn - 1) / mn;
												double hpc = -qf / γF;
												Sqf = p != null ? hpc > 0.0 ? Ss : Sr + (Ss - Sr) * Math.Pow(1 + Math.Pow(Math.Abs(alpha * hpc), mn), -nnset) : 1.0;
												// For van Genuchten, the weighting uses the
												// effective saturation (S - Sr)/(Ss - Sr) rather
												// than the raw saturation.
												Sqf = (Sqf - Sr) / (Ss - Sr);
												break;
											case ESaturationOption.Constant:
												object hsVal = GetParameterValue(mt, "hstar", crd, true);
												double hstar = hsVal != null ? (double)hsVal * γF : 0.0;
												Sqf = p != null ? qf < 1e-6 ? 1.0 : qf <= hstar ? 1 - qf / Math.Max(hstar, 1e-8) : 0.0 : 1.0;
												break;
											case ESaturationOption.Atan:
												object atVal = GetParameterValue(mt, "hstar", crd, true);
												double Sqfm = atVal != null ? 2.0 / (double)atVal / γF : 0.0;
												Sqf = p != null ? Math.Max(fmin, 0.5 * (1 + Math.Tanh(Sqfm * -qf))) : 1.0;
												break;
										}
										switch (method)
										{
											case EEffectiveStress.AverageAlphaDensity:
												pᶠ[str] = Math.Min(p[str], 0.0);
												break;
											case EEffectiveStress.DensitySaturation:
												pᶠ[str] = Sqf * p[str];
												break;
										}
									}
								}
								break;
						}
					}
			return pᶠ;
		}

		/// <summary>
		/// Scales permeabilities by the saturation factors from SetSaturation and by the Length
		/// scale. It then forms the conductance matrix (Bdᵀ,q·diag(k))·Bd,q in the solver's C
		/// matrix and derives nodal fluxes "qnˢ" = -C·h, gradients "qqˢ" = -Bd,q·h, and point
		/// fluxes "qˢ" = gradient times k.
		/// </summary>
		public static void FormFluxes(this G2Assemble asm)
		{
			G2FEM fem = asm.Fem;
			int dim = asm.Fem.Mesh.Dim;
			EDimensionality Ar = asm.Fem.Info.Dimensionality;
			Dictionary<String, double[]> Var = asm.Analysis.Var;
			double[] k = Var["kˢ"];
			double[] f = Var["fˢ"];
			double[] h = Var["hˢ"];
			double[] p = Var["pˢ"];
			Sparse S = asm.Analysis.Solve.Opt.C;
			f = SetSaturation(asm, f, p, true);
			k = k.Multiply(f, ref k).Divide(Tables.SclFct["Length"]);
			// Without a gradient matrix, all three flux arrays are returned as zeros of the
			// correct size.
			if (asm.MS["Bd,q"] == null || asm.MS["Bd,q"].IsEmpty) { Var["qqˢ"] = new double[k.Length]; Var["qˢ"] = new double[k.Length]; Var["qnˢ"] = new double[h.Length]; return; }
			double[] q = Var["qqˢ"] = new double[k.Length];
			double[] qs = Var["qˢ"] = new double[k.Length];
			double[] qnʹ = Var["qnˢ"] = new double[h.Length];
			asm.MS["Bdᵀ·k"] = asm.MS["Bdᵀ,q"].MultVDiag(k, asm.MS["Bdᵀ·k"]);
			S = asm.MS["Bdᵀ·k"].MultM(asm.MS["Bd,q"], S, true, true);
			// In axisymmetric runs, nodal fluxes are divided by the Length scale and gradients by
			// its square root.
			qnʹ = Var["qnˢ"] = S.MultV(h, qnʹ, 0, -1, null, true).Negate().Divide(Ar==EDimensionality.AXI ? Tables.SclFct["Length"] : 1);
			q = Var["qqˢ"] = asm.MS["Bd,q"].MultV(h, q, 0, -1, null, false).Negate().Divide(Ar == EDimensionality.AXI ? Math.Sqrt(Tables.SclFct["Length"]) : 1);
			qs = Var["qˢ"] = q.Multiply(k,ref qs);
			
			foreach (D2Domain dom in fem.Elt.Keys.Where(d => d.FEType == EFEType.Quad || d.FEType == EFEType.Tri || d.FEType == EFEType.Line))
				foreach (EFEType FEType in fem.Elt[dom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.Pot)))
					foreach (G2FElement elt in fem.Elt[dom][FEType])
					{
						// Point fluxes are weighted by Length divided by the square root of the
						// element size; for example, Length 1 and size 4 give 0.5.
						double wgt = Tables.SclFct["Length"]/Math.Sqrt(elt.Smp.Sze);
						foreach (FENode nd in elt.Nod[EFEDofType.Flx])
						{
							int fstr = nd.Str;
							for (int f1 = 0; f1 < dim; f1++) qs[fstr + f1] *= wgt; 
						}
					}
		}
	}
}
