/*
 * Adds and refreshes conic-form constraint data for finite element nodes. TransformModule and
 * TransformBounds turn a limited regular variable into new F and L cone columns. The Update*
 * methods use the keys present in a yield-parameter dictionary to choose which cone and plane
 * builders to call for one material at one node. Every routine appends A rows with RA offsets, or
 * T entries with RT offsets, at the shared AnumRow counter, which is passed by reference and
 * advanced past each row block. New cone columns start right after the last block recorded in K,
 * so K, A, T and the counter must be updated together and in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Synevan.Data;
using Telmeza.Conic;
using Telmeza.Fem;

namespace Telmeza.Transform
{
    /// <summary>
    /// Types of transforms for each material model
    /// </summary>
    public static partial class Transforms
    {
        /// <summary>
        /// Transforms a free variable into the SOCP standard form variables.
        /// </summary>
        /// <param name="K">Dictionary containing the cone sets of the Conic model</param>
        /// <param name="replace">Flag to specify whether regular variable or affine equations will be used</param>
        /// <param name="nod">Node object of the Finite Element problem</param>
        /// <param name="varPos">Position of the node variable in the solution variable array</param>
        /// <param name="varLmt">Limit of the node variable</param>
        /// <param name="A">Dictionary of coordinate lists for the equation constraint operator</param>
        /// <param name="RA">Vector of equation constraint operator offsets</param>
        /// <param name="T">Dictionary of coordinate lists for the regular variable operator </param>
        /// <param name="RT">Vector of regular variable operator offsets</param>
        /// <param name="AnumRow">Pointer for the row counter of the equation constraint operator</param>
        /// <param name="update">Flag to specify whether a new transform row will be added or should just update the existing transform row</param>
        public static void TransformModule(Dictionary<ECone, Cone> K, bool replace, FENode nod, int varPos, double varLmt,
                                                                 Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                                                 Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
                                                                 ref int AnumRow, // pointer
                                                                 bool update = false)
        {
            // Limits at or below 1e-12 get no range at all; above that, the variable is rewritten
            // through a new two-column L block scaled by varLmt.
            if (varLmt > 1e-12)
            {
                // cmbDnum is the first free L column, one past the end of the last recorded L
                // block, or 0 when none exists yet; this relies on Pos and Con being appended in
                // step and in increasing order.
                int cmbKnum = 2;
                int cmbDnum = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;
                // With replace, the variable is expressed through T: row varPos gets +varLmt/2 on
                // the first new column and −varLmt/2 on the second. The single A row y0 + y1 = 2
                // ties them, so x = varLmt(y0 − 1); for example, varLmt = 4, y0 = 1.5 and y1 = 0.5
                // give x = 2.
                if (replace)
                {
                    T[ECone.L].Add(varLmt / 2, varPos, cmbDnum, 0.0, update: true);
                    T[ECone.L].Add(-varLmt / 2, varPos, cmbDnum + 1, 0.0, update: true);
                    A[ECone.L].Add(1.0, AnumRow, cmbDnum, 0.0);
                    A[ECone.L].Add(1.0, AnumRow, cmbDnum + 1, 0.0);
                    // The offset 2 is cmbKnum, matching the y0 + y1 = 2 scaling that the halved T
                    // coefficients assume.
                    Vec.Add(RA, cmbKnum, AnumRow, 0.0, replace: true);
                    // Only one A row is used in this branch, so the counter moves by one.
                    ++AnumRow;
                    // Registering the block in K is what moves the next cmbDnum past these two
                    // columns; without it a later call would reuse them.
                    K[ECone.L].Pos.Add(cmbDnum);
                    K[ECone.L].Con.Add(cmbKnum);
                    // NumCol only grows here, so the L operator spans the highest column any block
                    // has used.
                    A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, cmbDnum + cmbKnum);
                }
                else
                {
                    // Without replace, the variable keeps its own one-column F block, linked to it
                    // by a 1×1 identity in T. Two A rows then read x/varLmt + s0 = 1 and −x/varLmt
                    // + s1 = 1, where s0 and s1 are the two new L columns. For varLmt = 4 and x =
                    // 2 this gives s0 = 0.5 and s1 = 1.5.
                    int trfKnum = 1;
                    // trfDnum is found the same way as cmbDnum, from the last recorded F block.
                    int trfDnum = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
                    double[] r = Vec.Init(new double[cmbKnum], 1.0);
                    double[,] trfEye = Dense.Diagonal(new double[cmbKnum, cmbKnum], 1.0);
                    double[,] trfOne = Dense.Diagonal(new double[trfKnum, trfKnum], 1.0);
                    double[,] oneTiln = new double[cmbKnum, 1];
                    // Dividing by varLmt is reached only after the check above has shown it
                    // exceeds 1e-12.
                    oneTiln[0, 0] = 1.0 / varLmt;
                    oneTiln[1, 0] = -1.0 / varLmt;
                    T[ECone.F].Add(trfOne, varPos, trfDnum, 0.0, 1.0, transposed: false, update: false);
                    A[ECone.F].Add(oneTiln, AnumRow, trfDnum, 0.0, 1.0);
                    A[ECone.L].Add(trfEye, AnumRow, cmbDnum, 0.0, 1.0);
                    // Both rows take offset 1 from r, which was filled with ones.
                    Vec.Add(RA, r, AnumRow, 0.0, true, 1.0);
                    // Two rows were written, so the counter advances by cmbKnum.
                    AnumRow += cmbKnum;
                    // The F and L blocks are each registered with their own start column and size,
                    // keeping the next free column of both blocks correct.
                    K[ECone.F].Pos.Add(trfDnum);
                    K[ECone.F].Con.Add(trfKnum);
                    K[ECone.L].Pos.Add(cmbDnum);
                    K[ECone.L].Con.Add(cmbKnum);
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, trfDnum + trfKnum);
                    A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, cmbDnum + cmbKnum);
                }
            }
            else
            {
                // Below the threshold the variable is handed to TransformFree with the same
                // counter, and no RA offset is written in this path.
                TransformFree(K, varPos, 1, A, T, ref AnumRow);
            }
        }

        /// <summary>
        /// Confines a regular variable between lowLmt and uppLmt with a two-column L block, in the
        /// same two layouts as TransformModule but with the bounds taken directly from the
        /// arguments. There is no threshold check, so equal bounds simply give a zero offset for
        /// the range width.
        /// </summary>
        public static void TransformBounds(Dictionary<ECone, Cone> K, bool replace, FENode nod, int varPos, double lowLmt, double uppLmt,
                                                                  Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
                                                                  Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
                                                                  ref int AnumRow, // pointer
                                                                  bool update = false)
        {
            // cmbDnum is the first free L column, one past the last recorded L block, or 0 for an
            // empty set.
            int cmbKnum = 2; // number of combined variables
            int cmbDnum = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;
            if (replace)
            {
                // With replace, row varPos of T takes unit weight on the first L column, and RT
                // holds −lowLmt as that row's offset. The A row y0 + y1 = uppLmt − lowLmt limits
                // the pair to the width of the range. For lowLmt = −1 and uppLmt = 3, RT gets 1
                // and the row offset is 4.
                T[ECone.L].Add(1.0, varPos, cmbDnum, 0.0, update: true);
                Vec.Add(RT, -lowLmt, varPos, 0.0, replace: true);
                A[ECone.L].Add(1.0, AnumRow, cmbDnum, 0.0);
                A[ECone.L].Add(1.0, AnumRow, cmbDnum + 1, 0.0);
                Vec.Add(RA, (uppLmt - lowLmt), AnumRow, 0.0, replace: true);
                // A single A row is used, so the counter moves by one.
                ++AnumRow;
                K[ECone.L].Pos.Add(cmbDnum);
                K[ECone.L].Con.Add(2);
                A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, cmbDnum + cmbKnum);
            }
            else
            {
                // Without replace, the variable gets a one-column F block and two A rows: −x + s0
                // = −lowLmt and x + s1 = uppLmt. Hence s0 = x − lowLmt and s1 = uppLmt − x measure
                // the distance to each bound; with lowLmt = −1, uppLmt = 3 and x = 2, s0 = 3 and
                // s1 = 1.
                int trfKnum = 1; // number of transform variables
                int trfDnum = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
                double[] r = new double[cmbKnum];
                double[,] trfEye = Dense.Diagonal(new double[cmbKnum, cmbKnum], 1.0);
                double[,] trfOne = Dense.Diagonal(new double[trfKnum, trfKnum], 1.0);
                double[,] oneTiln = new double[cmbKnum, 1];
                oneTiln[0, 0] = -1.0;
                oneTiln[1, 0] = 1.0;
                r[0] = -lowLmt;
                r[1] = uppLmt;
                T[ECone.F].Add(trfOne, varPos, trfDnum, 0.0, 1.0, transposed: false, update: false);
                A[ECone.F].Add(oneTiln, AnumRow, trfDnum, 0.0, 1.0);
                A[ECone.L].Add(trfEye, AnumRow, cmbDnum, 0.0, 1.0);
                // Unlike TransformModule, the two offsets come straight from the bounds rather
                // than being ones.
                Vec.Add(RA, r, AnumRow, 0.0, true, 1.0);
                AnumRow += cmbKnum;
                // Both blocks are recorded so later calls start after these columns.
                K[ECone.F].Pos.Add(trfDnum);
                K[ECone.F].Con.Add(trfKnum);
                K[ECone.L].Pos.Add(cmbDnum);
                K[ECone.L].Con.Add(cmbKnum);
                A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, trfDnum + trfKnum);
                A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, cmbDnum + cmbKnum);
            }
        }

        /// <summary>
        /// Updates the pore water pressure value for Elastic (circular) posyni cones.
        /// </summary>
        /// <param name="K">Dictionary containing the cone sets of the Conic model</param>
        /// <param name="nod">Node object of the Finite Element problem</param>
        /// <param name="yldPar">PWP value parameter</param>
        /// <param name="dofMat">DOF map</param>
        /// <param name="RA">Vector of equation constraint operator offsets</param>
        /// <param name="RT">Vector of regular variable operator offsets</param>
        /// <param name="AnumRow">Pointer for the row counter of the equation constraint operator</param>
        public static void UpdateEPWP(Dictionary<ECone, Cone> K, FENode nod, Dictionary<String, double> yldPar, Dictionary<EFEDof, int> dofMat,
                                                                               Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            // Without a "pᵗ" entry nothing is written, and existing offsets stay as they are.
            if (yldPar.ContainsKey("pᵗ"))
            {
                // The call passes replace as true, a single weight of −1 on S23EP and the node's
                // stress position; the R map and treatment dimensions are null, and dofMat is
                // passed through.
                Telmeza.Transform.Transforms.UpdatePlane(K, true, yldPar["pᵗ"], new Dictionary<EFEDof, double>() { { EFEDof.S23EP, -1.0 } }, RA, RT, null, ref AnumRow, nod.Str, null, dofMat);
            }
        }

        /// <summary>
        /// Updates the pore water pressure value for Semi-elliptic (polar) posyni cones.
        /// </summary>
        /// <param name="K">Dictionary containing the cone sets of the Conic model</param>
        /// <param name="nod">Node object of the Finite Element problem</param>
        /// <param name="yldPar">PWP value parameter</param>
        /// <param name="dofMat">DOF map</param>
        /// <param name="RA">Vector of equation constraint operator offsets</param>
        /// <param name="RT">Vector of regular variable operator offsets</param>
        /// <param name="AnumRow">Pointer for the row counter of the equation constraint operator</param>
        public static void UpdateSPWP(Dictionary<ECone, Cone> K, FENode nod, Dictionary<String, double> yldPar, Dictionary<EFEDof, int> dofMat,
                                                                               Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            // Without a "pᵗ" entry nothing is written.
            if (yldPar.ContainsKey("pᵗ"))
            {
                // This is the same call as in UpdateEPWP, except that the −1 weight sits on S23SP.
                Telmeza.Transform.Transforms.UpdatePlane(K, true, yldPar["pᵗ"], new Dictionary<EFEDof, double>() { { EFEDof.S23SP, -1.0 } }, RA, RT, null, ref AnumRow, nod.Str, null, dofMat);
            }
        }

        /// <summary>
        /// Updates the Second-order cone sets corresponding to the Mohr-Coulomb plasticity model.
        /// </summary>
        public static void UpdateMC(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, Dictionary<String, double> yldPar, Material mat,
                                                                                           Dictionary<int, double> RA, Dictionary<int, double> RT, int[,] dfm, ref int AnumRow)
        {
            // mi, the node's stress position, is passed to every builder below as stsPos.
            int mi = nod.Str;
            // One trtDim map is shared by all builders in this call, so entries set by an earlier
            // cone are visible to later ones; a new map per call keeps nodes apart.
            var trtDim = new Dictionary<ECone, int>(); // treatment dimension for normalized cones
            var Stt = prbSts;
            // Rlc is the per-material R map itself, not a copy, so clearing its Q entries drops
            // values left by a previous call before any cone is built.
            var Rlc = R[mat];
            Rlc[ECone.Q].Clear();
            var dofSig = FENode.MatDof[mat][EFEDofType.Sig];
            // new List copies the per-material DOF lists, so adding SigZZ or Hybr below affects
            // only this call.
            var trfSet = new List<EFEDof>(DofTrf[mat]);
            var conSet = new List<EFEDof>(DofCon[mat]);
            var cmpSet = new List<EFEDof>(DofCmp[mat]);
            var tlnSet = DirCos[mat];

            // For plane stress or plane strain, "SigZZ" or "σ1-σ3 guard" adds the out-of-plane
            // stress to the main cone's set. The guard also switches the main cone alone to Axsy;
            // the kᵗ and kᶜ cones still use prbSts.
            if ((prbSts == EDimensionality.PlSt) || (prbSts == EDimensionality.PlSn))
            {
                if (yldPar.ContainsKey("SigZZ") || yldPar.ContainsKey("σ1-σ3 guard"))
                {
                    trfSet.Add(EFEDof.SigZZ);
                }

                if (yldPar.ContainsKey("σ1-σ3 guard"))
                {
                    Stt = EDimensionality.Axsy;
                }
            }

            if (yldPar.ContainsKey("Hᶜ"))
            {
                // Hybr joins only the set used by the kᶜ cone.
                cmpSet.Add(EFEDof.Hybr);
            }

            // Exactly one main cone is built: "α" selects UpdateConeGT, otherwise "su" selects
            // UpdateConeMC with c = su and φ = 0. Failing both, "c" and "φ" are required, and a
            // missing key throws KeyNotFoundException.
            if (yldPar.ContainsKey("α"))
            {
                Transforms.UpdateConeGT(K, prbDim, replace, Stt, nod, yldPar["k"], yldPar["α"],
                                        RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSig, trfSet, dofOfs: null);
            }
            else if (yldPar.ContainsKey("su"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, Stt, nod, c: yldPar["su"], k: null, phi: 0.0,
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }
            else
            {
                Transforms.UpdateConeMC(K, prbDim, replace, Stt, nod, c: yldPar["c"], k: null, phi: yldPar["φ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }

            // The optional terms follow in a fixed order, each appending rows at the current
            // AnumRow, so reordering them changes the row layout.
            if (yldPar.ContainsKey("kᵗ"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: null, k: yldPar["kᵗ"], phi: yldPar["φᵗ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: conSet, dofOfs: null);
            }

            if (yldPar.ContainsKey("kᶜ"))
            {
                // The kᶜ cone reuses UpdateConeMC with both k and φ negated, on the set that may
                // include Hybr.
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: null, k: -yldPar["kᶜ"], phi: -yldPar["φᶜ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: cmpSet, dofOfs: null);
            }

            // Each "(F1)" or "(F2)" plane needs its own α and φ entries, and a missing kᵗ entry is
            // passed as NaN.
            if (yldPar.ContainsKey("c (F1)"))
            {
                Telmeza.Transform.Transforms.UpdatePlaneMC(K, prbDim, replace, nod, yldPar["α (F1)"], yldPar["c (F1)"], yldPar["φ (F1)"], yldPar.ContainsKey("kᵗ(F1)") ? yldPar["kᵗ(F1)"] : double.NaN,
                                                         RA, RT, Rlc, dfm, ref AnumRow, mi, trtDim, dofSig, conSet);
            }

            if (yldPar.ContainsKey("c (F2)"))
            {
                Telmeza.Transform.Transforms.UpdatePlaneMC(K, prbDim, replace, nod, yldPar["α (F2)"], yldPar["c (F2)"], yldPar["φ (F2)"], yldPar.ContainsKey("kᵗ(F2)") ? yldPar["kᵗ(F2)"] : double.NaN,
                                                         RA, RT, Rlc, dfm, ref AnumRow, mi, trtDim, dofSig, conSet);
            }

            if (yldPar.ContainsKey("kᵇ"))
            {
                // The "kᵇ" plane uses the material's DirCos list as its DOF weights.
                Telmeza.Transform.Transforms.UpdatePlane(K, replace, yldPar["kᵇ"], tlnSet, RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSig);
            }
        }
        /// <summary>
        /// Updates the Lorentz cone transforms according to the DruckerPrager model.
        /// </summary>
        public static void UpdateDP(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, Dictionary<String, double> yldPar, Material mat,
                                                                                           Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            // Set-up matches UpdateMC: a shared trtDim, cleared Q entries in the per-material R
            // map, and copied DOF lists.
            int mi = nod.Str;
            var trtDim = new Dictionary<ECone, int>(); // treatment dimension for normalized cones
            var Rlc = R[mat];
            Rlc[ECone.Q].Clear();
            var dofSig = FENode.MatDof[mat][EFEDofType.Sig];
            var trfSet = new List<EFEDof>(DofTrf[mat]);
            var conSet = new List<EFEDof>(DofCon[mat]);
            var cmpSet = new List<EFEDof>(DofCmp[mat]);
            var tlnSet = DirCos[mat];
            // Hybr is added only to the kᶜ set.
            if (yldPar.ContainsKey("Hᶜ"))
            {
                cmpSet.Add(EFEDof.Hybr);
            }

            // The main cone always needs "k" and "M" and passes k with kk null; the optional cones
            // below pass kk and leave k null.
            UpdateConeDP(K, prbDim, replace, prbSts, nod, k: yldPar["k"], kk: null, M: yldPar["M"],
                         RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);

            if (yldPar.ContainsKey("kᵗ"))
            {
                UpdateConeDP(K, prbDim, replace, prbSts, nod, k: null, kk: yldPar["kᵗ"], M: yldPar["Mᵗ"],
                             RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: conSet, dofOfs: null);
            }

            if (yldPar.ContainsKey("kᶜ"))
            {
                // The kᶜ cone reuses the same builder with both parameters sign-flipped.
                UpdateConeDP(K, prbDim, replace, prbSts, nod, k: null, kk: -yldPar["kᶜ"], M: -yldPar["Mᶜ"],
                             RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: cmpSet, dofOfs: null);
            }

            if (yldPar.ContainsKey("kᵇ"))
            {
                // The "kᵇ" plane takes its weights from the material's DirCos list.
                Transforms.UpdatePlane(K, replace, yldPar["kᵇ"], tlnSet, RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSts: dofSig);
            }
        }

        /// <summary>
        /// Updates the Hyperbolic-Lorentz cone transforms according to the Tresca model.
        /// </summary>
        public static void UpdateTS(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, Dictionary<String, double> yldPar, Material mat,
                                                                                           Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            int mi = nod.Str;
            var trtDim = new Dictionary<ECone, int>(); // treatment dimension for normalized cones
            var Stt = prbSts;
            var Rlc = R[mat];
            Rlc[ECone.Q].Clear();
            var dofSig = FENode.MatDof[mat][EFEDofType.Sig];
            var trfSet = new List<EFEDof>(DofTrf[mat]);
            var conSet = new List<EFEDof>(DofCon[mat]);

            // Plane-state handling is the same as in UpdateMC: SigZZ joins the main set, and the
            // guard switches only the main cone to Axsy.
            if ((prbSts == EDimensionality.PlSt) || (prbSts == EDimensionality.PlSn))
            {
                if (yldPar.ContainsKey("SigZZ") || yldPar.ContainsKey("σ1-σ3 guard"))
                {
                    trfSet.Add(EFEDof.SigZZ);
                }

                if (yldPar.ContainsKey("σ1-σ3 guard"))
                {
                    Stt = EDimensionality.Axsy;
                }
            }

            // Without "α", the main cone is UpdateConeMC with c = su and φ = 0, so "su" must be
            // present.
            if (yldPar.ContainsKey("α"))
            {
                Transforms.UpdateConeGT(K, prbDim, replace, Stt, nod, yldPar["k"], yldPar["α"],
                                         RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSig, trfSet, dofOfs: null);
            }
            else
            {
                Transforms.UpdateConeMC(K, prbDim, replace, Stt, nod, c: yldPar["su"], k: null, phi: 0.0,
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }

            // Only a kᵗ cone may follow here; there are no kᶜ or plane terms.
            if (yldPar.ContainsKey("kᵗ"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: null, k: yldPar["kᵗ"], phi: yldPar["φᵗ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: conSet, dofOfs: null);
            }
        }
        /// <summary>
        /// Updates the Hyperbolic-Lorentz cone transforms according to the modified Cam-clay model with either soil or foam plasticity.
        /// </summary>
        public static void UpdateAUS(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, Dictionary<String, double> yldPar, Material mat,
                                                                                           Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            int mi = nod.Str;
            var trtDim = new Dictionary<ECone, int>(); // treatment dimension for normalized cones
            var Rlc = R[mat];
            Rlc[ECone.Q].Clear();
            var dofSig = FENode.MatDof[mat][EFEDofType.Sig];
            var trfSet = new List<EFEDof>(DofTrf[mat]);
            var conSet = new List<EFEDof>(DofCon[mat]);
            // "α" takes precedence and "M" comes next; with neither key no main cone is built, and
            // only the optional kᵗ cone can follow.
            if (yldPar.ContainsKey("α"))
            {
                Transforms.UpdateConeGT(K, prbDim, replace, prbSts, nod, yldPar["k"], yldPar["α"],
                                        RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSig, trfSet, dofOfs: null);
            }
            else if (yldPar.ContainsKey("M"))
            {
                // Hybr is added to the main set before UpdateConeDP so the cone covers it. The
                // plane on Hybr, with weight 1 and value su, is built afterwards, so "Hᶜ" also
                // requires "su".
                if (yldPar.ContainsKey("Hᶜ"))
                {
                    trfSet.Add(EFEDof.Hybr);
                }
                Transforms.UpdateConeDP(K, prbDim, replace, prbSts, nod, k: yldPar["k"], kk: null, M: yldPar["M"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);

                if (yldPar.ContainsKey("Hᶜ"))
                {
                    Transforms.UpdatePlane(K, replace, yldPar["su"], new Dictionary<EFEDof, double>() { { EFEDof.Hybr, 1.0 } }, RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSig);
                }
            }

            if (yldPar.ContainsKey("kᵗ"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: null, k: yldPar["kᵗ"], phi: yldPar["φᵗ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: conSet, dofOfs: null);
            }
        }

        /// <summary>
        /// Updates the Hyperbolic-Lorentz and Second-order cone transforms according to the modified Cam-clay model with either soil or foam plasticity.
        /// </summary>
        public static void UpdateCC(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, Dictionary<String, double> yldPar, Material mat,
                                                                                           Dictionary<int, double> RA, Dictionary<int, double> RT, ref int AnumRow)
        {
            int mi = nod.Str;
            var trtDim = new Dictionary<ECone, int>(); // treatment dimension for normalized cones
            var Rlc = R[mat];
            // Both Q and R entries of the shared map are cleared, because the round-and-pointed
            // branch below writes R entries.
            Rlc[ECone.Q].Clear();
            Rlc[ECone.R].Clear();
            var dofSig = FENode.MatDof[mat][EFEDofType.Sig];
            var trfSet = new List<EFEDof>(DofTrf[mat]);
            var cmpSet = new List<EFEDof>(DofCmp[mat]);
            var conSet = new List<EFEDof>(DofCon[mat]);

            // The first key found among "MC", "DP" and "α" picks the main cone; only their
            // presence matters, not their values.
            if (yldPar.ContainsKey("MC"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: yldPar["c"], k: null, phi: yldPar["φ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }
            else if (yldPar.ContainsKey("DP"))
            {
                Transforms.UpdateConeDP(K, prbDim, replace, prbSts, nod, k: yldPar["k"], kk: null, M: yldPar["M"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }
            else if (yldPar.ContainsKey("α"))
            {
                Transforms.UpdateConeGT(K, prbDim, replace, prbSts, nod, yldPar["k"], yldPar["α"],
                                       RA, RT, Rlc, ref AnumRow, mi, trtDim, dofSts: dofSig, dofLst: trfSet, dofOfs: null);
            }
            else
            {
                // Round and Pointed cone
                double M = yldPar["M"];
                // M and a are read for every stress state, but only plane stress and plane strain
                // use them; other states go straight to the kᵗ check.
                double σu = yldPar["a"];
                if ((prbSts == EDimensionality.PlSt) || (prbSts == EDimensionality.PlSn))
                {
                    // With replace and M > 0, the three normal stresses get offset −a in R, and
                    // each R entry is copied into RT at mi plus its dofSig offset. The map was
                    // cleared above, so exactly these three entries are written; with M ≤ 0
                    // nothing is written.
                    if (replace)
                    {
                        if (M > 0)
                        {
                            Rlc[ECone.R][EFEDof.SigXX] = -σu;
                            Rlc[ECone.R][EFEDof.SigYY] = -σu;
                            Rlc[ECone.R][EFEDof.SigZZ] = -σu;
                            foreach (var dof in Rlc[ECone.R].Keys)
                            {
                                Vec.Add(RT, Rlc[ECone.R][dof], mi + dofSig[dof], 0.0, replace: true);
                            }
                        }
                    }
                    else
                    {
                        // Without replace, only the offsets of two rows are rewritten: r = M·a/2
                        // and s = −M·a, so M = 1.2 and a = 50 give 30 and −60. The counter then
                        // skips a block of six rows, the first two of which carry these offsets.
                        Vec.Add(RA, 0.5 * M * σu, AnumRow, 0.0, replace: true); // r equality
                        Vec.Add(RA, -M * σu, AnumRow + 1, 0.0, replace: true); // s equality
                        AnumRow += 6;
                    }

                    // These treatment dimensions are set before the optional DP cone, so that call
                    // sees them in trtDim.
                    trtDim[ECone.F] = 1; // F
                    trtDim[ECone.Q] = 1; // Q Constraint

                    if (yldPar.ContainsKey("k"))
                    {
                        // The optional cone passes "N" as its M parameter and works on the cmpSet
                        // list.
                        Transforms.UpdateConeDP(K, prbDim, replace, prbSts, nod, k: yldPar["k"], kk: null, M: yldPar["N"],
                                                 RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: cmpSet, dofOfs: null);
                    }
                }
            }

            // This check runs for every branch and stress state.
            if (yldPar.ContainsKey("kᵗ"))
            {
                Transforms.UpdateConeMC(K, prbDim, replace, prbSts, nod, c: null, k: yldPar["kᵗ"], phi: yldPar["φᵗ"],
                                        RA: RA, RT: RT, RRef: Rlc, AnumRow: ref AnumRow, stsPos: mi, posRef: trtDim, dofSts: dofSig, dofLst: conSet, dofOfs: null);
            }
        }
    }
}
