using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Telmeza;
using Telmeza.Mesh;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Telmeza.Extensions;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Mesh;
using Synevan.Localize;
using System;
using System.Windows;
using System.Reflection;

namespace Synevan.Analysis.G2
{
	public partial class G2Analysis
	{
		/// <summary>
		/// Interpolates the results of stage start onto the nodes of the current Fem and writes
		/// them into Var. Fem is modified in place and returned. Arrays already present in Var are
		/// kept, and only missing ones are allocated.
		/// </summary>
		private G2FEM MapFromResult(Stage start, EAnalysisType anlTyp)
		{
			StageResults res = start.Result;                                  // For convenience
			int         dim = Fem.Mesh.Dim;                                    // Problem dimension
			double[]    crd = new double[dim];
			double      scl = Fem.Mesh.SclFct;                                 // Scaling factor
			EFECode     code = Fem.Info.ElementCode;
			Dictionary<EFEDofType, List<string>> varNames = new Dictionary<EFEDofType, List<string>>();
			DateTime    t = DateTime.Now;

			// Set up variable tables for dof types of interest and set dictionary for translation between analysis type and result names
			switch (anlTyp)
			{
				// Each case allocates only arrays absent from Var, sized by the total dof count of
				// their type. varNames lists which of them get scaled per dof type after
				// interpolation.
				case EAnalysisType.LowerBound:
					if (!Var.ContainsKey("pˢᵢ")) Var["pˢᵢ"] = new double[Fem.TotDof[EFEDofType.PoreNode]];
					varNames[EFEDofType.PoreNode] = new List<string> { "pˢᵢ" }; break;
				case EAnalysisType.UpperBound:
				case EAnalysisType.Kinematic:
					if (!Var.ContainsKey("σ′ᵢ")) Var["σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					varNames[EFEDofType.Cartesian] = new List<string> { "σ′ᵢ" }; break;
				case EAnalysisType.GradedMesh:
					if (!Var.ContainsKey("σ′ᵢ")) Var["σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵢ")) Var["εᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵉᵢ")) Var["εᵉᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("Cᵢ·σ′ᵢ")) Var["Cᵢ·σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("uᵢ")) Var["uᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					if (!Var.ContainsKey("Rᵢ")) Var["Rᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					varNames[EFEDofType.Cartesian] = new List<string> { "σ′ᵢ" };
					varNames[EFEDofType.Displacement] = new List<string> { "uᵢ", "Rᵢ" };
					break;
				case EAnalysisType.PMP:
				case EAnalysisType.PMPErosion:
					if (!Var.ContainsKey("σ′ᵢ")) Var["σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵢ")) Var["εᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵖᵢ")) Var["εᵖᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵉᵢ")) Var["εᵉᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("Cᵢ·σ′ᵢ")) Var["Cᵢ·σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("uᵢ")) Var["uᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					if (!Var.ContainsKey("Rᵢ")) Var["Rᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					varNames[EFEDofType.Cartesian] = new List<string> { "σ′ᵢ" };
					varNames[EFEDofType.Displacement] = new List<string> { "uᵢ", "Rᵢ" };
					break;
				case EAnalysisType.IWP:
					if (!Var.ContainsKey("σ′ᵢ")) Var["σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵢ")) Var["εᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵖᵢ")) Var["εᵖᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("εᵉᵢ")) Var["εᵉᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("Cᵢ·σ′ᵢ")) Var["Cᵢ·σ′ᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
					if (!Var.ContainsKey("uᵢ")) Var["uᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					if (!Var.ContainsKey("Rᵢ")) Var["Rᵢ"] = new double[Fem.TotDof[EFEDofType.Displacement]];
					if (!Var.ContainsKey("pₑᵢ")) Var["pₑᵢ"] = new double[Fem.TotDof[EFEDofType.PoreNode]];
					if (Creep)
					{
						if (!Var.ContainsKey("εᶜᵢ")) Var["εᶜᵢ"] = new double[Fem.TotDof[EFEDofType.Cartesian]];
						// These two arrays are sized from FENode.IDs for Cartesian plus one, not
						// from TotDof, so they are indexed by that counter.
						if (!Var.ContainsKey("pᵥ")) Var["pᵥ"] = new double[FENode.IDs[EFEDofType.Cartesian] + 1];
						if (!Var.ContainsKey("Φᶜ")) Var["Φᶜ"] = new double[FENode.IDs[EFEDofType.Cartesian] + 1];
					}
					varNames[EFEDofType.Cartesian] = new List<string> { "σ′ᵢ" };
					varNames[EFEDofType.Displacement] = new List<string> { "uᵢ", "Rᵢ" };
					varNames[EFEDofType.PoreNode] = new List<string> { "pₑᵢ" };
					break;
			}

			// εFᵢ is created only when Cᵢ·σ′ᵢ exists, which after the switch means the GradedMesh,
			// PMP and IWP cases.
			if (Fem.Nod.ContainsKey(EFEType.Set))
			{
				if (!Var.ContainsKey("Fᵢ")) Var["Fᵢ"] = new double[Fem.TotDof[EFEDofType.Set]];
				if (Var.ContainsKey("Cᵢ·σ′ᵢ") && !Var.ContainsKey("εFᵢ")) Var["εFᵢ"] = new double[Fem.TotDof[EFEDofType.Set]];
				varNames[EFEDofType.Set] = new List<string> { "Fᵢ" };
			}

			// MapDic must be filled before the loops below, which index it by analysis type,
			// result type and reference FE type.
			SetMapDictionary(anlTyp, start.AnalysisType, start.Result);

			// Tracking nodes that has been mapped
			Dictionary<EFEDofType, HashSet<G2FENode>> tracked = new Dictionary<EFEDofType, HashSet<G2FENode>>();
			Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<long, G2FENode>>> mapTable = new Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<long, G2FENode>>>();
			Dictionary<EFEDofType, Dictionary<string, int>> resultPositions = new Dictionary<EFEDofType, Dictionary<string, int>>();
			Dictionary<string, int> resPos = null;

			// Result types are visited from value dim down to 0. Because tracked is never cleared,
			// a node mapped from a higher result type is skipped for all lower ones.
			for (int r = dim; r >= 0; r--)
			{
				EResType resTyp = (EResType)r;
				double[] other = new double[dim],   // For interpolation
						 vec = new double[dim];     // Vector from center

				// Result types missing from the stage result or from the map dictionary are
				// skipped entirely.
				if (!res.ContainsKey(resTyp) || !MapDic[anlTyp].ContainsKey(resTyp)) continue;

				// Loop over the FE domains and map
				foreach (D2Domain dom in Fem.Elt.Keys.Where(dom =>                                     // For all FE domains...
					dom.FEType != EFEType.None && dom.FEType.GetType().GetField(dom.FEType.ToString()).FirstAttribute<AssociatedMapType>().MapType == resTyp &&
					MapDic[anlTyp][resTyp].ContainsKey(FElement.TypAsm[dom.FEType])))                  // ...with a relevant result nneeds mapping
				{
					// Clear tracking dictionaries
					mapTable.Clear();
					// mapTable and resultPositions are reset for every domain, but tracked
					// persists across domains and result types.
					resultPositions.Clear();

					// Only FE types whose reference type appears in MapDic for this result type
					// are mapped.
					foreach (EFEType typ in Fem.Elt[dom].Keys.Where(femTyp => MapDic[anlTyp][resTyp].ContainsKey(FElement.TypMap[femTyp])))
					{
						EFEType refTyp = FElement.TypMap[typ]; // Reference FE type (CST, as opposed to CST_PORE, etc.)
						double[] ip = null; // Storage for IP coordinates
						// The variable positions are computed once from the material of the first
						// element. Elements with another material, such as interfaces, get their
						// own positions at the resPos assignment below.
						Material eltMat = Fem.Elt[dom][typ][0].Mat; // Gets used to exclude Interface/Beam/group materials defs

						// Prepare all the tracking/mapping dictionaries
						if (!mapTable.ContainsKey(refTyp)) mapTable[refTyp] = new Dictionary<EFEDofType, Dictionary<long, G2FENode>>();
						foreach (EFEDofType dofTyp in MapDic[anlTyp][resTyp][refTyp].Keys)
						{
							// Positions are overwritten per dof type for each FE type, so they
							// always belong to the current typ.
							resultPositions[dofTyp] = GetVarPos(typ, dofTyp, eltMat);
							if (!tracked.ContainsKey(dofTyp)) tracked[dofTyp] = new HashSet<G2FENode>();
							if (!mapTable[refTyp].ContainsKey(dofTyp)) mapTable[refTyp][dofTyp] = new Dictionary<long, G2FENode>();
						}

						foreach (G2FElement elt in Fem.Elt[dom][typ])
						{
							G2FElement femElt = elt.GetRefElementToMap();
							// Level-0 domains are always permanent. On deeper levels a node is
							// permanent only when the level equals r and the simplex is internal.
							// The short-circuit guarantees Brp[dom.Lvl - 1] is read only when Lvl
							// is not 0.
							bool isPerm = dom.Lvl == 0 || (dom.Lvl == r && ((D2Simplex)femElt.Smp).IsInternal(Mesh.Brp[dom.Lvl - 1].TotNod, Mesh.Brp[dim].TotNod));
							SynevanShape oldShp = ((D2Domain)femElt.Dom).Shp;
							Material actMat = dom.Shp.GetMaterial();
							// Dividing by scl puts the center in the same unscaled coordinates as
							// crd and the stored result shapes.
							double[] ctr = Vec.Divide(femElt.Smp.Cnt, scl); // Center of old simplex

							foreach (EFEDofType dofTyp in elt.Nod.Keys.Where(dofTyp => MapDic[anlTyp][resTyp][refTyp].ContainsKey(dofTyp)))
							{
								SynevanShape shp = null;

								// Handling of interfaces
								resPos = elt.Mat == eltMat ? resultPositions[dofTyp] : GetVarPos(typ, dofTyp, elt.Mat);

								// shp is declared outside this loop, so a shape found for one node
								// is reused as fallback for later nodes of the same dof type.
								for (int i = 0; i < elt.Nod[dofTyp].Length; i++)
								{
									G2FENode nod = (G2FENode)elt.Nod[dofTyp][i];                // Cast as a G2FENode
									crd = Vec.Divide(nod.Crd, scl);                             // Coordinates of the current node

									// Only do the full evaluation for nodes not already treated
									if (tracked[dofTyp].Contains(nod)) continue;

									// Equal coordinates give equal ids. Coincident nodes of the
									// same reference type and dof type then copy the first result
									// instead of being interpolated again.
									long nodId = nod.Crd.GetArrayHashCode(); // Unique identifier for node -> at most one calculation per node (not per simplex)

									if (mapTable[refTyp][dofTyp].ContainsKey(nodId))
									{
										// Copying marks the node as tracked, so it is never
										// interpolated later.
										CopyVar(nod, mapTable[refTyp][dofTyp][nodId], MapDic[anlTyp][resTyp][refTyp][dofTyp], Var, resPos);
										tracked[dofTyp].Add(nod);
										continue;
									}

									// The offset is 1e-4 of the vector toward the old simplex
									// center. For crd = (0, 0) and ctr = (3, 0) it gives vec =
									// (3e-4, 0). The search point then lies inside the domain
									// rather than on its boundary.
									vec = Vec.Multiply(Vec.Minus(ctr, crd, vec), 1e-4);         // Semi-extrapolate the strain/stress field away from FEM boundary 
																								// by moving the coordinate contribution slightly out into the domain
									other = Vec.Plus(crd, vec, other);                          // Find new coordinate of the point
									// Projection keeps the shifted point on the old shape even
									// when the offset leaves it.
									other = oldShp.ProjectPoint(other.ToPoint(), local: false);  // ... and force it back onto the old FEM domain
									TreeSimplex tSmp; // Simplex in the back tree from which we want to extract FE information

									// More expensive to call ContainsPoint method, but simpler to code
									SynevanShape otherShp = start.Result.Data.ContainsPoint(other.ToPoint(), resTyp == EResType.Cell ? typeof(Face) : resTyp == EResType.Edge ? typeof(Edge) : typeof(Node), MapTyp[resTyp]);

									// Exclude interfaces with different material than the surrounding  M A T E R I A L _ C H A N G E
									if (otherShp != null && !(elt is G2FEJoint) && actMat != null)
									{
										Material otherMat = otherShp.GetMaterial();
										if (otherMat != null)
											MaterialChange = actMat.ID != otherMat.ID;
									}

									// Also try point location using the un-modified coordinates
									if (otherShp == null && dofTyp == EFEDofType.Displacement)
										otherShp = start.Result.Data.ContainsPoint(crd.ToPoint(), resTyp == EResType.Cell ? typeof(Face) : resTyp == EResType.Edge ? typeof(Edge) : typeof(Node), MapTyp[resTyp]);

									// Prioritize the shape found via the extrapolated point
									shp = otherShp ?? shp ?? start.Result.Data.ContainsPoint(ctr.ToPoint(), resTyp == EResType.Cell ? typeof(Face) : resTyp == EResType.Edge ? typeof(Edge) : typeof(Node), MapTyp[resTyp]);

									// A node with no shape found is neither interpolated nor
									// tracked, so a later domain or lower result type may still
									// map it.
									if (shp != null)
									{
										// Both points are projected into the shape's local frame.
										// The tree search starts at the node and uses the shifted
										// point to pick a direction.
										double[] oldCrd = shp.ProjectPoint(crd.ToPoint(), local: true);
										double[] newCrd = shp.ProjectPoint(other.ToPoint(), local: true);

										// Shapes without results leave the node untouched.
										if (res[resTyp].ShapeResults.ContainsKey(shp))
										{
											ShapeResults shpRes = res[resTyp].ShapeResults[shp];
											double ld = 0; // How far from line before exiting simplex

											// ip receives the interpolation coordinates inside the
											// found simplex. ld is required by the call and is not
											// read afterward.
											tSmp = shpRes.Trees.FindSimplex(oldCrd, ref ip, shpRes.TreePoints, ref ld, null, newCrd);

											if (tSmp != null)
											{
												// Perform the actual interpolation within the simplex tSmp
												GetVarValue(res[resTyp], nod.Str, nod.ID, ip, tSmp.Nod, MapDic[anlTyp][resTyp][refTyp][dofTyp], Var, resPos);

												// Scaling runs right after interpolation and uses
												// the found simplex volume. It must not run a second
												// time for the same node.
												nod.ScaleVars(Var, varNames[dofTyp], refTyp, code, dofTyp, Tables.SclFct, EScalingAction.Scale, EMappingScheme.Interpolate, tSmp.Volume(shpRes.TreePoints), 1);

												// Store values of a node if the node is permanent -> it doesn't disappear in a future mesh adaptation
												if (isPerm)
												{
													mapTable[refTyp][dofTyp][nodId] = nod;
												}

												tracked[dofTyp].Add(nod);
											}
											else
											{
												// Failing to find a simplex in a shape that has
												// results aborts the whole mapping.
												throw new IndexOutOfRangeException("Error in Match: simplex is not found in Back simplex tree");
											}
										}
									}

								}
							}

							// Substitute the multipliers of the joints
							if (elt is G2FEJoint) elt.Substitute(Var, true);
						}
					}
				}

			}

			DateTime end = DateTime.Now;
			// The same Fem instance is returned, not a copy.
			return Fem;
		}
	}
}
