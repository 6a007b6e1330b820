/*
 * Solver-control helpers for a G2 stage solve. They assemble nodal reaction resultants from stress
 * and head variables, scale the next load step toward a displacement, failure or work target, and
 * measure displacement at control result points. They also reset creep state, gather the simplexes
 * and elements around a point, and label anchor, reaction and pile-base output values for a node.
 * TuneMEPTargetStep calls FindControlDisplacement on both the accumulated and the current
 * displacement increments. Most methods read and write named vectors in solve.Var and solve.Val,
 * so keys indexed without a ContainsKey check must already exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telmeza;
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Shapes;

using Synevan.Numeric;
using Synevan.Localize;

namespace Synevan.Analysis.G2
{
    public static partial class G2Extensions
    {
        /// <summary>
        /// Nodal reactions factors plus imposed acting loads representing effect of external and prescribed actions
        /// </summary>
        /// <param name="solve"></param>
        /// <param name="Ofactor">Scale factor for restriction-based resultants; typically 1.0, but can be adjusted to accelerate convergence</param>
        /// <param name="Efactor">Scale factor for load-based resultants</param>
        /// <returns></returns>
        public static double[] FindNodalReactions(this G2Solve solve, double Ofactor, double Efactor)
        {
            var varSet = solve.Var;
            var asm = solve.Asm;
            int dim = asm.Fem.Mesh.Dim;

            double[] result = null;
            // Returns null when neither the stress nor the head coupling matrix has been
            // assembled; the row count comes from Be,σ when both exist.
            if(asm.MS.ContainsKey("Be,σ") || asm.MS.ContainsKey("Be,h"))
            {
                var rows = asm.MS.ContainsKey("Be,σ") ? asm.MS["Be,σ"].NumRow : asm.MS["Be,h"].NumRow;
                var RBE = new Dictionary<int, double>();
                // Restriction-based and load-based resultants are merged into one sparse map,
                // passing Ofactor and Efactor as their scale factors, and subtracted, so result
                // starts as the negated prescribed resultant before internal contributions are
                // added.
                if(null != solve.RBOOrig) RBE.Add(solve.RBOOrig, 0, 0.0, false, Ofactor);
                if(null != solve.RBELoad) RBE.Add(solve.RBELoad, 0, 0.0, false, Efactor);
                result = new double[rows];
                result = result.Minus(RBE.ToVector(rows));
                if(asm.MS.ContainsKey("Be,σ") && varSet.ContainsKey("σ′"))
                {
                    // Internal resultant from effective stress σ′ through Be,σ; this is skipped
                    // when σ′ has not been created.
                    result = result.Plus(asm.MS["Be,σ"].MultV(varSet["σ′"]));
                }
                if(asm.MS.ContainsKey("Be,h") && varSet.ContainsKey("h"))
                {
                    result = result.Plus(asm.MS["Be,h"].MultV(varSet["h"]));
                }
                // Couplings only apply when Cpl has entries and Be,r exists; each coupled row rbo
                // then gathers the values of the rows it is coupled with.
                if(asm.Cpl != null && asm.Cpl.Count > 0 && asm.MS.ContainsKey("Be,r"))
                {
                    var Ber = asm.MS["Be,r"];
                    // The transpose lets the loop find, for each column of Be,r, every row that
                    // has an entry in that column.
                    var BrT = Ber.Transpose(true);
                    foreach(var rbo in asm.Cpl.Keys)
                    {
                        // Idr holds row start offsets and Col holds column indices, so the entries
                        // of row rbo run from Idr[rbo] to Idr[rbo+1]-1.
                        var id1 = Ber.Idr[rbo];
                        var ld1 = Ber.Idr[rbo + 1];
                        for (var l1 = id1; l1 < ld1; l1++)
                        {
                            var ii = Ber.Col[l1];
                            var id2 = BrT.Idr[ii];
                            var ld2 = BrT.Idr[ii + 1];
                            for (var l2 = id2; l2 < ld2; l2++)
                            {
                                var jj = BrT.Col[l2];
                                // A coupled row jj sharing a column of Be,r with rbo adds its
                                // current value into rbo. The update is in place, so a jj raised
                                // earlier in the loop contributes its raised value, and a jj
                                // sharing several columns is added once per shared column.
                                if(asm.Cpl[rbo].Contains(jj))
                                {
                                    result[rbo] += result[jj];
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Compute value by which load is multiplied to reach target displacement, work or other
        /// </summary>
        /// <param name="solve"></param>
        /// <returns></returns>
        internal static double TuneMEPTargetStep(this G2Solve solve)
        {
            var valSet = solve.Val;
            var varSet = solve.Var;
            // Without a stored MEPtarget, the displacement target is used.
            var t = (EMEPtarget)(solve.Info.GetValue("MEPtarget") ?? EMEPtarget.Displacement);

            // x stays 1.0, leaving the load unchanged, whenever a guard below fails or the target
            // kind has no case.
            double x = 1.0;
            // Counts the steps left in the phase, including the current one, and is at least 1;
            // e.g. NumStp 10 and phsStp 8 give 3.
            double nRmn = Math.Max(1, solve.NumStp - solve.phsStp + 1);
            switch(t)
            {
                case EMEPtarget.Displacement:
                    {
                        // A missing uTarget becomes +∞, which the uT < double.MaxValue guard then
                        // rejects.
                        var uT = (double)(solve.Info.GetValue("uTarget") ?? double.PositiveInfinity);
                        double du = uT - FindControlDisplacement(solve, varSet["∑∆u"]);
                        double uF = FindControlDisplacement(solve, varSet["∆u"]);
                        // Spreads the remaining gap evenly over the remaining steps, relative to
                        // what the current increment achieved. For example, uT 10, accumulated 4,
                        // 3 steps left and increment 0.5 give x = 6/3/0.5 = 4.
                        if (0 < uT && uT < double.MaxValue && 0 < uF) { x = du/nRmn/uF; }
                        break;
                    }
                case EMEPtarget.Failure:
                    {
                        var aT = (double)(solve.Info.GetValue("aTarget") ?? double.PositiveInfinity);
                        double da = aT - valSet["α max"];
                        // df is the rise of α max over αₒ, and da is the distance from α max to
                        // the target, so x follows the same gap/steps/increment rule.
                        double df = valSet["α max"] - valSet["αₒ"];
                        if (0 < aT && aT < double.MaxValue && 0 < df) { x = da / nRmn / df; }
                        break;
                    }
                case EMEPtarget.External:
                    {
                        var wT = (double)(solve.Info.GetValue("wTarget") ?? double.PositiveInfinity);
                        // Both work integrals are divided by the Work scale factor so they compare
                        // with wTarget on the same scale.
                        double dw = wT - valSet["∫p·u"] / Telmeza.Extensions.Tables.SclFct["Work"];
                        double wF = valSet["∫p·∆u"] / Telmeza.Extensions.Tables.SclFct["Work"];
                        if (0 < wT && wT < double.MaxValue && 0 < wF) { x = dw/nRmn/wF; }
                        break;
                    }
            }

            return x;
        }

        /// <summary>
        /// Need to locate the active control point; find the spatial point with that result type, and compute displacement
        /// </summary>
        /// <param name="solve"></param>
        /// <param name="u"></param>
        public static double FindControlDisplacement(this G2Solve solve , double[] u )
        {
            // Without output result points there is no control point, and the measure is 0.
            var rP = solve.Analysis.Output?.ResPnt;
            if(rP == null) return 0.0;
            var ss = solve.Analysis.Var;
            var FEM = solve.Analysis.Fem;
            int dim = FEM.Mesh.Dim;
            var u0 = new double[dim];
            var dTyp = EFEDofType.Displacement;
            var eC = FEM.Info.ElementCode;
            double dU = 0; double[] Π = null;
            // Only result points flagged as control count; the returned value is the largest norm
            // over all of them and their element types.
            foreach (var p in rP.Keys.Where(resPnt => resPnt.Control == EYesNo.Yes))
            {
                // Interface and plasticity element groups at the point take precedence; solid
                // elements are used only when the point touches none of them.
                var fE = rP[p].Where(f => f.Key == EFEType.MohrCoulomb3 || f.Key == EFEType.MohrCoulomb4 || f.Key == EFEType.DruckerPrager3 ||
                        f.Key == EFEType.DruckerPrager4 || f.Key == EFEType.Interface4).ToDictionary(j => j.Key, v => v.Value);
                if ((null == fE) || (0 == fE.Count))
                {
                    fE = rP[p].Where(f => f.Key == EFEType.Solid).ToDictionary(j => j.Key, v => v.Value);
                }
                foreach (var eT in fE.Keys)
                {
                    var v = new double[FENode.Dof[FElement.TypAsm[eT]][dTyp].Count];
                    // The point position is multiplied by the Length scale factor so it can be
                    // compared with elt.Crd.
                    var x = (p.RelatedShape as Synevan.Shapes.Node).Position.ToArray().Multiply(Telmeza.Extensions.Tables.SclFct["Length"]);
                    // f averages over the elements of this type at the point; with two elements,
                    // each contributes half.
                    double f = 1.0 / rP[p][eT].Count;
                    // u0 is cleared per element type, so each type yields its own averaged vector.
                    Vec.Init(u0, 0.0);
                    foreach (G2FElement elt in fE[eT])
                    {
                        switch(eT)
                        {
                            case EFEType.Solid:
                                // Shape function values of the solid element at the point; Π is
                                // passed by ref and reused between calls.
                                Π = Lagrange.Smp(dim, x, elt.Crd, ref Π, true);
                                // Divides by the same length factor that scaled x, and flips the
                                // sign for axisymmetric meshes.
                                double ts = eC == EFECode.Axisymmetric ? -f / Telmeza.Extensions.Tables.SclFct["Length"] : f / Telmeza.Extensions.Tables.SclFct["Length"];
                                v = G2FElementStatic.GetVarValue(elt, u, dim, FEM, EFEType.Solid, dTyp, dTyp, -1, null, Π, null, null, EElementFamily.StressStrain, -1).Multiply(ts);
                                for (int k = 0; k < dim; k++)
                                {
                                    u0[k] += v[k];
                                }
                                break;
                            case EFEType.MohrCoulomb4:
                            case EFEType.MohrCoulomb3:
                            case EFEType.DruckerPrager4:
                            case EFEType.DruckerPrager3:
                            case EFEType.Interface4:
                                {
                                    // Interface-type elements are read at the element node
                                    // coinciding with the point. When none coincides, the element
                                    // adds nothing, though f still counts it.
                                    object oNod = elt.GetNode(dTyp, x);
                                    if (oNod != null)
                                    {
                                        var node = (int)oNod;
                                        ts = f / Telmeza.Extensions.Tables.SclFct["Length"];
                                        // Evaluated at the dim-1 area coordinates of that node,
                                        // always with MohrCoulomb3 as the type argument.
                                        v = G2FElementStatic.GetVarValue(elt, u, dim - 1, FEM, EFEType.MohrCoulomb3, dTyp, dTyp, -1, null,
                                            Lagrange.GetAreaCrd(dim - 1, 1.0)[node], null, null, EElementFamily.StressStrain, -1).Multiply(ts);
                                        for (int k = 0; k < dim; k++)
                                        {
                                            u0[k] += v[k];
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                    // Euclidean norm of the averaged vector, so (0.3, 0.4) gives 0.5.
                    dU = Math.Max( dU, Math.Sqrt(u0.DotProduct(u0)));
                }
            }
            return dU;
        }


        /// <summary>
        /// Set to zero all creep-related values:
        /// Φᶜ
        /// pᵥ
        /// </summary>
        public static void ResetCreep(this G2Solve solve)
        {
            var varSet = solve.Var;
            var fem = solve.Asm.Fem;
            int dim = fem.Mesh.Dim;
            var D = fem.Info.Dimensionality;
            if(varSet.ContainsKey("Φᶜ"))
            {
                // Creep strain Φᶜ is zeroed in place.
                Vec.Init(varSet["Φᶜ"], 0.0);
            }
            // pᵥ is reset not to zero but to each solid node's mean normal initial effective
            // stress, so σ′ₒ must exist.
            if(varSet.ContainsKey("pᵥ") && varSet.ContainsKey("σ′ₒ"))
            {
                // Only node groups assembled as Solid that carry Solid dofs are visited.
                foreach(var femTyp in fem.Nod.Keys.Where(femTyp => FElement.TypAsm[femTyp] == EFEType.Solid && fem.Nod[femTyp].ContainsKey(EFEDofType.Solid)))
                {
                    var datNod = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Solid];
                    foreach(G2FENode n in fem.Nod[femTyp][EFEDofType.Solid])
                    {
                        // n.Str is the node's offset into σ′ₒ and datNod gives each component's
                        // position within it; pᵥ is indexed by node ID instead.
                        int s = n.Str;
                        // Planar_εz averages two normal components and any other dimensionality
                        // averages three; σx −100 and σy −50 give −75.
                        varSet["pᵥ"][n.ID] = D == EDimensionality.Planar_εz ? (varSet["σ′ₒ"][s + datNod[EFEDof.x]] + varSet["σ′ₒ"][s + datNod[EFEDof.y]]) / 2.0 :
                                                                              (varSet["σ′ₒ"][s + datNod[EFEDof.x]] + varSet["σ′ₒ"][s + datNod[EFEDof.y]] + varSet["σ′ₒ"][s + datNod[EFEDof.z]]) / 3.0;
                    }
                }
            }
        }


        /// <summary>
        /// Return list of all subsimplexes of a simplex;
        /// if there are no subsimplexes, return a list holding the simplex itself
        /// </summary>
        /// <param name="smp"></param>
        /// <param name="SmpSmp"></param>
        /// <returns></returns>
        public static List<DSimplex> GetSubSimplexes(this DSimplex smp, Dictionary<EFEType, Dictionary<DSimplex, List<DSimplex>>> SmpSmp)
        {
            var smps = new List<DSimplex>();
            foreach (EFEType fTp in SmpSmp.Keys)
            {
                List<DSimplex> sS;
                if (SmpSmp[fTp].TryGetValue(smp, out sS))
                {
                    // The longest list among element types wins, and the first one found wins
                    // ties; ToList copies it so callers can change the result without touching
                    // SmpSmp.
                    if (sS != null && sS.Count > smps.Count) smps = sS.ToList();
                }
            }
            // No entry, or only empty entries, gives a one-item list holding smp itself.
            if (smps.Count == 0) smps.Add(smp);
            return smps;
        }


        /// <summary>
        /// Return list of all elements employing a simplex and its subsimplexes at a cut point
        /// </summary>
        /// <param name="smp"></param>
        /// <param name="fem"></param>
        /// <param name="bckSmp"></param>
        /// <param name="bckNod"></param>
        /// <returns></returns>
        public static List<FElement> GetSubElements(this DSimplex smp, G2FEM fem, DSimplex bckSmp, DNode bckNod)
        {
            var fEmts = new List<FElement>();
            var sElts = new List<FElement>();
            // smp is always in the set, so its own elements are collected even when it has no
            // subsimplexes.
            var links = new HashSet<DSimplex>() { smp };

            foreach (var fTyp in fem.SmpSmp.Keys)
            {
                List<DSimplex> sL;
                if (fem.SmpSmp[fTyp].TryGetValue(smp, out sL))
                {
                    if (sL != null)
                    {
                        // Only subsimplexes with a node at bckNod's coordinates, within 1e-12, are
                        // linked, together with those of their faces that also touch it.
                        var sL0 = sL.Where(s => s.Nod.Any(n => Vec.Equal(n.Crd, bckNod.Crd, 1e-12)));
                        links.UnionWith(sL0);
                        foreach (var sL1 in sL0)
                        {
                            foreach (var sL2 in sL1.Fce.Where(s => s.Nod.Any(n => Vec.Equal(n.Crd, bckNod.Crd, 1e-12))))
                            {
                                links.Add(sL2);
                            }
                        }
                    }
                }
            }
            foreach (var sL in links)
            {
                if (fem.SmpDic.TryGetValue(sL, out sElts))
                {
                    if (sElts != null)
                    {
                        foreach (var elt in sElts)
                        {
                            // Keeps one element per element type, the first one met; the Typ check
                            // alone already excludes repeats, and which element comes first
                            // follows the HashSet's enumeration order.
                            if (!fEmts.Contains(elt) && !fEmts.Any(e => e.Typ == elt.Typ)) fEmts.Add(elt);
                        }
                    }
                }
            }
            return fEmts;
        }

        /// <summary>
        /// Forms results for "Initial Nodal Reactions" and "Final Nodal Reactions" sets, but are appended to other results set types. 
        /// </summary>
        /// <param name="node"></param>
        /// <param name="result"></param>
        /// <param name="resTyp"></param>
        /// <param name="resSet"></param>
        /// <returns></returns>
        public static Dictionary<string, double> FormSumVals(this Node node, StageResults result, EResType resTyp, ResultSet resSet)
        {
            // Stays empty when the set name matches no branch or the node lacks the needed feature
            // or pile base.
            var res = new Dictionary<string, double>();

            var bRes = result[resTyp];
            if(resSet.Name == Resources.Anl.Out_InitialAnchorForce || resSet.Name == Resources.Anl.Out_FinalAnchorForce)
            {
                if(node.ContainsFeature(typeof(FixedEndAnchor)))
                {
                    // Simplexes[0,0] of the node's shape result under key 0 is used as the index
                    // into each variable's Values.
                    int nn = (int)result[0].ShapeResults[node].Simplexes[0, 0];
                    var dic = resSet.Variables;
                    // The label carries "ini " only for the initial set; the value comes from the
                    // first variable at index nn.
                    res[Resources.Anl.Out_Anchor + " R[n " + (resSet.Name == Resources.Anl.Out_InitialAnchorForce ? "ini " : "") + "] (" + Resources.Anl.Unt_DForce + ")"] = dic[0].Values[nn];
                }
            }
            else if(resSet.Name == Resources.Anl.Out_InitialNodalReactions || resSet.Name == Resources.Anl.Out_FinalNodalReactions)
            {
                if(node.ContainsFeature(typeof(PlateBC)))
                {
                    int nn = (int)result[0].ShapeResults[node].Simplexes[0, 0];
                    var dic = resSet.Variables;
                    // Whether Discrete holds for the node's PlateBC chooses Force/Moment units or
                    // the DForce/DMoment variants.
                    bool alt = Discrete((node.FeatureOfType<PlateBC>()));
                    // Variables 0, 1 and 2 supply the x reaction, the y reaction and the moment,
                    // in that order.
                    res["R[x " + (resSet.Name == Resources.Anl.Out_InitialNodalReactions ? "ini " : "") + "] (" + (alt ? Resources.Anl.Unt_Force : Resources.Anl.Unt_DForce) + ")"] = dic[0].Values[nn];
                    res["R[y " + (resSet.Name == Resources.Anl.Out_InitialNodalReactions ? "ini " : "") + "] (" + (alt ? Resources.Anl.Unt_Force : Resources.Anl.Unt_DForce) + ")"] = dic[1].Values[nn];
                    res["M " + (resSet.Name == Resources.Anl.Out_InitialNodalReactions ? "ini " : "") + " (" + (alt ? Resources.Anl.Unt_Moment : Resources.Anl.Unt_DMoment) + ")"] = dic[2].Values[nn];

                }
            }
            else if(resSet.Name == Resources.Anl.Out_InitialPileBaseForces || resSet.Name == Resources.Anl.Out_FinalPileBaseForces)
            {
                // The node counts as a pile base when any adjacent edge's Pile has a base
                // coordinate equal to the node position within 1e-12.
                if(node.Edges.Any(e => e.Edge.ContainsFeature(typeof(Pile)) && e.Edge.FeatureOfType<Pile>().BaseCrd() != null && e.Edge.FeatureOfType<Pile>().BaseCrd().Equal(node.Position.ToArray(), 1E-12)))
                {
                    int nn = (int)result[(EResType)0].ShapeResults[node].Simplexes[0, 0];
                    var dic = resSet.Variables;
                    res[Resources.Anl.Out_PileBase + " R[B " + (resSet.Name == Resources.Anl.Out_InitialPileBaseForces ? "ini " : "") + "] (" + Resources.Anl.Unt_DForce + ")"] = dic[0].Values[nn];
                }
            }
            return res;
        }
    }
}
