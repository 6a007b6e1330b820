using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;

namespace Synevan.Analysis.G2 {
    public static partial class G2FElementStatic {
        /// <summary>
        /// Get R value of element
        /// </summary>
        /// <param name="elt">current element</param>
        /// <returns>R value</returns>
        public static double InterfaceRFactor(this FElement elt) {
            // A factor of 1 is returned for anything that is not a hybrid element on a 2D edge
            // domain.
            if (!(elt.Smp.Dom is D2Domain dom) || elt.Typ != EFEType.Hybrid || dom.Shp is not Edge edge) return 1;
            // A Plate feature takes precedence over a GeoGrid on the same edge. An ID of zero or
            // below selects the minus side, and a positive ID selects the plus side.
            if (((SynevanShape)edge).ContainsFeature(typeof(Plate))) {
                var plt = dom.Shp.FeatureOfType<Plate>();
                return elt.ID <= 0 ? plt.StrengthMinus : plt.StrengthPlus;
            }
            if (!((SynevanShape)edge).ContainsFeature(typeof(GeoGrid))) return 1;
            var geo = dom.Shp.FeatureOfType<GeoGrid>();
            return elt.ID <= 0 ? geo.StrengthMinus : geo.StrengthPlus;
        }

        /// <summary>
        ///     Return adjacent G2FElement that share same element nodes
        /// </summary>
        /// <param name="elt">input element</param>
        /// <param name="refTyp">reference dofType</param>
        /// <param name="varTyp">variation carring dofType</param>
        /// <param name="rgdChk">if true, regard rigid combination</param>
        /// <returns>adjacent element found based on most sharing nodes</returns>
        public static FElement FindAdjacentSolid(this FElement elt, EFEDofType refTyp, EFEDofType varTyp, bool rgdChk = false) {
            // regard rigid combination if only consider 2 different elements
            if (rgdChk) {
                // With a single support simplex there is no second solid to prefer, so rigid
                // neighbours are kept.
                if (elt.Smp.Sup.Count == 1) rgdChk = false;
                else if (elt.Smp.Sup.Count == 2) {
                    Material matA = null, matB = null;
                    if (elt.Smp.Sup[0].Dom is D2Domain domA && domA.Shp is Face && domA.Shp.ContainsFeature(typeof(Solid))) matA = domA.Shp.FeatureOfType<Solid>().Material;
                    if (elt.Smp.Sup[1].Dom is D2Domain domB && domB.Shp is Face && domB.Shp.ContainsFeature(typeof(Solid))) matB = domB.Shp.FeatureOfType<Solid>().Material;
                    // When both supports are rigid solid faces, skipping rigid neighbours would
                    // leave no candidate, so rigid neighbours are kept.
                    if (matA != null && matB != null && matA.MaterialTypeName.Name == "Rigid" && matB.MaterialTypeName.Name == "Rigid") rgdChk = false;
                }
            }
            var nSpn = new Dictionary<FElement, int>();
            foreach (var nod in elt.Nod[refTyp]) {
                if (!nod.Elt.Nod.ContainsKey(varTyp) || nod.Elt == elt) continue;
                // if only consider 2 different rigid elements, convert rigid material to another material
                if (rgdChk && nod.Elt is G2FElement gElt && gElt.Mat.MaterialTypeName.Name == "Rigid") continue;
                if (!nSpn.ContainsKey(nod.Elt)) nSpn[nod.Elt] = 0;
                nSpn[nod.Elt]++;
            }
            G2FElement gAdj = null;
            var maxNSpn = 0;
            // Every counted element is cast to G2FElement here. Because the comparison is strict,
            // a tie keeps the first element enumerated, and null is returned when nothing shares a
            // node.
            foreach (G2FElement adjA in nSpn.Keys) {
                if (nSpn[adjA] <= maxNSpn) continue;
                gAdj = adjA;
                maxNSpn = nSpn[adjA];
            }
            return gAdj;
        }

        /// <summary>
        /// Find joint connected to interface solid (determined by which node is appointed to this solid)
        /// </summary>
        /// <param name="elt">current element</param>
        /// <param name="eltLst">list of joint elements corresponding to upper or lower surface</param>
        /// <returns>joint element found</returns>
        public static G2FEJoint FindJoint(this G2FEJoint elt, List<G2FElement> eltLst) => eltLst.FirstOrDefault(e => e != elt && (e as G2FEJoint).Ref == elt.Ref && e.Smp.Sup.All(s => elt.Smp.Sup.Contains(s))) as G2FEJoint;
        /// <summary>
        /// Twin points match within 1e-12, and the element itself is excluded.
        /// </summary>
        public static FElement FindJoint(this FElement elt, List<FElement> eltLst, double[] twnPnt) { return eltLst.Where(e => e != elt).FirstOrDefault(e => Vec.Equal(e.GetTwinPoint(), twnPnt, 1e-12)); }
        /// <summary>
        /// Get self-produced value of current element value at some point
        /// </summary>
        /// <param name="elt">current element</param>
        /// <param name="var">variable value</param>
        /// <param name="varTyp">variable type</param>
        /// <param name="shp">shape function value</param>
        /// <param name="numVar">total number of variables</param>
        /// <returns>self_produced value</returns>
        public static double[] GetOwnValue(this G2FElement elt, double[] var, EFEDofType varTyp, double[] shp, int numVar = -1) {
            if (var == null) return null;
            // With numVar at -1, the component count comes from the material dofs and the offset
            // is the node's Str. Otherwise the offset is ID * numVar; for example, ID 3 with
            // numVar 2 reads entries 6 and 7.
            var nVar = numVar == -1 ? FENode.MatDof[elt.Mat][varTyp].Count : numVar;
            var val = new double[nVar];
            // Only the shorter of the shape list and the node list is summed, so surplus entries
            // on either side are ignored.
            for (var j = 0; j < Math.Min(shp.Length, elt.Nod[varTyp].Length); j++) {
                var aa = numVar == -1 ? elt.Nod[varTyp][j].Str : elt.Nod[varTyp][j].ID * numVar;
                for (var k = 0; k < nVar; k++) val[k] += var[aa + k] * shp[j];
            }
            return val;
        }

        /// <summary>
        /// Get supported value of current element value at some point
        /// </summary>
        /// <param name="elt">current element</param>
        /// <param name="var">variable value</param>
        /// <param name="n">system dimension</param>
        /// <param name="fem">finite element model</param>
        /// <param name="femTyp">finite element model type</param>
        /// <param name="varTyp">finite element dof type</param>
        /// <param name="pntCrd">point coordinate</param>
        /// <param name="option">method to calculate averaged value, -1 is min value, 0 is weighted average value, 1 is max value</param>
        /// <param name="family"> element family type</param>
        /// <param name="numVar">total number of variables</param>
        /// <returns>Supported value</returns>
        public static double[] GetSupValue(this G2FElement elt, double[] var, int n, G2FEM fem, EFEType femTyp, EFEDofType varTyp, double[] pntCrd, int option = 1, EElementFamily family = EElementFamily.Lagrange, int numVar = -1) {
            if (var == null) return null;
            double[] val = null, shp = null;
            double wSup = 0;
            foreach (var s in elt.Smp.Sup) {
                if (!fem.SmpDic.ContainsKey(s)) continue;
                foreach (G2FElement a in fem.SmpDic[s]) {
                    // shp is passed by ref and reused as the buffer for each supporting element.
                    shp = Lagrange.Smp(n, pntCrd, a.Crd, ref shp);
                    var hVal = a.GetVarValue(var, n, fem, FElement.TypAsm[femTyp], varTyp, varTyp, -1, null, shp, null, null, family, numVar);
                    if (hVal == null) continue;
                    // Min and max start from a copy of the first value, so they are never compared
                    // against zeros. Average starts from zeros and sums.
                    if (val == null) val = option == 0 ? new double[hVal.Length] : (double[])hVal.Clone();
                    for (var i = 0; i < val.Length; i++) {
                        switch (option) {
                            case -1:
                                val[i] = Math.Min(hVal[i], val[i]);
                                break;
                            case 0:
                                val[i] += hVal[i];
                                break;
                            case 1:
                                val[i] = Math.Max(hVal[i], val[i]);
                                break;
                        }
                    }
                    wSup++;
                }
            }
            // The average divides by the number of contributing elements; for example, values 2
            // and 4 give 3. An option other than -1, 0 or 1 returns the first value found.
            if (val != null && option == 0) val = Vec.Divide(val, wSup);
            return val;
        }
        /// <summary>
        /// Get current finite element variable values at some point
        /// </summary>
        /// <param name="elt">current element</param>
        /// <param name="Var">finite element variable value dictionary</param>
        /// <param name="nmeLst">list of finite element dof type name</param>
        /// <param name="numVar">total number of variables</param>
        /// <param name="n">system dimension</param>
        /// <param name="femTyp">finite element model type</param>
        /// <param name="varTyp">finite element dof type</param>
        /// <param name="order"> finite element interpolation order</param>
        /// <param name="are">shape function area coordinate</param>
        /// <param name="pntAre">input area coordinate value</param>
        /// <param name="pntCrd">input coordinate value</param>
        /// <param name="pntVar">variable value at input point</param>
        /// <param name="family"> element family type</param>
        public static Dictionary<string, double[]> GetVarValue(this FElement elt, Dictionary<string, double[]> Var, Dictionary<string, int> nmeLst, int numVar, int n, EFEType femTyp, EFEDofType varTyp, int order = -1, List<double[]> are = null, double[] pntAre = null, double[] pntCrd = null, Dictionary<string, double[]> pntVar = null, EElementFamily family = EElementFamily.Lagrange) {
            if (Var == null) return null;
            // Without a point coordinate, the caller's area coordinates or the table entry for
            // varTyp are used. With a coordinate, the table entry is used, falling back to the
            // DsgPnt entry when varTyp is absent.
            are = pntCrd == null ? are ?? FElement.Are[femTyp][varTyp] : FElement.Are[femTyp].ContainsKey(varTyp) ? FElement.Are[femTyp][varTyp] : FElement.Are[femTyp][EFEDofType.DsgPnt];
            if (are == null) return null;
            // With a point coordinate, the order always comes from the Lagrange degree for the
            // area count, whatever order or family was passed.
            order = pntCrd == null ? order == -1 ? family == EElementFamily.Lagrange ? (int)Lagrange.AreDeg[n][are.Count] : (int)Gauss.AreDeg[n][are.Count] : order : (int)Lagrange.AreDeg[n][are.Count];
            if (order == -1) return null;
            var gElt = elt;
            double[] shp = null;
            if (order == 0) shp = Vec.Init(new double[1], 1);
            else if (pntAre != null) shp = family == EElementFamily.Lagrange ? Lagrange.TriAre(n, order, pntAre, are) : Gauss.TriAre(n, order, pntAre);
            else if (pntCrd != null) shp = Lagrange.Smp(n, pntCrd, gElt.Crd, ref shp);
            if (shp == null) return null;
            if (pntVar == null) pntVar = new Dictionary<string, double[]>();
            foreach (var name in nmeLst.Keys) {
                var nVar = nmeLst[name] > 0 ? nmeLst[name] : numVar;
                if (!Var.ContainsKey(name)) continue;
                if (!pntVar.ContainsKey(name)) pntVar[name] = new double[nVar];
                // Reused arrays are zeroed so a supplied pntVar does not accumulate across calls.
                Vec.Init(pntVar[name], 0);
                for (var a = 0; a < gElt.Nod[varTyp].Length; a++) {
                    // A positive entry in nmeLst is a fixed stride per node ID. Zero or below uses
                    // numVar components starting at the node's Str.
                    var aa = nmeLst[name] > 0 ? nmeLst[name] * gElt.Nod[varTyp][a].ID : gElt.Nod[varTyp][a].Str;
                    for (var v = 0; v < nVar; v++) pntVar[name][v] += Var[name][aa + v] * shp[a];
                }
            }
            return pntVar;
        }
        /// <summary>
        /// Get current finite element coupling variable values at point(s)
        /// </summary>
        /// <param name="elt">current element</param>
        /// <param name="Var">finite element variable value dictionary</param>
        /// <param name="nmeLst">list of finite element dof type name</param>
        /// <param name="numVar">total number of variables</param>
        /// <param name="fem">finite element model</param>
        /// <param name="femTyp">finite element model type</param>
        /// <param name="varTyp">finite element dof type</param>
        /// <param name="nodIdx">node index corresponding to the same position joint</param>
        /// <param name="shp">shape function value</param>
        /// <param name="pntCrd">input coordinate value</param>
        /// <param name="pntVar">variable value at input point</param>
        public static Dictionary<string, double[]> GetVarValueCoupled(this FElement elt, Dictionary<string, double[]> Var, Dictionary<string, int> nmeLst, int numVar, G2FEM fem, EFEType femTyp, EFEDofType varTyp, int nodIdx, double[] shp = null, double[] pntCrd = null, Dictionary<string, double[]> pntVar = null) {
            var cpl = fem.CplDic.Values.Where(l => l.Any(c => c.CurElt == elt)).ToList();
            var eLst = new List<FElement>();
            foreach (var l in cpl)
            foreach (var c in l.Where(c => c.CurElt == elt)) eLst.Add(c.CplElt);
            // With no coupled element the supplied pntVar is returned unchanged, which may be
            // null.
            if (eLst.Count <= 0) return pntVar;
            var nLst = new List<FENode>();
            foreach (var crd in elt.Crd)
            foreach (var e in eLst.Where(e => Vec.Equal(e.Smp.Cnt, crd, 1e-12))) nLst.Add(e.Nod[varTyp][nodIdx]);
            // By default each node gets an equal weight; for example, 3 nodes weigh 1/3 each.
            if (shp == null) shp = Vec.Init(new double[nLst.Count], 1.0 / nLst.Count);
            if (pntVar == null) pntVar = new Dictionary<string, double[]>();
            foreach (var name in nmeLst.Keys) {
                var nVar = nmeLst[name] > 0 ? nmeLst[name] : numVar;
                if (!Var.ContainsKey(name)) continue;
                if (!pntVar.ContainsKey(name)) pntVar[name] = new double[nVar];
                Vec.Init(pntVar[name], 0);
                for (var a = 0; a < Math.Min(shp.Length, nLst.Count); a++) {
                    // Here only a zero entry uses Str. Any other entry uses ID * nVar.
                    var aa = nmeLst[name] == 0 ? nLst[a].Str : nLst[a].ID * nVar;
                    for (var v = 0; v < nVar; v++) pntVar[name][v] += Var[name][aa + v] * shp[a];
                }
            }
            return pntVar;
        }
        /// <summary>
        /// Get value of current finite element
        /// </summary>
        /// <param name="elt">current finite element</param>
        /// <param name="var">finite element variable value</param>
        /// <param name="n">system dimension</param>
        /// <param name="fem">finite element model</param>
        /// <param name="femTyp">finite element model type</param>
        /// <param name="varTyp">finite element variable dof type</param>
        /// <param name="refTyp">finite element reference dof type</param>
        /// <param name="order">finite element interpolation order</param>
        /// <param name="are">shape function area coordinate</param>
        /// <param name="pntAre">input area coordinate value</param>
        /// <param name="pntCrd">input coordinate value</param>
        /// <param name="pntVar">variable value at input point</param>
        /// <param name="family">element family type</param>
        /// <param name="numVar">total number of variables</param>
        /// <returns>variable value</returns>
        public static double[] GetVarValue(this G2FElement elt, double[] @var, int n, G2FEM fem, EFEType femTyp, EFEDofType varTyp, EFEDofType refTyp, int order = -1, List<double[]> are = null, double[] pntAre = null, double[] pntCrd = null, double[] pntVar = null, EElementFamily family = EElementFamily.Lagrange, int numVar = -1) {
            if (@var == null) return null;
            // Reference dofs are required even when the element carries varTyp itself.
            if (!fem.Nod.ContainsKey(femTyp) || !elt.Nod.ContainsKey(refTyp)) return null;
            are = pntCrd == null ? are ?? FElement.Are[femTyp][varTyp] : FElement.Are[femTyp].ContainsKey(varTyp) ? FElement.Are[femTyp][varTyp] : FElement.Are[femTyp][EFEDofType.DsgPnt];
            if (are == null) return null;
            if (order == -1) order = family == EElementFamily.Lagrange ? (int)Lagrange.AreDeg[n][are.Count] : (int)Gauss.AreDeg[n][are.Count];
            if (order == -1) return null;
            var gElt = elt;
            double[] shp = null;
            if (order == 0) shp = Vec.Init(new double[1], 1);
            else if (pntAre != null) shp = family == EElementFamily.Lagrange ? Lagrange.TriAre(n, order, pntAre, are) : Gauss.TriAre(n, order, pntAre);
            else if (pntCrd != null) {
                var nCrd = pntCrd.Length;
                // A joint without its own varTyp dofs interpolates over its reference element
                // instead.
                if (varTyp != refTyp && !elt.Nod.ContainsKey(varTyp) && elt.Nod.ContainsKey(refTyp) && elt is G2FEJoint) gElt = (elt as G2FEJoint).Ref;
                if (gElt.Crd.Length == nCrd + 1) shp = Lagrange.Smp(nCrd, pntCrd, gElt is G2FEJoint ? (gElt as G2FEJoint).Ref.Crd : gElt.Crd, ref shp);
                else if (gElt.Crd.Length == nCrd) {
                    double[] shp2 = null;
                    shp = new double[n + 1];
                    shp = Vec.CopyTo(Lagrange.Smp(nCrd, pntCrd, gElt.GetExpandedCrd(1E-4 * gElt.Smp.Sze), ref shp2), shp, 0, n + 1, 0);
                }
            }
            if (shp == null) return null;
            if (gElt.Nod.ContainsKey(varTyp)) pntVar = GetOwnValue(gElt, var, varTyp, shp, numVar);
            else {
                // Reference nodes are used only when there is one for every shape value.
                var connect = gElt.Nod.ContainsKey(refTyp) && !(gElt.Nod[refTyp].Length < shp.Length);
                for (var a = 0; a < shp.Length; a++) {
                    G2FElement supElt = null;
                    if (connect) {
                        // The supporting element is the owner of the a-th reference node when it
                        // carries varTyp. Otherwise it is the joint's Ref, unless the domain shape
                        // has a ShearJoint. When neither applies it is null, and the value falls
                        // back to GetSupValue.
                        supElt = gElt.Nod[refTyp][a].Elt.Nod.ContainsKey(varTyp) ? (G2FElement)gElt.Nod[refTyp][a].Elt : !(gElt.Dom as D2Domain).Shp.ContainsFeature(typeof(ShearJoint)) && gElt is G2FEJoint ? (gElt as G2FEJoint).Ref : null;
                    }
                    double[] val = null, pntCrd2 = null;
                    pntCrd2 = pntAre == null ? Jag.CopyTo(gElt.Crd, ref pntCrd2, a, 0, -1, false) : Lagrange.GetGlobalCrd(gElt.Crd, are[a]);
                    // GetSupValue is called with its default option 1, so the fallback takes the
                    // component-wise maximum over the supporting elements.
                    val = supElt != null ? supElt.GetVarValue(var, n, fem, femTyp, varTyp, refTyp, -1, null, null, pntCrd2, null, EElementFamily.Lagrange, numVar) : gElt.GetSupValue(var, n, fem, femTyp, varTyp, pntCrd2, family: EElementFamily.Lagrange, numVar: numVar);
                    // A missing value is skipped, so the sum then covers fewer weights than shp
                    // has.
                    if (val == null) continue;
                    pntVar ??= new double[val.Length];
                    pntVar = Vec.Plus(pntVar, Vec.Multiply(val, shp[a]));
                }
            }
            return pntVar;
        }
        /// <summary>
        /// Get drivatives value of finite element at geometric nodes
        /// </summary>
        /// <param name="elt">current finite element</param>
        /// <param name="var">finite element variable value</param>
        /// <param name="n">system dimension</param>
        /// <param name="fem">finite element model</param>
        /// <param name="femTyp">finite element model type</param>
        /// <param name="varTyp">finite element variable dof type</param>
        /// <param name="refTyp">finite element reference dof type</param>
        /// <param name="JB">transform jacobian matrix</param>
        /// <param name="order">finite element interpolation order</param>
        /// <param name="are">shape function area coordinate</param>
        /// <param name="pntAre">input area coordinate value</param>
        /// <param name="drvVar">drivatives value</param>
        /// <param name="scale">if true, scale the jacobian matrix and global coordinate to [0, 1]</param>
        /// <returns>drivativs value</returns>
        public static double[][] GetVarDrv(this G2FElement elt, double[] @var, int n, G2FEM fem, EFEType femTyp, EFEDofType varTyp, EFEDofType refTyp, double[,] JB = null, int order = -1, List<double[]> are = null, double[] pntAre = null, double[][] drvVar = null, bool scale = false) {
            if (@var == null) return null;
            if (are == null) if (FElement.Are.ContainsKey(femTyp)) if (FElement.Are[femTyp].ContainsKey(varTyp)) are = FElement.Are[femTyp][varTyp];
            if (are == null || are.Count < n + 1) return null;
            var are0 = new List<double[]>();
            for (var a = 0; a < n + 1; a++) are0.Add(are[a]);
            // The order uses the mesh dimension, not n.
            if (order == -1) order = (int)Lagrange.AreDeg[fem.Mesh.Dim][are.Count];
            if (order == -1) return null;
            // Rows are one per own varTyp node, or n + 1 linear vertices when the element has no
            // such nodes.
            var drvGlb = Jag.NewDoubleJagged(elt.Nod.ContainsKey(varTyp) ? elt.Nod[varTyp].Length : n + 1, n); // n + 1 reflects the change of dimensionality
            // Without an area point and a Jacobian, gradients come from DrvSmp, and only for a
            // linear simplex with n + 1 rows. Any other shape returns null.
            drvGlb = pntAre != null && JB != null ? Lagrange.DrvTri(n, order, pntAre, JB, drvGlb) : (drvGlb.Length == n + 1 ? Lagrange.DrvSmp(drvGlb, n, elt.Crd, scale) : null);
            if (drvGlb == null) return null;
            double[] val = null;
            G2FElement supElt = null;
            // For X this picks a non-rigid neighbour, and for Pw a neighbour that is not drained.
            // Later nodes overwrite earlier ones, so the last match in node order wins.
            if (elt is G2FEJoint && elt.Nod.ContainsKey(refTyp) && elt.Nod[refTyp].Length >= drvGlb.Length) {
                for (var a = 0; a < drvGlb.Length; a++) {
                    if (elt == elt.Nod[refTyp][a].Elt || !elt.Nod[refTyp][a].Elt.Nod.ContainsKey(varTyp)) continue;
                    if (varTyp == EFEDofType.X) {
                        if ((elt.Nod[refTyp][a].Elt as G2FElement).Mat.MaterialTypeName.Name != "Rigid") supElt = (G2FElement)elt.Nod[refTyp][a].Elt;
                    } else if (varTyp == EFEDofType.Pw) {
                        if ((elt.Nod[refTyp][a].Elt as G2FElement).Mat.Drainage() != EDrainage.Drained) supElt = (G2FElement)elt.Nod[refTyp][a].Elt;
                    }
                }
            }
            for (var a = 0; a < drvGlb.Length; a++) {
                if (elt.Nod.ContainsKey(varTyp)) {
                    var str = elt.Nod[varTyp][a].Str;
                    var nVar = FENode.MatDof[elt.Mat][varTyp].Count;
                    val = new double[nVar];
                    for (var b = 0; b < nVar; b++) val[b] = var[str + b];
                } else {
                    var connect = elt.Nod.ContainsKey(refTyp) && !(elt.Nod[refTyp].Length < drvGlb.Length);
                    var check = true;
                    G2FElement eElt = null;
                    if (connect) {
                        // When the owner of the reference node lacks varTyp, elt is cast to
                        // G2FEJoint, so this branch requires a joint.
                        eElt = elt.Nod[refTyp][a].Elt.Nod.ContainsKey(varTyp) ? (G2FElement)elt.Nod[refTyp][a].Elt : ((G2FEJoint)elt).Ref;
                        val = new double[FENode.MatDof[eElt.Mat][varTyp].Count];
                        // A rigid neighbour is replaced by supElt. If no non-rigid neighbour was
                        // found, supElt is null and the value comes from GetSupValue instead.
                        if (varTyp == EFEDofType.X) eElt = eElt.Mat.MaterialTypeName.Name == "Rigid" ? supElt : eElt;
                        else if (varTyp == EFEDofType.Pw && eElt.Mat.Drainage() == EDrainage.Drained) check = false;
                    }
                    double[] pntCrd2 = null;
                    pntCrd2 = pntAre == null ? Jag.CopyTo(elt.Crd, ref pntCrd2, a, 0, -1, false) : Lagrange.GetGlobalCrd(elt.Crd, are[a]);
                    if (check) val = eElt != null ? eElt.GetVarValue(var, n, fem, femTyp, varTyp, refTyp, -1, null, null, pntCrd2) : elt.GetSupValue(var, n, fem, femTyp, varTyp, pntCrd2, family: EElementFamily.Lagrange, numVar: -1);
                }
                if (val == null) continue;
                // Each component gains the sum of vertex gradient times vertex value. For example,
                // in 2D a two-component displacement gives a 2 by 2 gradient.
                drvVar ??= Jag.NewDoubleJagged(val.Length, n);
                for (var b = 0; b < val.Length; b++) drvVar[b] = Vec.Plus(drvVar[b], Vec.Multiply(drvGlb[a], val[b]));
            }
            return drvVar;
        }
        internal static bool ContainsBCSimplex(this G2FElement elt, D2Simplex smp, SynevanFeature bndTyp, Dictionary<Type, List<EFEType>> BndDic) {
            var count = 0;
            double[] pnt = null;
            var smpNod = ((DSimplex)smp).Nod;
            // Each simplex node is counted at most once, when it matches any element coordinate
            // within 1e-12.
            for (var j = 0; j < smpNod.Length; j++) {
                var crd = smpNod[j].Crd;
                for (var k = 0; k < elt.Crd.GetLength(0); k++) {
                    pnt = Jag.CopyTo(elt.Crd, ref pnt, k, 0, -1, false);
                    if (!Vec.Equal(crd, pnt, 1e-12)) continue;
                    count++;
                    break;
                }
            }
            // The feature's runtime type must be a key of BndDic, and the domain FE type must be
            // listed under it.
            return count == smpNod.Length && BndDic[bndTyp.GetType()].Contains((elt.Dom as D2Domain).FEType);
        }
    }
}
