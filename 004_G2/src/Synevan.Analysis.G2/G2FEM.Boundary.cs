/*
 * Builds collapsed joint elements and boundary-condition records on a two-dimensional mesh.
 * FormSpring places an SSP or TSP element at a simplex centre, registers it in Elt and links its
 * two nodes through CplDic, one to sNod and one to neighbouring nodes. FormBoundary chooses which
 * element simplices a boundary feature touches and passes them to ApplyBC. ApplyBC filters
 * elements by material category and feature kind, then adds G2FEBoundary entries to Bnd. All of
 * these methods read or change the shared SmpDic, CplDic, Elt and Bnd dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
	public partial class G2FEM
	{
		#region Internals

		/// <summary>
		/// Returns null unless elt is SJT or INT and has a node of the chosen kind at the simplex
		/// centre. A null bseCrd takes the SSP path, and a bseCrd equal to the centre within 1e-12
		/// takes the TSP path. Any other point creates nothing and returns null.
		/// </summary>
		internal G2FElement FormSpring(int lvl, D2Simplex smp, double[] bseCrd, G2FElement elt)
		{
			// G2Nrm elements use INP nodes and all others use VRT; every lookup below uses this
			// kind.
			EFEDofType dofTyp= 
				Info.ElementCode == EFECode.G2Nrm ? EFEDofType.INP : EFEDofType.VRT;
			int dim = Mesh.Dim;
			double[] crd = smp.Cnt;
			EFEType femTyp = elt.Typ;

			if (femTyp == EFEType.SJT || femTyp == EFEType.INT)
			{
				G2FElement sjt = null, jnt = null;

				G2FENode sNod = (G2FENode)elt.GetNode(dofTyp, crd);

				if (sNod == null)
					return null;

				List<G2FElement> sjtLst = new List<G2FElement>();

				double[][] smpLst = new double[elt.Smp.Nod.Length][];

				// The first two points coincide, so the new element has zero length at the centre.
				smpLst[0] = smpLst[1] = crd;

				#region Shear joints

				if (bseCrd == null)
				{
					if ((elt.Dom as D2Domain).Sup.Count > 0 &&
						SmpDic.ContainsKey(elt.Smp) && CplDic.ContainsKey(sNod))
					{
						sjtLst = CplDic[sNod].Select(c => c.CplElt as G2FElement).ToList();

						List<FECoupling> cplLst = CplDic[sNod].Where(c => c.CplElt.Typ == EFEType.SLD).ToList();

						HashSet<G2FENode> nodLst = new HashSet<G2FENode>();

						foreach (FECoupling cpl in cplLst)
							nodLst.Add(cpl.CplNod as G2FENode);

						// Moves the SLD couplings onto the first joint on this simplex that holds
						// all of their nodes. When there are no SLD couplings the node set is
						// empty, so the first joint found matches.
						var cElt = SmpDic[elt.Smp].FirstOrDefault(e =>
							e is G2FEJoint && !nodLst.Any(n => !e.Nod[dofTyp].Contains(n)));

						if (cElt != null)
						{
							foreach (FECoupling cpl in cplLst)
								cpl.CplElt = cElt;
						}

						sjtLst = CplDic[sNod].Select(c => c.CplElt as G2FElement).ToList();

						EFEType jType = EFEType.SSP;

						sjt = new G2FEJoint(jType, Mesh.Dim, lvl,
							Nod[jType], SmpDic, elt.Dom as D2Domain, smp,
							FElement.Are[jType], NbrDom[jType], NbrCrs[jType], new List<FElement>(), null,
							smpLst, null, null, elt);

						if (sjt == null || sjt.Dom == null)
							return null;

						if (sNod != null && CplDic.ContainsKey(sNod))
						{
							// Node 0 couples to sNod with orientation 1. Node 1 copies every sNod
							// coupling, re-pointed at the joint, so the joint sits between sNod
							// and its former partners.
							CplDic[sjt.Nod[dofTyp][0] as G2FENode] =
								new List<FECoupling>{new FECoupling
									{CplNod = sNod, CplElt = elt, CurElt = sjt, Orn = 1},
								}; 

							CplDic[sjt.Nod[dofTyp][1] as G2FENode] = new List<FECoupling>();

							foreach(FECoupling cpl in CplDic[sNod])
								CplDic[sjt.Nod[dofTyp][1] as G2FENode].Add(
									new FECoupling { CplNod = cpl.CplNod, CplElt = cpl.CplElt, 
										CurElt = sjt, Orn = cpl.Orn});
						}

						// The entry is keyed by the element material and the joint type; First
						// throws when no entry matches.
						sjt.Mat = Telmeza.Extensions.Tables.MatDrv[
							Telmeza.Extensions.Tables.MatDrv.Keys.First(k => k.Key == elt.Mat && k.Value == jType)];

						Elt[sjt.Dom as D2Domain][jType].Add(sjt);
					}
				}

				#endregion

				#region Tension cut-off

				if (bseCrd != null && Numeric.Vec.Equal(bseCrd, crd, 1e-12))
				{
					EFEType iType = EFEType.TSP;

					jnt = new G2FElement(iType, Mesh.Dim, lvl,
						Nod[iType], Mesh.Bck.NodSmp[lvl], Mesh.Bck.Smp[lvl],
						SmpDic, smp.Dom as D2Domain, smp,
						FElement.Are[iType], NbrDom[iType], NbrCrs[iType], new List<FElement>(), null,
						smpLst, null, null);

					if (jnt == null || jnt.Dom == null)
						return null;

					if (sNod != null)
					{
						CplDic[jnt.Nod[dofTyp][0] as G2FENode] =
							new List<FECoupling> { new FECoupling 
								{ CplNod = sNod, CplElt = elt, CurElt = jnt, Orn = 1 },
							};

						List<FECoupling> cplLst = new List<FECoupling>();

						if (CplDic.ContainsKey(sNod))
							sjtLst = CplDic[sNod].Select(c => c.CplElt as G2FElement).ToList();

						// Each neighbour is ranked by how far the direction to its simplex centre
						// deviates from the outward direction. The smallest deviation wins, and a
						// tie within 1e-08 goes to the later neighbour.
						double outAngl = jnt.GetOutwardDirection().ToVector().DirAngle();

						double minAngle = double.MaxValue;

						switch (dofTyp)
						{
							case EFEDofType.VRT:
								{
									HashSet<FENode> nodSpr = new HashSet<FENode>();

									// Each winner clears the list, so only one coupling remains;
									// deviations of 0.4, 0.1 and 0.3 keep only the 0.1 candidate.
									foreach (int s in Mesh.Bck.NodSmp[dim][smp.Nod[0].ID])
									{
										D2Simplex smp2 = Mesh.Bck.Smp[dim][s] as D2Simplex;

										FElement eltSmp2 = null;

										if (SmpDic.ContainsKey(smp2))
											eltSmp2 = SmpDic[smp2].FirstOrDefault(e =>
												e.Typ == EFEType.SLD);

										if (eltSmp2 == null || sjtLst.Contains<FElement>(eltSmp2))
											continue;

										if (eltSmp2 != null)
										{
											double curAngl = Math.Abs((smp2.Cnt.ToPoint() - crd.ToPoint()).
												DirAngle() - outAngl);

											G2FENode sNod2 = eltSmp2.GetNode(EFEDofType.VRT, crd) as G2FENode;

											if (sNod2 != null && !nodSpr.Contains(sNod2) &&
												curAngl <= minAngle + 1e-08)
											{
												cplLst.Clear();

												cplLst.Add(new FECoupling { CplNod = sNod2, CplElt = eltSmp2, CurElt = jnt, Orn = 1 });

												nodSpr.Add(sNod2);

												minAngle = curAngl;
											}
										}
									}
								}
								break;

							case EFEDofType.INP:
								{
									HashSet<FElement> jntSmp = new HashSet<FElement>();

									foreach (int s in Mesh.Bck.NodSmp[dim - 1][smp.Nod[0].ID])
									{
										DSimplex smp1 = Mesh.Bck.Smp[dim - 1][s];

										List<FElement> jntLst = null;

										if (SmpDic.ContainsKey(smp1))
											jntLst = SmpDic[smp1].Where(e =>
												e.Typ == EFEType.JNT &&
												Numeric.Vec.Equal(e.GetTwinPoint(), bseCrd, 1e-12)).ToList();

										if (jntLst != null)
										{
											foreach (FElement jElt in jntLst)
											{
												if (sjtLst.Contains<FElement>(jElt))
													continue;

												double curAngl = Math.Abs((smp1.Cnt.ToPoint() - crd.ToPoint()).DirAngle()
													- outAngl);

												// A joint with two nodes at bseCrd adds a pair of
												// couplings: the first node clears the list and gets
												// orientation 1, the second is appended with -1. A
												// later joint with a smaller deviation clears the
												// pair.
												foreach (G2FENode n in jElt.Nod[dofTyp].Where(n => Numeric.Vec.Equal(n.Crd, bseCrd, 1e-12)))
												{
													if (curAngl <= minAngle + 1e-08)
													{
														if (!jntSmp.Contains(jElt))
															cplLst.Clear();

														cplLst.Add(new FECoupling { CplNod = n, CplElt = jElt, CurElt = jnt, Orn = jntSmp.Contains(jElt) ? -1 : 1 });

														jntSmp.Add(jElt);

														minAngle = curAngl;
													}
												}
											}
										}
									}
								}
								break;
						}

						// This list is empty when no candidate qualified.
						CplDic[jnt.Nod[dofTyp][1]] = cplLst;
					}

					jnt.Mat = Telmeza.Extensions.Tables.MatDrv[
						Telmeza.Extensions.Tables.MatDrv.Keys.First(k => k.Key == elt.Mat && k.Value == iType)];

					Elt[jnt.Dom as D2Domain][iType].Add(jnt);
				}

				#endregion

				return sjt ?? jnt;
			}

			return null;
		}

		#endregion

		/// <summary>
		/// Tries collapsed joint elements first, then the simplices that smp is a side of, and at
		/// level 0 a fallback. A sideOption below 3 stops at the first side that accepts the
		/// condition.
		/// </summary>
		internal void FormBoundary(int lvl, D2Domain dom, D2Simplex smp, SynevanFeature bndTyp, int sideOption = 0)
		{
			int dim = Mesh.Dim; 
          
            bool chkCirJnt = SmpSmp.ContainsKey(EFEType.JNT) && 
				(bndTyp is DistributedLoad || bndTyp is Support) && (smp.Sup.Count == 2 ||
                dom.Shp.ContainsFeature(typeof(ShearJoint)));

            bool add = false;

			if (chkCirJnt && SmpSmp[EFEType.JNT].ContainsKey(smp) && SmpSmp[EFEType.JNT][smp].Any(s => SmpDic.ContainsKey(s) && SmpDic[s].Any(e => e is G2FEJoint)))
			{
				EEdgeSide side = bndTyp is DistributedLoad ? (bndTyp as DistributedLoad).Side : EEdgeSide.LEFT;

				// Sets how many collapsed elements per joint simplex get the condition: dim for
				// G2Nrm on a side with dim supports, otherwise 1. Supports on two-sided simplices
				// take all of them.
				int k = Info.ElementCode == EFECode.G2Nrm ? 
					smp.Sup.Count == dim ? dim : 1 : 1;

				foreach (D2Simplex s in SmpSmp[EFEType.JNT][smp])
				{
					List<FElement> jnt = SmpDic[s].Where(eltSmp => (eltSmp as G2FElement).IsCollapsed()).ToList();

					jnt = jnt.Where(e => e.Nod.ContainsKey(
						Info.ElementCode == EFECode.G2Nrm ? EFEDofType.INP : EFEDofType.VRT)).ToList();

					if (bndTyp is Support && smp.Sup.Count == 2)
						k = jnt.Count;

					for (int i = 0; i < k; i++)
					{
						// Loads on the bottom side read the list from its end; with 4 elements and
						// k = 2 this gives indices 3 and 2.
						int n = smp.Sup.Count == 2 && side == EEdgeSide.BOTM ? 
							jnt.Count - i - 1 : i;

						G2FEBoundary bnd = new G2FEBoundary(jnt[n]) { Smp = s };

						Bnd[dom][bndTyp].Add(bnd);
					}
				}
			}

			else if (smp.Sup.Count > 0)
			{
				HashSet<EFEType> typLstHS = new HashSet<EFEType>();

				foreach (D2Simplex sup in smp.Sup)
				{
					if (smp.ValidSide(sup, 1 / Mesh.SclFct, sideOption))
					{
						if (SmpDic.ContainsKey(sup))
						{
							add = ApplyBC(dom, bndTyp, smp, sup, typLstHS);

							if (add && sideOption < 3)
								break;
						}
					}
				}

				// Level 0 fallback: tries the first support of each supporting simplex and returns
				// on the first success.
				if (!add && lvl == 0)
				{
					foreach (D2Simplex sup in smp.Sup)
					{
						if (sup.Sup.Count > 0)
						{
							D2Simplex sup1 = sup.Sup[0] as D2Simplex;

							if (SmpDic.ContainsKey(sup1))
							{
								add = ApplyBC(dom, bndTyp, smp, sup1);

								if (add)
									return;
							}
						}
					}
				}
			}

			else if ( lvl == 0)
			{
				// A simplex without supports uses the first dim-simplex listed at its first node.
				int nodID = smp.Nod[0].ID;

				int smpID = Mesh.Bck.NodSmp[dim][nodID][0];

				D2Simplex sup = Mesh.Bck.Smp[dim][smpID] as D2Simplex;

				add = ApplyBC(dom, bndTyp, smp, sup);
			}
		}

		/// <summary>
		/// Returns true at the first qualifying element on sup that yields a non-empty set, and
		/// records boundaries only for the candidates that ContainsBCSimplex accepts. Returns false
		/// if no element qualifies.
		/// </summary>
		internal bool ApplyBC(D2Domain dom, SynevanFeature bndTyp, 
            D2Simplex smp, D2Simplex sup, HashSet<EFEType> typLst = null)
		{
			var elts = new HashSet<FElement>();

			foreach (G2FElement elt in SmpDic[sup].Where(elt =>
				(elt as G2FElement).Mat != null && 
				(elt.Dom as D2Domain).FEType != 0 && !(elt as G2FElement).BCApplied(typLst)))
			{
                switch (elt.Mat.Category)
				{
					case EMaterialCategory.SOLID:
					case EMaterialCategory.FRICTION:
                        // A support replaces the set with the GetSupSolidElements result, while
                        // the other solid conditions add just this element.
                        if (bndTyp is Support && elt.Nod.ContainsKey(EFEDofType.INP))
                            elts = GetSupSolidElements(dom, smp, sup, elt);

                        if ((bndTyp is FixedDistributedLoad || bndTyp is MultiplierDistributedLoad) &&
							elt.Nod.ContainsKey(EFEDofType.INP))
							elts.Add(elt);

						if (bndTyp is ShearJoint && elt.Nod.ContainsKey(EFEDofType.INP))
							elts.Add(elt);

						if ((bndTyp is WaterTable || bndTyp is FlowBC || bndTyp is FixedExcessPressure) && elt.Nod.ContainsKey(EFEDofType.PRS))
							elts.Add(elt);

						break;

					case EMaterialCategory.BEAM:
					case EMaterialCategory.PLATE:
					case EMaterialCategory.REBAR:
					case EMaterialCategory.ANCHOR:
					case EMaterialCategory.GEOTEXTILE:
						
						if (bndTyp is PlateBC || bndTyp is FixedConcentratedLoad || bndTyp is MultiplierConcentratedLoad)
							elts.Add(elt);

						break;
				}

				if (elts.Count > 0)
				{
					foreach (FElement iElt in elts.Where(e =>
						G2FElementStatic.ContainsBCSimplex(e as G2FElement, smp, bndTyp, BndDic)))
					{
						G2FEBoundary bnd = new G2FEBoundary((G2FElement)iElt);

						bnd.Smp = smp;

						Bnd[dom][bndTyp].Add(bnd);
                    }
                    return true;
				}
			}

			return false;
		}

		public HashSet<FElement> GetSupSolidElements(D2Domain dom, DSimplex smp,
                    DSimplex sup, FElement elt)
        {
            var api = new HashSet<FElement>();

            int lvl = dom.Lvl;

			switch (lvl)
			{
				case 0:

					SortedDictionary<double, DSimplex> SmpSup = new SortedDictionary<double, DSimplex>();

					List<HashSet<DSimplex>> EdgLst = new List<HashSet<DSimplex>>();

					List<HashSet<FElement>> RdmLst = new List<HashSet<FElement>>();

					HashSet<FElement> EltLst = new HashSet<FElement>();

					// Only EltLst is read after GetEltSectors. It keeps the elements whose simplex
					// has a face with exactly one support that shares a node with smp. Levels
					// other than 0 and 1 return an empty set.
					GetEltSectors(1, smp.Nod[0], smp, SmpSup, EdgLst, RdmLst, EltLst);

					List<FElement> supLst = EltLst.Where(e => e.Smp.Fce.Any
						(f => f.Sup.Count == 1 && f.CommonNode(smp) != null)).ToList();

					api.UnionWith(supLst);
                    break;

				case 1:
					api.Add(elt);
					break;
			}

            return api;
        }
    }
}
