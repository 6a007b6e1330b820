/*
 * Keeps a background sizing field for a simplex mesh: a target size per node, node coordinates,
 * neighbour links and node-to-simplex indexes for each dimension. Build fills these from a D3Mesh
 * and seeds each node's size with the mean distance to its neighbours. Adapt picks one of two
 * strategies that turn the weighted control fields in AdpCtr into new sizes. Both strategies pass
 * through AdaptByValue, ScaleSize (fits sizes to a target element count) and CheckSizeRate (limits
 * growth between neighbours), and both bound the result against the previous sizes. Build must run
 * before Adapt, because the adapt methods read NodSze, NodNbr and NodSmp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Extensions;
using Synevan.Numeric;
using Synevan.Mesh;
using Synevan.Data;

namespace Telmeza.Mesh.D3 {
    public class D3Back {
        #region Variables

        /// <summary>
        /// Target size per node, indexed by node ID; after Build it is NaN for nodes with no
        /// neighbours.
        /// </summary>
        public double[] NodSze { get; set; }

        public double[] OldSze { get; set; }

        /// <summary>
        /// Control fields keyed by name; each Var is indexed by node ID, Wgh weights it, and Opt
        /// decides which path Adapt takes.
        /// </summary>
        public Dictionary<string, AdaptControl> AdpCtr { get; set; }

        public Dictionary<int, double[]> NodCrd { get; set; }

        /// <summary>
        /// Links are undirected: each one is added in both directions.
        /// </summary>
        public Dictionary<int, HashSet<int>> NodNbr { get; set; }

        /// <summary>
        /// One map per simplex dimension, from node ID to the IDs of simplices of that dimension
        /// that contain the node; ScaleSize checks the higher dimensions here.
        /// </summary>
        public Dictionary<int, HashSet<int>>[] NodSmp { get; set; }

        /// <summary>
        /// Captured at Build; AdaptControlWeight divides it by the mesh's current factor to rescale
        /// the maximum size.
        /// </summary>
        public double SclFct { get; set; }

        public Dictionary<int, DSimplex>[] Smp { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// dim is the highest domain dimension, so both per-dimension arrays hold dim + 1 entries,
        /// for dimensions 0 through dim.
        /// </summary>
        public D3Back(int dim) {
            AdpCtr = new Dictionary<string, AdaptControl>();
            NodCrd = new Dictionary<int, double[]>();
            NodNbr = new Dictionary<int, HashSet<int>>();
            NodSmp = new Dictionary<int, HashSet<int>>[dim + 1];
            for(int i = 0; i < dim + 1; i++) {
                NodSmp[i] = new Dictionary<int, HashSet<int>>();
            }
            Smp = new Dictionary<int, DSimplex>[dim + 1];
            for(int i = 0; i < dim + 1; i++) {
                Smp[i] = new Dictionary<int, DSimplex>();
            }
        }

        /// <summary>
        /// Precondition: node IDs run from 0 to nodes.Length - 1, since NodSze is indexed by ID,
        /// and mesh.Dim must not exceed the dim given to the constructor.
        /// </summary>
        public D3Back Build(D3Mesh mesh, DNode[] nodes) {

            SclFct = mesh.SclFct;
            mesh.Box.Reset();
            AdpCtr.Clear();
            NodCrd.Clear();
            NodNbr.Clear();
            for(int i = 0; i <= mesh.Dim; i++) {
                NodSmp[i].Clear();
                Smp[i].Clear();
            }

            var sup = new Dictionary<int, HashSet<int>>();
            NodSze = new double[nodes.Length];
            foreach(DNode node in nodes) {
                NodCrd[node.ID] = node.Crd;
                NodNbr[node.ID] = new HashSet<int>();
            }
            foreach(int dim in mesh.Dom.Keys) {
                foreach(DDomain domain in mesh.Dom[dim]) {
                    foreach(DSimplex smp in domain.Smp) {
                        Smp[dim][smp.ID] = smp;
                        foreach(DNode node in smp.Nod) {
                            if(!NodSmp[dim].ContainsKey(node.ID)) {
                                NodSmp[dim][node.ID] = new HashSet<int>();
                            }
                            NodSmp[dim][node.ID].Add(smp.ID);
                        }
                    }
                    if(domain.Box != null) {
                        mesh.Box.Union(domain.Box);
                    }
                    sup.Clear();
                }
                // Interface simplices of a dim-dimensional domain are filed one dimension lower.
                foreach(DDomain domain in mesh.Dom[dim]) {
                    foreach(DSimplex smp in domain.Ifc) {
                        Smp[dim - 1][smp.ID] = smp;
                        foreach(DNode node in smp.Nod) {
                            if(!NodSmp[dim - 1].ContainsKey(node.ID)) {
                                NodSmp[dim - 1][node.ID] = new HashSet<int>();
                            }
                            NodSmp[dim - 1][node.ID].Add(smp.ID);
                        }
                    }
                }
            }
            // Neighbour links come only from (Dim-1)-dimensional simplices, and each simplex links
            // its first node to its other nodes. With Dim 3, a triangle (a, b, c) adds a-b and a-c
            // but not b-c.
            foreach(DSimplex smp in Smp[mesh.Dim-1].Values) {
                int id = smp.Nod[0].ID;
                for(int i =1; i < mesh.Dim; i++) {
                    int ide = smp.Nod[i].ID;
                    NodNbr[id].Add(ide);
                    NodNbr[ide].Add(id);
                }
            }
            var dif = new double[mesh.Dim];
            // A node whose neighbour differences have norms 1 and 3 gets size 2. A node without
            // neighbours gets NaN, which AdaptControlWeight later replaces with the maximum size.
            foreach(DNode node in nodes) {
                NodSze[node.ID] = 0;
                foreach(int nbr in NodNbr[node.ID]) {
                    NodSze[node.ID] += Vec.Norm(Vec.Minus(node.Crd, NodCrd[nbr], dif), 0);
                }
                NodSze[node.ID] = NodNbr[node.ID].Count > 0 ? NodSze[node.ID] / NodNbr[node.ID].Count : double.NaN;
            }

            return this;
        }
        #endregion

        #region Methods - Backgroung 
        /// <summary>
        /// With no controls at all, Any is false and AdaptControlWeight runs.
        /// </summary>
        public void Adapt(D3Mesh mesh, Synevan.Parameters.SynevanParameters info) {
            if(AdpCtr.Keys.Any(key => AdpCtr[key].Opt != EAdaptivityOption.Value)) {
                AdaptSizeWeight(mesh, info);
            } else {
                AdaptControlWeight(mesh, info);
            }
        }
        /// <summary>
        /// Merges all controls into one field, turns that field into sizes and fits them to the
        /// target count, then bounds each size by the refinement and coarsening factors relative to
        /// its current value.
        /// </summary>
        public void AdaptControlWeight(D3Mesh mesh, Synevan.Parameters.SynevanParameters info) {
            OldSze = new double[NodSze.Length];
            // olsSze aliases NodSze, so the NaN replacement below writes straight into NodSze.
            double[] olsSze = NodSze;
            double[] newSze = Vec.Init(new double[NodSze.Length], 1);
            double[] tmpSze = new double[NodSze.Length];

            double[] ctrVar = new double[NodSze.Length];
            double[] absCtr = new double[NodSze.Length];

            Object autoRefinementObject = info.GetValue("AutoRefine");
            bool autoRefineMode = autoRefinementObject != null ? (EYesNo)autoRefinementObject == EYesNo.Yes : false;
            
            double diaLen = mesh.Box.DiagLength;
            // MaxElementSize is a percentage of the box diagonal, capped at 100. Example: diagonal
            // 10, MaxElementSize 5 and an unchanged scale factor give 0.5, and minSze 0.0005.
            double maxSze = SclFct / mesh.SclFct * diaLen * Math.Min((double)info.GetValue("MaxElementSize") / 100, 1.0);
            double minSze = maxSze * 0.001;
            double metRef = (double)info.GetValue("MeshRefinementFactor");
            double metCrs = (double)info.GetValue("MeshCoarseningFactor");
            int tarEle = (int)info.GetValue("TargetElements");

            for(int i = 0; i < olsSze.Length; i++) {
                if(double.IsNaN(olsSze[i])) {
                    olsSze[i] = maxSze;
                }
            }

            // Controls whose values are all within 1e-12 of zero are skipped. Each remaining
            // control is divided by its norm and weighted, then merged by elementwise maximum, so
            // at each node the strongest control wins.
            foreach(string key in AdpCtr.Keys.Where(key => Vec.MaxValAbs(AdpCtr[key].Var) > 1e-12)) {
                ctrVar = Vec.Max(ctrVar, Vec.Multiply(AdpCtr[key].Var, AdpCtr[key].Wgh / Vec.Norm(AdpCtr[key].Var, 1)));
            }
            Vec.Normalize(ctrVar, 1);

            double minVar = ctrVar.Min();
            double maxVar = ctrVar.Max();
            // A flat field leaves tmpSze all zeros, which makes the code below keep the old sizes.
            if(maxVar - minVar > 1e-12) {
                for(int i = 0; i < ctrVar.Length; i++) {
                    // The floor keeps the sizes that AdaptByValue derives from the inverse of the
                    // value finite.
                    ctrVar[i] = Math.Max(ctrVar[i], maxVar * 1.0e-8);
                }

                tmpSze = AdaptByValue(mesh, ctrVar, ref newSze);
                tmpSze = Vec.Multiply(newSze, minSze / Vec.MinValAbs(newSze));
                // ScaleSize writes into newSze and returns it, so tmpSze ends up holding the
                // fitted sizes.
                tmpSze = ScaleSize(mesh, newSze, tarEle, maxSze);
            }  

            double maxNewSze = Vec.MaxVal(tmpSze);

            // Set size only within range
            if(maxNewSze > 1e-8 && maxNewSze < double.MaxValue) {
                // With factors 0.5 and 2, a node of current size 1 ends between 0.5 and 2.
                tmpSze = Vec.Max(tmpSze, Vec.Multiply(olsSze, metRef, absCtr));
                tmpSze = Vec.Min(tmpSze, Vec.Multiply(olsSze, metCrs, absCtr));
            } else {
                tmpSze = Vec.CopyTo(olsSze, tmpSze);
            }

            tmpSze = CheckSizeRate(mesh, tmpSze);

            if(!autoRefineMode) {
                // With reduce false, ScaleSize stops rather than shrink sizes. It overwrites the
                // array it is given, so the result lands in tmpSze.
                ScaleSize(mesh, tmpSze, tarEle, maxSze, false);
            }
            // ScaleSize's last update can exceed maxSze, so the cap is applied again here.
            for(int i = 0; i < tmpSze.Length; i++) {
                tmpSze[i] = Math.Min(tmpSze[i], maxSze);
                OldSze[i] = NodSze[i];
                NodSze[i] = tmpSze[i];
            }
            mesh.MaxSze = maxSze;
        }

        /// <summary>
        /// Turns each control into sizes separately, fits each set to the target count, and
        /// averages the sets by weight.
        /// </summary>
        public void AdaptSizeWeight(D3Mesh mesh, Synevan.Parameters.SynevanParameters info) {
            OldSze = new double[NodSze.Length];
            double[] olsSze = NodSze;
            double[] newSze = new double[NodSze.Length];
            double[] tmpSze = Vec.Init(new double[NodSze.Length], 1);

            double[] absCtr = new double[NodSze.Length];

            double[] diaVec = mesh.Box.DiagVec;
            double diaLen = Math.Sqrt(Calc.DotProduct(diaVec, diaVec));
            // Unlike AdaptControlWeight, this maximum is not rescaled by the scale-factor ratio,
            // and minSze also respects mesh.MinSze.
            double maxSze = Math.Min((double)info.GetValue("MaxElementSize") / 100, 1.0) * diaLen;
            double minSze = Math.Max(mesh.MinSze, maxSze * 0.001);
            double sumWgh = 0;

            // Check auto-refinement mode
            Object autoRefinementObject = info.GetValue("AutoRefine");
            bool autoRefineMode = autoRefinementObject != null ? (EYesNo)autoRefinementObject == EYesNo.Yes : false;

            // Get Parameters
            double metRef = (double)info.GetValue("MeshRefinementFactor");
            double metCrs = (double)info.GetValue("MeshCoarseningFactor");
            int tarEle = (int)info.GetValue("TargetElements");

            foreach(string key in AdpCtr.Keys.Where(key => Vec.MaxValAbs(AdpCtr[key].Var) > 1e-16)) {
                double[] ctrVar = AdpCtr[key].Var;
                EAdaptivityOption opt = AdpCtr[key].Opt;

                // A control with another option reuses tmpSze from the previous control (all ones
                // for the first) and adds it again under its own weight.
                if(opt == EAdaptivityOption.Value) {
                    // Adapt by Value
                    tmpSze = AdaptByValue(mesh, ctrVar, ref tmpSze);
                }
                // Rescales so that the smallest size equals minSze before the count is fitted.
                tmpSze = Vec.Multiply(tmpSze, minSze / Vec.MinValAbs(tmpSze));
                tmpSze = ScaleSize(mesh, tmpSze, tarEle, maxSze);
                newSze = Vec.Plus(newSze, Vec.Multiply(tmpSze, AdpCtr[key].Wgh));
                sumWgh += AdpCtr[key].Wgh;
            }

            double maxNewSze = Vec.MaxVal(newSze);

            // Set size only within range
            if(maxNewSze > 1e-8 && maxNewSze < double.MaxValue) {
                newSze = Vec.Divide(newSze, sumWgh);
                newSze = Vec.Max(newSze, Vec.Multiply(olsSze, metRef, absCtr));
                newSze = Vec.Min(newSze, Vec.Multiply(olsSze, metCrs, absCtr));
            } else {
                newSze = Vec.CopyTo(olsSze, newSze);
            }

            newSze = CheckSizeRate(mesh, newSze);

            // Verify the number of elements
            if(!autoRefineMode) {
                ScaleSize(mesh, newSze, tarEle, maxSze, false);
            }
            for(int i = 0; i < newSze.Length; i++) {
                newSze[i] = Math.Min(newSze[i], maxSze);
                OldSze[i] = NodSze[i];
                NodSze[i] = newSze[i];
            }
            mesh.MaxSze = maxSze;
        }

        /// <summary>
        /// Fills and returns the array passed as newSze with size = (cof / value)^(1/kp), where kp
        /// is the largest key in VolFct; kp 3 and cof / value 8 give 2, so larger values give
        /// smaller sizes. Also rewrites mesh.EltFrt.
        /// </summary>
        private double[] AdaptByValue(D3Mesh mesh, double[] ctrVar, ref double[] newSze) {
            // Adapt the mesh by the control variable value.
            int kp = DSimplex.VolFct.Keys.Max();
            double cof = DSimplex.VolFct[kp];
            Dictionary<int, double> minSze = new Dictionary<int, double>();
            // Each dimension's element share is its control sum over domains with an empty Sup,
            // divided by key + 1. Nodes count once per simplex. Sums 30 for key 3 and 9 for key 2
            // give 7.5 and 3, so the fractions are 0.714 and 0.286.
            foreach(int key in mesh.EltFrt.Keys) {
                minSze[key] = 0;
                double n = 0;
                foreach(DDomain domain in mesh.Dom[key].Where(d => d.Sup.Count == 0)) {
                    foreach(DSimplex smp in domain.Smp) {
                        foreach(DNode node in smp.Nod) {
                            n += ctrVar[node.ID];
                        }
                    }
                }
                minSze[key] = n / (key + 1);
            }
            double sum = minSze.Values.Sum();
            foreach(int key in minSze.Keys) {
                // The 0.001 floor leaves every dimension a nonzero share for the division in
                // ScaleSize.
                mesh.EltFrt[key] = Math.Max(minSze[key] / sum, 0.001);
            }

            for(int i = 0; i < newSze.Length; i++) {
                newSze[i] = Math.Pow(cof / Math.Max(1e-16, ctrVar[i]), 1.0 / kp);
            }
            return newSze;
        }

        /// <summary>
        /// For each key in EltFrt, finds one multiplier that makes the estimated element count of
        /// that key's nodes match numElt * EltFrt[key]. The keys are then combined by minimum.
        /// Overwrites newSze and returns it.
        /// </summary>
        public double[] ScaleSize(D3Mesh mesh, double[] newSze, int numElt, double maxSze, bool reduce = true) {
            Dictionary<int, double[]> scaSze = new Dictionary<int, double[]>();
            int[] szeFlg = new int[newSze.Length];
            Dictionary<int, int[]> keyFlg = new Dictionary<int, int[]>();
            double[] tmpSze = new double[newSze.Length];
            tmpSze = Vec.CopyTo(newSze, tmpSze);

            foreach(int key in mesh.EltFrt.Keys) {
                double scl = 1;
                double preScl = 0;
                double vol = DSimplex.VolFct[key] / (key + 1);

                scaSze[key] = new double[newSze.Length];
                scaSze[key] = Vec.CopyTo(newSze, scaSze[key]);
                szeFlg = new int[newSze.Length];
                keyFlg[key] = szeFlg;
                // A node is flagged for this key only if no higher-dimensional simplex up to the
                // largest EltFrt key contains it.
                foreach(DDomain dom in mesh.Dom[key].Where(d => d.Sup.Count == 0)) {
                    foreach(DSimplex smp in dom.Smp) {
                        foreach(DNode nod in smp.Nod) {
                            bool flg = true;
                            for(int i = key + 1; i <= mesh.EltFrt.Keys.Max(); i++) {
                                if(NodSmp[i].ContainsKey(nod.ID)) {
                                    flg = false;
                                    break;
                                }
                            }
                            if(flg) {
                                szeFlg[nod.ID] = 1;
                            }
                        }
                    }
                }
                for(int i = 0; i < scaSze[key].Length; i++) {
                    if(szeFlg[i] == 0) {
                        scaSze[key][i] = 0;
                    }
                }
                // At most 10 rounds; scl accumulates the per-round factors, and each round
                // rescales from the unscaled newSze.
                for(int i = 0; i < 10; i++) {
                    for(int j = 0; j < scaSze[key].Length; j++) {
                        scaSze[key][j] = Math.Min(scaSze[key][j], maxSze);
                    }
                    double elmSze = 0;
                    double scaLim = Math.Max(maxSze / Vec.MaxVal(scaSze[key]), 2.0);
                    foreach(DDomain dom in mesh.Dom[key].Where(d => d.Sup.Count == 0)) {
                        foreach(DSimplex smp in dom.Smp) {
                            foreach(DNode nod in smp.Nod.Where(n => szeFlg[n.ID] == 1)) {
                                // Each simplex-node pair adds vol * smp.Sze / h^key, the simplex
                                // measure divided by the volume of an element of size h, shared
                                // among key + 1 nodes.
                                elmSze += vol * smp.Sze / Math.Pow(scaSze[key][nod.ID], key);
                            }
                        }
                    }
                    // In 3D, an estimate of 8000 elements against 1000 wanted gives 8^(1/3) = 2,
                    // which doubles the sizes.
                    double conSze = Math.Pow(elmSze / (numElt * mesh.EltFrt[key]), 1.0 / key);

                    // Each round moves by a factor between 0.5 and scaLim; scaLim is 2 unless
                    // maxSze leaves more room.
                    double sclFct = Math.Max(Math.Min(conSze, scaLim), 0.5);
                    scl *= sclFct;

                    // Stops when scl changes by less than 1%, or when reduce is false and scl is
                    // below 1. scaSze then keeps the last scaled values.
                    if(Math.Abs(scl - preScl) / scl < 0.01 || (scl < 1 && !reduce)) {
                        break;
                    }
                    for(int j = 0; j < scaSze[key].Length; j++) {
                        if(szeFlg[j] == 1) {
                            scaSze[key][j] = newSze[j] * scl;
                        }
                    }
                    preScl = scl;
                }
            }
            // Nodes that no key flags keep maxSze; every other node takes the smallest size any
            // flagging key gives it.
            Vec.Init(newSze, maxSze);
            foreach(int key in mesh.EltFrt.Keys) {
                for(int j = 0; j < scaSze[key].Length; j++) {
                    if(keyFlg[key][j] == 1) {
                        newSze[j] = Math.Min(newSze[j], scaSze[key][j]);
                    }
                }
            }
            return newSze;
        }

        /// <summary>
        /// A node of size s at distance d caps each neighbour at s + (rto - 1) * d, because
        /// rto^log_rto(x) = x. For example, s 1, rto 1.5 and d 2 give 2. MaxRto must exceed 1 for
        /// the logarithms.
        /// </summary>
        private double[] CheckSizeRate(D3Mesh mesh, double[] newSze) {
            double rto = mesh.MaxRto;
            int[] idx = new int[newSze.Length];
            int[] srt = new int[newSze.Length];
            double[] thsze = new double[newSze.Length];
            double[] dif = new double[mesh.Dim];

            for(int i = 0; i < newSze.Length; i++) {
                idx[i] = i;
                thsze[i] = newSze[i];
            }

            // idx holds node IDs in ascending size order, thsze holds the sizes in that order, and
            // srt maps a node ID to its position.
            NumMethods.HeapSort(idx, thsze, true);
            for(int i = 0; i < idx.Length; i++) {
                srt[idx[i]] = i;
            }

            // Nodes are processed smallest first, and every cap is at least the current node's
            // size, so a processed size is never lowered afterwards.
            for(int i = 0; i < newSze.Length; i++) {
                int ti = idx[i];
                foreach(int j in NodNbr[ti].Where(j => j < newSze.Length)) {
                    int ia = srt[j];
                    dif = Vec.Minus(NodCrd[ti], NodCrd[j], dif);
                    double dst = Math.Sqrt(Calc.DotProduct(dif, dif));
                    double sze0 = thsze[i];
                    double inv = Math.Log10(dst / sze0 * (rto - 1.0) + 1.0) / Math.Log10(rto);
                    double sze = sze0 * Math.Pow(rto, inv);
                    if(thsze[ia] > sze) {
                        thsze[ia] = sze;
                        // The lowered neighbour bubbles toward the front to keep the order, but
                        // never past position i.
                        for(int ib = ia - 1; ib > i; ib--) {
                            if(thsze[ib] < thsze[ib + 1]) {
                                break;
                            }
                            srt[idx[ib]] = ib + 1;
                            srt[idx[ib + 1]] = ib;
                            int it = idx[ib];
                            idx[ib] = idx[ib + 1];
                            idx[ib + 1] = it;
                            sze0 = thsze[ib];
                            thsze[ib] = thsze[ib + 1];
                            thsze[ib + 1] = sze0;
                        }
                    }
                }
            }
            // Writes the graded sizes back into the caller's array, by node ID.
            for(int i = 0; i < newSze.Length; i++) {
                newSze[i] = thsze[srt[i]];
            }
            return newSze;
        }
        #endregion
    }
}
