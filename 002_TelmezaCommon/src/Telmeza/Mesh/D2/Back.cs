/*
 * Keeps a background mesh of simplices with a target element size at every node, and recomputes
 * those sizes for mesh adaptation. FindBackSize interpolates nodal sizes at a point located
 * through Tre, and Scale rescales sizes and geometry by one factor. Adapt chooses one of two
 * pipelines. Both derive raw sizes from control variables, scale them toward the target element
 * count, clamp them against the previous sizes and limit how fast sizes grow between neighbours,
 * then save the previous sizes in OldSze and store the new ones in NodSze. Node IDs double as
 * array indices, so nodal data must be keyed 0..n-1.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Parameters;
using Synevan.Data;
using Telmeza.Extensions;

namespace Telmeza.Mesh.D2 {
    public class Back {

        public HashSet<SynevanShape> Connectors;

        /// <summary>
        /// When set, FindBackSize reads the size stored under the mapped node's ID; when null, it
        /// uses the simplex node's own ID.
        /// </summary>
        public Dictionary<DNode, DNode> NodIdx { get; set; }

        /// <summary>
        /// Target element size per node ID. Scale and both Adapt pipelines index it from 0 to
        /// Count-1, so a gap in the keys makes the indexer throw KeyNotFoundException.
        /// </summary>
        public Dictionary<int, double> NodSze { get; set; }

        public Dictionary<int, double> OldSze { get; set; }

        /// <summary>
        /// Written only by AdaptByHessian: for each node, the mean over its top-dimension simplices
        /// of the last sorted eigenvalue magnitude.
        /// </summary>
        public double[] NodEvl { get; set; }
        
        /// <summary>
        /// Controls by name, each with a nodal variable Var, an option Opt and a weight Wgh.
        /// Controls whose Var is all near zero are skipped.
        /// </summary>
        public Dictionary<string, AdaptControl> AdpCtr { get; set; }

        /// <summary>
        /// CheckSizeRate takes neighbour distances from these coordinates.
        /// </summary>
        public Dictionary<int, double[]> NodCrd { get; set; }

        public Dictionary<int, double[,]> NodHes { get; set; }

        public Dictionary<int, List<int>> NodNbr { get; set; }

        /// <summary>
        /// One dictionary per simplex dimension, mapping a node ID to its simplices. Only the list
        /// counts are used here, as averaging divisors, so each node needs at least one
        /// top-dimension simplex.
        /// </summary>
        public Dictionary<int, List<int>>[] NodSmp { get; set; }

        /// <summary>
        /// Simplices per dimension. AdaptByHessian also uses the top-dimension keys as row indices
        /// into arrays sized by Count, so those keys must run 0..Count-1.
        /// </summary>
        public Dictionary<int, DSimplex>[] Smp { get; set; }

        /// <summary>
        /// The constructor does not create this, so it must be assigned before FindBackSize is
        /// called.
        /// </summary>
        public Tree Tre { get; set; }

        /// <summary>
        /// AdaptControlWeight multiplies the maximum size by SclFct / mesh.SclFct.
        /// </summary>
        public double SclFct { get; set; }

        /// <summary>
        /// List keys compare by reference, so a lookup needs the same list instance that was
        /// stored.
        /// </summary>
        public Dictionary<List<SynevanShape>, Box> RefBox { get; set; }

        /// <summary>
        /// Each per-dimension array gets dim + 1 slots, so index dim (the top-dimension simplices)
        /// is valid. NodIdx, Tre and NodEvl are left unset here.
        /// </summary>
        public Back(int dim) {
            NodSze = new Dictionary<int, double>();
            OldSze = new Dictionary<int, double>();
            AdpCtr = new Dictionary<string, AdaptControl>();
            NodCrd = new Dictionary<int, double[]>();
            NodHes = new Dictionary<int, double[,]>();
            NodNbr = new Dictionary<int, List<int>>();
            NodSmp = new Dictionary<int, List<int>>[dim + 1];
            for (int i = 0; i < dim + 1; i++) {
                NodSmp[i] = new Dictionary<int, List<int>>();
            }
            Smp = new Dictionary<int, DSimplex>[dim + 1];
            for (int i = 0; i < dim + 1; i++) {
                Smp[i] = new Dictionary<int, DSimplex>();
            }
            RefBox = new Dictionary<List<SynevanShape>, Box>();
        }
        #region BackgroundSize
        public double FindBackSize(double[] pntCrd) {
            double backSze = 0;
            double[] shpWgt = null;
            D2Simplex smp = (D2Simplex)Tre.FindSimplex(pntCrd, ref shpWgt, null);
            if (smp != null) {
                // Weights all at or above -1e-8 mean the point lies in or on the simplex, allowing
                // for rounding, so the sizes are blended with those weights. Otherwise each node
                // counts equally, so sizes 1, 2 and 3 give 2.
                bool clsSmp = (shpWgt.Min() > -1e-8);
                for (int i = 0; i < smp.Nod.Length; i++) {
                    double sze = NodSze[NodIdx == null ? smp.Nod[i].ID : NodIdx[smp.Nod[i]].ID];
                    sze *= (clsSmp ? shpWgt[i] : 1.0 / smp.Nod.Length);
                    backSze += sze;
                }
            }
            else {
                throw new IndexOutOfRangeException("Error in FindBackSize: simplex is not found");
            }

            return backSze;
        }

        /// <summary>
        /// Divides by the geometric mean of the smallest and largest size. For example, sizes 0.01
        /// and 1 give sclFct = 1/sqrt(0.01) = 10, so the extremes become 0.1 and 10. The same
        /// factor goes to coordinates and simplex boxes to keep sizes and geometry consistent. An
        /// empty NodSze makes Min throw InvalidOperationException.
        /// </summary>
        public double Scale() {
            double mnSze = NodSze.Values.ToArray().Min(),
                   mxSze = NodSze.Values.ToArray().Max(),
                   sclFct = 1 / Math.Pow( 10, 0.5 * (Math.Log10(mnSze) + Math.Log10(mxSze)) );

            for (int i = 0; i < NodSze.Count; i++) {
                NodSze[i] *= (sclFct);
            }
            for (int i = 0; i < NodCrd.Count; i++) {
                NodCrd[i].Multiply(sclFct);
            }
            foreach (D2Simplex smp in Smp[2].Values) {
                smp.Box.Scale(sclFct);
            }

            return sclFct;
        }
        #endregion

        #region Adapt
        /// <summary>
        /// Any control whose option is not Value sends all controls through the per-control
        /// weighted pipeline. Only when every control is Value-based, or there are none, are the
        /// controls merged into one field.
        /// </summary>
        public void Adapt(SimplexMesh mesh, SimplexMesh oldMesh, SynevanParameters info) {
            if (AdpCtr.Keys.Any(key => AdpCtr[key].Opt != EAdaptivityOption.Value)) {
                AdaptSizeWeight(mesh, oldMesh, info);
            }
            else {
                AdaptControlWeight(mesh, oldMesh, info);
            }
        }

        /// <summary>
        /// Merges all control variables into one field, turns it into sizes by value, scales them
        /// toward TargetElements, then clamps, optionally auto-refines, grades and stores them.
        /// gmtMax is only an output buffer for the clamp products.
        /// </summary>
        public void AdaptControlWeight(SimplexMesh mesh, SimplexMesh oldMesh, SynevanParameters info) {
            double[] oldSze = NodSze.Values.ToArray(),
                     newSze = Vec.Init(new double[NodSze.Count], 1.0),
                     gmtMax = new double[NodSze.Count];
            double[] newSze1 = new double[NodSze.Count],
                     maxVal = new double[NodSze.Count],
                     minRefSze = new double[NodSze.Count];
            // AutoRefine counts only when the parameter is an EYesNo equal to Yes. A missing or
            // differently typed value means no.
            double autRef = (info.GetValue("AutoRefine") is EYesNo ? (EYesNo)info.GetValue("AutoRefine") : EYesNo.No) == EYesNo.Yes ? 1.0 : 0.0,
                   gmtLen = Math.Sqrt(mesh.GmtBox.DiagVec.DotProduct(mesh.GmtBox.DiagVec)),
                   maxSze = SclFct / mesh.SclFct * gmtLen * (int)info.GetValue("MaxElementSize") / 100.0,
                   minSze = Math.Max(mesh.MinSze, maxSze * 1e-3),
                   refRto = (double)info.GetValue("MeshRefinementFactor"),
                   crsRto = (double)info.GetValue("MeshCoarseningFactor");
            int numElt = (int)info.GetValue("TargetElements"),
                adpStp = (info.GetValue("AdaptivitySteps") is int ? (int)info.GetValue("AdaptivitySteps") : 0);
            // After more than three adaptivity steps, each pass may shrink a node to no less than
            // 0.4 of its old size and grow it to no more than 1.3 times.
            if (adpStp > 3) {
                refRto = Math.Max(0.4, refRto);
                crsRto = Math.Min(1.3, crsRto);
            }
            // Each control is divided by its own L1 norm and multiplied by its weight, so controls
            // of different magnitude compete only through Wgh. The nodewise maximum of these keeps
            // the strongest demand at each node.
            foreach (string key in AdpCtr.Keys.Where(key => (AdpCtr[key].Var.MaxValAbs() > 1e-12))) {
                maxVal = Vec.Max(maxVal,
                                 Vec.Multiply(AdpCtr[key].Var, AdpCtr[key].Wgh / Vec.Norm(AdpCtr[key].Var, 1)));
            }
            Vec.Normalize(maxVal, 1);
            double min = maxVal.Min(),
                   max = maxVal.Max();
            // A flat field gives no spatial guidance, so raw sizes are derived only when it
            // varies. Otherwise minRefSze stays all zero, and the check below keeps the old sizes.
            if (max - min > 1e-12) {
                for (int i = 0; i < maxVal.Length; i++) {
                    // Flooring at max·1e-8 keeps near-zero entries from producing huge sizes in
                    // AdaptByValue.
                    maxVal[i] = Math.Max(maxVal[i], max * 1e-8);
                }
                minRefSze = AdaptByValue(mesh, maxVal, ref newSze);
                minRefSze = Vec.Multiply(newSze, minSze / Vec.MinValAbs(newSze));
                minRefSze = ScaleSize(mesh, newSze, numElt, maxSze);
            }
            double minVal = minRefSze.MaxVal();
            // Each size is clamped between oldSze·refRto and oldSze·crsRto. With an old size 1,
            // refRto 0.5 and crsRto 2, a request of 0.1 becomes 0.5 and a request of 5 becomes 2.
            // The Min runs last, so it wins if the bounds cross.
            if (minVal > 1e-8 && minVal < double.MaxValue) {
                minRefSze = Vec.Max(minRefSze, oldSze.Multiply(refRto, gmtMax));
                minRefSze = Vec.Min(minRefSze, oldSze.Multiply(crsRto, gmtMax));
            }
            else {
                minRefSze = Vec.CopyTo(oldSze, minRefSze);
            }
            if (autRef > 0) {
                minRefSze = Vec.Min(minRefSze, oldMesh.AutoRefine());
            }
            // Grading comes after auto-refinement, so refined spots are spread to their neighbours
            // too.
            minRefSze = CheckSizeRate(mesh, minRefSze);
            // If even the largest size sits well below maxSze, ScaleSize runs with reduce false.
            // It can then only enlarge sizes toward the element target, and it changes the array
            // in place.
            if (minRefSze.MaxVal() < 0.9 * maxSze && autRef == 0) {
                ScaleSize(mesh, minRefSze, numElt, maxSze, false);
            }
            // Every size is capped at maxSze again because the scaling above can exceed it. OldSze
            // must be written before NodSze is overwritten.
            for (int i = 0; i < minRefSze.Length; i++) {
                minRefSze[i] = Math.Min(minRefSze[i], maxSze);
                OldSze[i] = NodSze[i];
                NodSze[i] = minRefSze[i];
            }
            mesh.MaxSze = maxSze;
        }

        /// <summary>
        /// Each control with a nonzero variable is turned into sizes by its own option. The sizes
        /// are normalised and scaled per control, then averaged by weight, clamped, optionally
        /// auto-refined, graded and stored, as in AdaptControlWeight.
        /// </summary>
        public void AdaptSizeWeight(SimplexMesh mesh, SimplexMesh oldMesh, SynevanParameters info) {
            double[] oldSze = NodSze.Values.ToArray(),
                     newSze = Vec.Init(new double[NodSze.Count], 1.0),
                     gmtMax = new double[NodSze.Count],
                     tmpVal = new double[NodSze.Count];
            double[] gmtBox = mesh.GmtBox.DiagVec;
            double gmtLen = Math.Sqrt(gmtBox.DotProduct(gmtBox)),
                   maxSze = gmtLen * (int)info.GetValue("MaxElementSize") / 100.0,
                   minSze = Math.Max(mesh.MinSze, maxSze * 1e-3),
                   totWht = 0.0;
            double autRef = (info.GetValue("AutoRefine") is EYesNo ? (EYesNo)info.GetValue("AutoRefine") : EYesNo.No) == EYesNo.Yes ? 1.0 : 0.0,
                   refRto = (double)info.GetValue("MeshRefinementFactor"),
                   crsRto = (double)info.GetValue("MeshCoarseningFactor");
            int numElt = (int)info.GetValue("TargetElements");
            foreach (string key in AdpCtr.Keys.Where(key => AdpCtr[key].Var.MaxValAbs() > 1e-16)) {
                double[] ctrVar = AdpCtr[key].Var;
                switch (AdpCtr[key].Opt) {
                case EAdaptivityOption.Value:
                    newSze = AdaptByValue(mesh, ctrVar, ref newSze);
                    break;
                case EAdaptivityOption.Gradient:
                    newSze = AdaptByGradient(mesh, ctrVar, ref newSze);
                    break;
                case EAdaptivityOption.Hessian:
                    newSze = AdaptByHessian(mesh, numElt, ctrVar, ref newSze);
                    break;
                // With an unknown option, newSze keeps the previous control's sizes (or the
                // initial ones) and is still weighted in.
                default:
                    break;
                }
                // Rescaling makes the smallest size equal minSze. For example, sizes 2, 4 and 8
                // with minSze 0.5 become 0.5, 1 and 2, so every option starts from the same
                // smallest size.
                newSze = Vec.Multiply(newSze, minSze / Vec.MinValAbs(newSze));
                newSze = ScaleSize(mesh, newSze, numElt, maxSze);
                // tmpVal sums weight·size; dividing by totWht below turns it into a weighted mean.
                tmpVal = Vec.Plus(tmpVal, Vec.Multiply(newSze, AdpCtr[key].Wgh));
                totWht += AdpCtr[key].Wgh;
            }
            double maxVal = tmpVal.MaxVal();
            if (maxVal > 1e-8 && maxVal < double.MaxValue) {
                tmpVal = Vec.Divide(tmpVal, totWht);
                tmpVal = Vec.Max(tmpVal, oldSze.Multiply(refRto, gmtMax));
                tmpVal = Vec.Min(tmpVal, oldSze.Multiply(crsRto, gmtMax));
            }
            else {
                tmpVal = Vec.CopyTo(oldSze, tmpVal);
            }
            if (autRef > 0.0) {
                tmpVal = Vec.Min(tmpVal, oldMesh.AutoRefine());
            }
            tmpVal = CheckSizeRate(mesh, tmpVal);
            if (tmpVal.MaxVal() < 0.9 * maxSze && autRef == 0.0) {
                ScaleSize(mesh, tmpVal, numElt, maxSze, false);
            }
            for (int i = 0; i < tmpVal.Length; i++) {
                tmpVal[i] = Math.Min(tmpVal[i], maxSze);
                OldSze[i] = NodSze[i];
                NodSze[i] = tmpVal[i];
            }
            mesh.MaxSze = maxSze;
        }

        /// <summary>
        /// Recovers nodal gradients of a piecewise-linear field. In each top-dimension simplex,
        /// columns 1..dim of node i's Lagrange row act as that node's derivative coefficients, so
        /// their sum weighted by node values is the constant element gradient. That gradient is
        /// added to each vertex and later divided by the vertex's simplex count. Because ctrGrd
        /// accumulates, the caller must pass a zeroed array.
        /// </summary>
        private double[,] GetControlGradient(SimplexMesh mesh, double[] ctrVar, ref double[,] ctrGrd) {
            int dim = mesh.Dim;
            double[][] smpCrd = null;
            double[] avgVal = new double[dim];
            double[][] lagCof = Jag.NewDoubleJagged(dim + 1, dim + 1);
            foreach (int idx in Smp[dim].Keys) {
                DSimplex smp = Smp[dim][idx];
                smpCrd = smp.ToJagged();
                lagCof = Lagrange.SmpCoef(ref lagCof, dim, smpCrd);
                Vec.Init(avgVal, 0.0);
                for (int i = 0; i < smp.Nod.Length; i++) {
                    int pntIdx = smp.Nod[i].ID;
                    for (int j = 0; j < dim; j++) {
                        avgVal[j] += lagCof[i][j + 1] * ctrVar[pntIdx];
                    }
                }
                for (int i = 0; i < smp.Nod.Length; i++) {
                    int pntIdx = smp.Nod[i].ID;
                    for (int j = 0; j < dim; j++) {
                        ctrGrd[pntIdx, j] += avgVal[j];
                    }
                }
            }
            double maxVal = double.MinValue;
            for (int i = 0; i < ctrVar.Length; i++) {
                double ratio = 1.0 / NodSmp[dim][i].Count;
                for (int j = 0; j < dim; j++) {
                    ctrGrd[i, j] = ctrGrd[i, j] * ratio;
                    maxVal = Math.Max(maxVal, Math.Abs(ctrGrd[i, j]));
                }
            }
            return ctrGrd;
        }

        /// <summary>
        /// Size is (volFct / value)^(1/dim), so a larger value gives a smaller element. With dim 2,
        /// volFct 1 and value 4, the size is 0.5. Values below 1e-16, including negatives, are
        /// floored to avoid dividing by zero.
        /// </summary>
        private double[] AdaptByValue(SimplexMesh mesh, double[] ctrVar, ref double[] newSze) {
            int dim = mesh.Dim;
            double volFct = mesh.Brp[dim].VolFct;
            for (int i = 0; i < newSze.Length; i++) {
                newSze[i] = Math.Pow(volFct / Math.Max(1e-16, ctrVar[i]), 1.0 / dim);
            }
            return newSze;
        }

        /// <summary>
        /// Size is the reciprocal of the gradient length. A gradient of (3, 4) gives 0.2. Flooring
        /// the length at 1e-8 caps sizes at 1e8 where the field is flat.
        /// </summary>
        private double[] AdaptByGradient(SimplexMesh mesh, double[] ctrVar, ref double[] newSze) {
            int dim = mesh.Dim;
            double[,] ctrGrd = new double[ctrVar.Length, dim];
            ctrGrd = GetControlGradient(mesh, ctrVar, ref ctrGrd);
            for (int i = 0; i < newSze.Length; i++) {
                double gradVal = 0;
                for (int j = 0; j < dim; j++) {
                    gradVal += ctrGrd[i, j] * ctrGrd[i, j];
                }
                newSze[i] = 1.0 / Math.Max(1e-8, Math.Sqrt(gradVal));
            }
            return newSze;
        }

        /// <summary>
        /// Differentiates the recovered nodal gradient once more per element to get a Hessian. It
        /// sorts that Hessian's absolute eigenvalues and uses the last one to set a per-element
        /// error and an optimal size for numElt elements. Those sizes are then averaged onto nodes.
        /// </summary>
        private double[] AdaptByHessian(SimplexMesh mesh, int numElt, double[] ctrVar, ref double[] newSze) {
            int dim = mesh.Dim,
                numSmp = Smp[dim].Count;
            double[] eigVal = new double[dim];
            double[,] eigVec = new double[dim, dim];
            double[][] smpCrd = null;
            double[,] hesCtr = new double[dim, dim];
            double[][] lagCof = Jag.NewDoubleJagged(dim + 1, dim + 1);
            double[,] ctrGrd = new double[ctrVar.Length, dim];
            double[,,] hesVal = new double[numSmp, dim, dim],
                       eigVct = new double[numSmp, dim, dim];
            double[,] eigMat = new double[numSmp, dim];
            NodEvl = new double[NodSze.Count];

            GetControlGradient(mesh, ctrVar, ref ctrGrd);

            foreach (int idx in Smp[dim].Keys) {
                DSimplex smp = Smp[dim][idx];
                smpCrd = smp.ToJagged();
                lagCof = Lagrange.SmpCoef(ref lagCof, dim, smpCrd);
                Dense.Init(hesCtr, 0.0);
                Vec.Init(eigVal, 0.0);
                Dense.Init(eigVec, 0.0);
                for (int i = 0; i < smp.Nod.Length; i++) {
                    int pntIdx = smp.Nod[i].ID;
                    for (int j = 0; j < dim; j++) {
                        for (int k = 0; k < dim; k++) {
                            // Row j of hesCtr is the element gradient of gradient component j,
                            // built with the same Lagrange coefficients as GetControlGradient.
                            hesCtr[j, k] += lagCof[i][k + 1] * ctrGrd[pntIdx, j];
                        }
                    }
                }
                // The two mixed derivatives generally differ, so their mean is used to give Jacobi
                // a symmetric matrix.
                for (int j = 0; j < dim; j++) {
                    for (int k = j + 1; k < dim; k++) {
                        hesCtr[j, k] = 0.5 * (hesCtr[j, k] + hesCtr[k, j]);
                        hesCtr[k, j] = hesCtr[j, k];
                        hesVal[idx, k, j] = hesVal[idx, j, k] = hesCtr[j, k];
                    }
                }
                NumMethods.Jacobi(hesCtr, dim, eigVal, eigVec, 50);
                // Absolute values make the metric independent of curvature sign; only the last
                // entry after EigenSort is used below.
                eigVal = Vec.Abs(eigVal);
                NumMethods.EigenSort(dim, eigVal, eigVec, true);
                for (int i = 0; i < dim; i++) {
                    eigMat[idx, i] = eigVal[i];
                    for (int j = 0; j < dim; j++) {
                        eigVct[idx, i, j] = eigVec[j, i];
                    }
                }
            }

            double maxEig = double.MinValue,
                   minEig = double.MaxValue;

            for (int i = 0; i < numSmp; i++) {
                maxEig = Math.Max(maxEig, eigMat[i, dim - 1]);
                minEig = Math.Min(minEig, eigMat[i, dim - 1]);
            }
            // The floors keep every eigenvalue at least 1e-16 times the largest, so eleErr below
            // stays positive and never divides by zero.
            maxEig = Math.Max(maxEig, 1e-16);
            minEig = Math.Max(minEig, 1e-16 * maxEig);
            
            for (int i = 0; i < numSmp; i++) {
                for (int j = 0; j < dim; j++) {
                    eigMat[i, j] = Math.Max(eigMat[i, j], minEig);
                }
            }

            foreach (int idx in Smp[dim].Keys) {
                DSimplex smp = Smp[dim][idx];
                for (int i = 0; i < smp.Nod.Length; i++) {
                    int pntIdx = smp.Nod[i].ID;
                    NodEvl[pntIdx] += eigMat[idx, dim - 1] / NodSmp[dim][pntIdx].Count;
                }
            }

            double volFct = mesh.Brp[dim].VolFct,
                   eleNrm = 0, eleTot = 0;
            double ctrMin = ctrVar.Min();
            double[] eleErr = new double[numSmp],
                     smpVol = new double[numSmp];

            foreach (int idx in Smp[dim].Keys) {
                DSimplex smp = Smp[dim][idx];
                double avgCtr = 0;
                for (int i = 0; i < smp.Nod.Length; i++) {
                    avgCtr += ctrVar[smp.Nod[i].ID];
                }
                avgCtr = avgCtr / smp.Nod.Length - ctrMin;
                eleTot += smp.Sze * Math.Pow(avgCtr, 2);
                double p = 1.0;
                double mx = eigMat[idx, dim - 1];

                // eleErr is 2·Sze·(2·mx)², that is 8·Sze·mx². p is fixed at 1, so smpVol is
                // volFct·Sze.
                eleErr[idx] = 2 * smp.Sze * Math.Pow(2 * mx + 0, 2);
                smpVol[idx] = volFct * smp.Sze / p;
                eleNrm += smpVol[idx] * Math.Pow(eleErr[idx] / smpVol[idx], 1.0 / 3);
            }
            // eleNrm is (Σ smpVol·(eleErr/smpVol)^(1/3) / numElt)³, which ties the result to the
            // target count. For one element with Sze 1, volFct 1 and mx 1, eleErr is 8 and the sum
            // is 2. With numElt 1 that gives eleNrm 8 and a size of 1. With numElt 8 it gives
            // (1/4)³ = 1/64 and a size of (1/512)^(1/6) ≈ 0.354.
            eleNrm = Math.Pow(eleNrm / numElt, 3);
            double[] newEle = new double[numSmp];
            Vec.Init(newSze, 0.0);
            foreach (int idx in Smp[dim].Keys) {
                DSimplex smp = Smp[dim][idx];
                newEle[idx] = Math.Pow(eleNrm * smpVol[idx] / eleErr[idx], 1.0 / 6);
                for (int i = 0; i < smp.Nod.Length; i++) {
                    newSze[smp.Nod[i].ID] += newEle[idx];
                }
            }
            // Each node gets the mean size of the elements around it.
            for (int i = 0; i < ctrVar.Length; i++) {
                newSze[i] /= NodSmp[dim][i].Count;
            }
            return newSze;
        }

        /// <summary>
        /// Scales sizes so the estimated element count, volFct·Σ Sze/h_min^dim, approaches numElt,
        /// for at most 10 passes. Each pass multiplies the original sizes in lstSze by the running
        /// factor, so factors do not compound on capped values. newSze is modified in place as well
        /// as returned.
        /// </summary>
        private double[] ScaleSize(SimplexMesh mesh, double[] newSze, int numElt, double maxSze, bool reduce = true) {
            int dim = mesh.Dim;
            double ratio, scaFct = 1.0, scaSum = 0,
                volFct = mesh.Brp[dim].VolFct;
            double[] lstSze = new double[newSze.Length];
            lstSze = Vec.CopyTo(newSze, lstSze);
            for (int itr = 0; itr < 10; itr++) {
                for (int i = 0; i < newSze.Length; i++) {
                    newSze[i] = Math.Min(newSze[i], maxSze);
                }
                ratio = 0.0;
                foreach (int idx in Smp[dim].Keys) {
                    DSimplex smp = Smp[dim][idx];
                    double minSze = double.MaxValue;
                    for (int i = 0; i < smp.Nod.Length; i++) {
                        minSze = Math.Min(minSze, newSze[smp.Nod[i].ID]);
                    }
                    // Each simplex is counted at its smallest node size, which is the densest
                    // refinement it will need.
                    ratio += smp.Sze / Math.Pow(minSze, dim);
                }
                // Scaling every size by scl divides the ratio by scl^dim. For example, with dim 2,
                // volFct 1, a ratio of 400 and numElt 100, scl = sqrt(4) = 2, so sizes double.
                double scl = Math.Pow(volFct * ratio / numElt, 1.0 / dim);
                scaFct *= scl;
                // The loop stops when this pass's factor is within 0.05 of the previous one. When
                // reduce is false, it also stops once the running factor would shrink sizes. &&
                // binds tighter than ||.
                if (Math.Abs(scl - scaSum) < 0.05 || scaFct < 1.0 && !reduce) { break; }
                newSze = Vec.Multiply(lstSze, scaFct, newSze);
                // If the sizes have become uniform, for example all capped at maxSze, further
                // passes cannot change the estimate.
                if (Math.Abs(newSze.MaxVal() - newSze.MinVal()) < 1e-6) {
                    break;
                }
                scaSum = scl;
            }
            return newSze;
        }

        /// <summary>
        /// Limits how fast size grows between neighbouring nodes. Nodes are visited from smallest
        /// to largest size, and each neighbour is capped at the current size plus (maxRto − 1)
        /// times their distance. The sorted order is kept by moving each reduced entry down. The
        /// result is written back into newSze by node index. maxRto must exceed 1, because log10(1)
        /// = 0 would give a division by zero.
        /// </summary>
        private double[] CheckSizeRate(SimplexMesh mesh, double[] newSze) {
            int dim = mesh.Dim;
            double maxRto = mesh.MaxRto;
            int[] idx = new int[newSze.Length],
                  pos = new int[newSze.Length];
            double[] sze = new double[newSze.Length];
            double[] del = new double[dim];
            for (int i = 0; i < newSze.Length; i++) {
                idx[i] = i;
                sze[i] = newSze[i];
            }
            // After sorting, sze is in ascending order, idx[i] is the node at sorted position i,
            // and pos below is the inverse map.
            NumMethods.HeapSort(idx, sze);
            for (int i = 0; i < idx.Length; i++) { 
                pos[idx[i]] = i;
            }
            double[] arrFac = { 1.0, 7.0 };
            for (int i = 0; i < newSze.Length; i++) {
                int node = idx[i];
                // Neighbour IDs at or beyond the array length have no size here, so they are
                // skipped.
                foreach (int curNod in NodNbr[node].Where(j => j < newSze.Length)) {
                    int nod = pos[curNod];
                    del = Vec.Minus(NodCrd[node], NodCrd[curNod], del);
                    double dis = Math.Sqrt(del.DotProduct(del)),
                           erv = sze[i],
                           relSze = Math.Log10(dis / erv * (maxRto - 1) + 1) / Math.Log10(maxRto);
                    dis = erv * Math.Pow(maxRto, relSze);
                    // A neighbour that was already visited has a size no larger than erv, so only
                    // later positions can be reduced.
                    if (sze[nod] > dis) {
                        sze[nod] = dis;
                        // The reduced entry moves toward lower positions until its predecessor is
                        // smaller. It never moves past i, because its new size is at least erv, so
                        // visited nodes are not revisited.
                        for (int j = nod - 1; j > i; j--) {
                            if (sze[j] < sze[j + 1]) { break; }
                            pos[idx[j]] = j + 1;
                            pos[idx[j + 1]] = j;
                            int tmp = idx[j]; idx[j] = idx[j + 1]; idx[j + 1] = tmp;
                            dis = sze[j]; sze[j] = sze[j + 1]; sze[j + 1] = dis;
                        }
                    }
                }
            }
            for (int i = 0; i < newSze.Length; i++) {
                newSze[i] = sze[pos[i]];
            }
            return newSze;
        }
        #endregion
    }
}
