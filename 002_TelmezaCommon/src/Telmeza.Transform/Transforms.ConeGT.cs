/*
 * Appends the rows and column blocks that tie one node's stress components to conic variables, for
 * 2D states (plane strain, plane stress, axisymmetric) or for 3D, using the parameters k and
 * alpha. Coefficients go into the per-cone sparse lists in A with right sides in RA, while T and
 * RT map the node's stress rows (stsPos plus the offset in dofSts) onto those cone columns. New
 * column blocks start after the last block recorded in K for their cone, and each Q or S block is
 * also recorded in the per-node lists NodCon and NodPos. The first call, detected by an empty
 * posRef, stores reference column positions and negated coefficients in posRef, DRef, RRef and
 * IRef. Later calls read these back to link their own blocks to that reference, so the first call
 * for a problem must run before the others.
 */
namespace Telmeza.Transform {
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Telmeza.Conic;
    using Telmeza.Fem;
    using Synevan.Data;
    using Synevan.Numeric;

    public static partial class Transforms {
        #region TransformConeGT
        /// <summary>
        /// AnumRow is moved past every row written to A, so the caller gets the next free row back.
        /// dofLst must hold Txx, Tyy and Txy in 2D, Tzz as well when replace is false, and all six
        /// stress components in 3D, because those entries are indexed without a check. dofSts must
        /// hold every dof that is looked up, and nod must already be a key of NodCon and NodPos.
        /// </summary>
        public static void TransformConeGT(Dictionary<ECone, Cone> K, int prbDim,
            bool replace, EDimensionality prbSts, FENode nod, double k, double alpha,
            Dictionary<ECone, CoordList> A, Dictionary<int, double> RA,
            Dictionary<ECone, CoordList> T, Dictionary<int, double> RT,
            Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef,
            Dictionary<ECone, Dictionary<EFEDof, double>> RRef,
            Dictionary<ECone, Dictionary<EFEDof, double>> IRef,
            ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts,
            List<EFEDof> dofLst, Dictionary<EFEDof, double> dofOfs = null) {
            // Only the first call fills posRef, so an empty posRef marks that call. Later calls
            // find it set and write linking rows instead of T entries.
            bool FirstCall = posRef.Count == 0;
            // Per-dof coefficient maps: each key is an offset into a cone block and each value is
            // the weight of that dof's stress there. Dc is used only for the third 2D block.
            var Dl = new Dictionary<EFEDof, Dictionary<int, double>>();
            var Dq = new Dictionary<EFEDof, Dictionary<int, double>>();
            var Dc = new Dictionary<EFEDof, Dictionary<int, double>>();
            var RRl = new Dictionary<EFEDof, double>();
            var RRq = new Dictionary<EFEDof, double>();
            // Number of stress dofs of the node; it is the width of the per-dof F block in the
            // non-replace branches.
            int recBlkDim = dofSts.Count;
            // conBlk* is the size of the block being added and posBlk* is its first column.
            int conBlkDimQ = 0, conBlkDimF = 0, posBlkDimQ = 0, posBlkDimF = 0;

            switch (prbSts) {
                case EDimensionality.PlaneStrain:
                case EDimensionality.PlaneStress:
                case EDimensionality.Axisymmetric:
                    #region configure 2D
                    double mu2 = 2.0 * k;
                    double alpha2 = 2.0 + alpha;
                    double twoalpha1 = 1.0 + 2.0 * alpha;
                    // Clamped to at least 1e-32 because it is used as a divisor for Dc. With alpha
                    // = 1 or above, it becomes 1e-32 instead of zero or a negative number.
                    double oneminalpha = Math.Max(1e-32, 1.0 - alpha);
                    if (replace) {
                        conBlkDimQ = 3;
                        // The next free Q column is the start plus the size of the last Q block.
                        // For example, Pos [0, 3] and Con [3, 3] give 6, and with no blocks yet
                        // the result is 0.
                        posBlkDimQ = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        conBlkDimF = 1;
                        posBlkDimF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;

                        // qP keeps the first Q block's start, because posBlkDimQ moves on to the
                        // second and third blocks while the tie rows still point back here.
                        int qP = posBlkDimQ;
                        foreach (EFEDof dof in dofLst) {
                            Dl[dof] = new Dictionary<int, double>();
                            Dq[dof] = new Dictionary<int, double>();
                            Dc[dof] = new Dictionary<int, double>();
                        }

                        // The F block grows by one column for each of Tzz and Bzx that is present.
                        // With both, dCol = 1, bCol = 2 and conBlkDimF = 3. With only Bzx, bCol =
                        // 1. Column 0 stays shared by Txx and Tyy.
                        int dCol = 0; if (dofLst.Contains(EFEDof.Tzz)) { dCol = conBlkDimF++; Dl[EFEDof.Tzz][dCol] = 1.0; }
                        int bCol = 0; if (dofLst.Contains(EFEDof.Bzx)) { bCol = conBlkDimF++; Dl[EFEDof.Bzx][bCol] = 1.0; }

                        // Txx and Tyy both map to F column 0 with weight 0.5, so that column
                        // carries their mean.
                        Dl[EFEDof.Txx][0] = +0.5;
                        Dl[EFEDof.Tyy][0] = +0.5;

                        // Q columns 1 and 2 carry half of Txx - Tyy and half of Txy. Column 0 gets
                        // no stress and is set by the row written below.
                        Dq[EFEDof.Txx][1] = +0.5;
                        Dq[EFEDof.Tyy][1] = -0.5;
                        Dq[EFEDof.Txy][2] = +0.5;
                        // Each offset enters RRq negated, so an offset of 2 on Txx leaves RRq[Txx]
                        // = -2.
                        if (dofOfs != null) {
                            foreach (var dof in dofOfs.Keys) {
                                RRq[dof] = RRq.ContainsKey(dof) ? RRq[dof] - dofOfs[dof] : -dofOfs[dof];
                            }
                        }

                        // First Q block row: Q column 0, plus alpha/(2+alpha) of F column 0, minus
                        // 2alpha/(2+alpha) of the Tzz column and 2/(2+alpha) of the Bzx column.
                        // Without Bzx, the constant 2k/(2+alpha) goes to the right side instead.
                        // With alpha = 1 these values are 1/3, -2/3, -2/3 and 2k/3.
                        A[ECone.Q].Add(1.0, AnumRow, qP + 0, 0.0, false);

                        A[ECone.F].Add(alpha / alpha2, AnumRow, posBlkDimF + 0, 0.0, false);
                        if (dofLst.Contains(EFEDof.Tzz)) { A[ECone.F].Add(-2.0 * alpha / alpha2, AnumRow, posBlkDimF + dCol, 0.0, false); }
                        if (dofLst.Contains(EFEDof.Bzx)) { A[ECone.F].Add(-2.0 / alpha2, AnumRow, posBlkDimF + bCol, 0.0, false); }
                        else { Vec.Add(RA, mu2 / alpha2, AnumRow, 0.0, true); }
                        AnumRow++;

                        // On the first call, the node's stress rows in T are expressed through the
                        // new F and Q columns. The negated coefficients are kept in DRef, but only
                        // for cones the caller has already added to DRef.
                        if (FirstCall) {
                            foreach (var dof in Dl.Keys.Where(dof => dof != EFEDof.Bzx)) {
                                T[ECone.F].Add(Dl[dof], stsPos + dofSts[dof], posBlkDimF, 1e-16, 1, 1.0, true);
                                if (DRef.ContainsKey(ECone.F)) {
                                    DRef[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int i in Dl[dof].Keys) { DRef[ECone.F][dof][i] = -Dl[dof][i]; }
                                }
                            }
                            foreach (var dof in Dq.Keys) {
                                T[ECone.Q].Add(Dq[dof], stsPos + dofSts[dof], posBlkDimQ, 1e-16, 1, 1.0, true);
                                if (DRef.ContainsKey(ECone.Q)) {
                                    DRef[ECone.Q][dof] = new Dictionary<int, double>();
                                    foreach (int i in Dq[dof].Keys) { DRef[ECone.Q][dof][i] = -Dq[dof][i]; }
                                }
                            }
                            // Offsets go to the node's stress rows in RT and are kept in RRef[Q]
                            // for use by later calls.
                            foreach (var dof in RRq.Keys) {
                                Vec.Add(RT, RRq[dof], stsPos + dofSts[dof], 0.0, true);
                            }
                            RRef[ECone.Q] = RRq;
                        }
                        else {
                            // Later calls write one row per dof other than Bzx. Each row holds the
                            // stress rebuilt from this call's F and Q blocks plus the negated
                            // reference coefficients at the posRef columns, with the negated
                            // stored offsets on the right. This ties the stress components to
                            // those of the first call.
                            foreach (var dof in dofLst.Where(dof => dof != EFEDof.Bzx)) {
                                if (Dl.ContainsKey(dof)) { A[ECone.F].Add(Dl[dof], AnumRow, posBlkDimF, 1e-16, 1, 1.0, false); }
                                if (Dq.ContainsKey(dof)) { A[ECone.Q].Add(Dq[dof], AnumRow, posBlkDimQ, 1e-16, 1, 1.0, false); }
                                foreach (var cone in DRef.Keys) { if (DRef[cone].ContainsKey(dof)) { A[cone].Add(DRef[cone][dof], AnumRow, posRef[cone], 1e-16, 1, 1.0, false); } }
                                foreach (var cone in RRef.Keys) { if (RRef[cone].ContainsKey(dof)) { Vec.Add(RA, -RRef[cone][dof], AnumRow, 0.0, false); } }
                                AnumRow++;
                            }
                        }
                        // Bzx is mapped into T on every call, not only the first. It never enters
                        // DRef or the linking rows.
                        if (dofLst.Contains(EFEDof.Bzx)) {
                            T[ECone.F].Add(Dl[EFEDof.Bzx], stsPos + dofSts[EFEDof.Bzx], posBlkDimF, 1e-16, 1, 1.0, true);
                        }

                        if (FirstCall) {
                            // Reference positions are taken from the first call's blocks, and
                            // later calls point back to these columns.
                            posRef[ECone.F] = posBlkDimF;
                            posRef[ECone.Q] = posBlkDimQ;
                        }

                        // Registers the first Q block and widens A[Q] so its column count covers
                        // the block.
                        K[ECone.Q].Pos.Add(qP);
                        K[ECone.Q].Con.Add(conBlkDimQ);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posBlkDimQ + conBlkDimQ);

                        // The per-cone lists under nod are created when first needed. The
                        // dictionary for nod itself must already exist.
                        if (!NodCon[nod].ContainsKey(ECone.Q)) { NodCon[nod][ECone.Q] = new List<int>(); }
                        if (!NodPos[nod].ContainsKey(ECone.Q)) { NodPos[nod][ECone.Q] = new List<int>(); }
                        NodCon[nod][ECone.Q].Add(conBlkDimQ);
                        NodPos[nod][ECone.Q].Add(posBlkDimQ);

                        // The second Q block follows right after the first, e.g. qP = 6 gives 9.
                        posBlkDimQ = K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last();
                        A[ECone.Q].Add(1.0, AnumRow, posBlkDimQ, 0.0, false);

                        // Second block row, built the same way as the first with 1+2alpha as
                        // divisor. With alpha = 1 the values are 1/3, -2/3, -2/3 and right side
                        // 2k/3.
                        A[ECone.F].Add((1) / twoalpha1, AnumRow, posBlkDimF + 0, 0.0, false);
                        if (dofLst.Contains(EFEDof.Tzz)) { A[ECone.F].Add(-2.0 / twoalpha1, AnumRow, posBlkDimF + dCol, 0.0, false); }
                        if (dofLst.Contains(EFEDof.Bzx)) { A[ECone.F].Add(-2.0 / twoalpha1, AnumRow, posBlkDimF + bCol, 0.0, false); }
                        else { Vec.Add(RA, mu2 / twoalpha1, AnumRow, 0.0, true); }
                        AnumRow++;

                        // One row per dof other than Tzz and Bzx, weighing the first block's Dq
                        // entries by +1 and the second block's by -1. This makes components 1 and
                        // 2 of the two Q blocks equal. Every such dof uses up a row even when its
                        // Dq map is empty, and the Txx and Tyy rows state the same equation with
                        // opposite signs.
                        foreach (var dof in dofLst.Where(dof => dof != EFEDof.Tzz && dof != EFEDof.Bzx)) {
                            if (Dq.ContainsKey(dof)) { A[ECone.Q].Add(Dq[dof], AnumRow, qP, 1e-16, 1, 1.0, false); A[ECone.Q].Add(Dq[dof], AnumRow, posBlkDimQ, 1e-16, 1, -1.0, false); }
                            AnumRow++;
                        }

                        // Registers the second Q block; the third block is registered after the
                        // branch.
                        K[ECone.Q].Pos.Add(posBlkDimQ);
                        K[ECone.Q].Con.Add(conBlkDimQ);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posBlkDimQ + conBlkDimQ);
                        NodCon[nod][ECone.Q].Add(conBlkDimQ);
                        NodPos[nod][ECone.Q].Add(posBlkDimQ);

                        posBlkDimQ = K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last();
                        // Dc is Dq divided by oneminalpha, so the rows below make the third
                        // block's components 1 and 2 equal to (1 - alpha) times the first block's.
                        // With alpha = 0.5, Dc[Txx][1] = 1.0 against Dq[Txx][1] = 0.5.
                        Dc[EFEDof.Txx][1] = 0.5 / oneminalpha;
                        Dc[EFEDof.Tyy][1] = -0.5 / oneminalpha;
                        Dc[EFEDof.Txy][2] = 0.5 / oneminalpha;

                        A[ECone.Q].Add(1.0, AnumRow, posBlkDimQ, 0.0, false);

                        // Third block row: -(1+alpha) on F column 0, +2(1+alpha) on the Tzz column
                        // and -2 on the Bzx column. Without Bzx, 2k goes to the right side.
                        A[ECone.F].Add(-(1 + alpha), AnumRow, posBlkDimF + 0, 0.0, false);
                        if (dofLst.Contains(EFEDof.Tzz)) { A[ECone.F].Add(+((2) * (1 + alpha)), AnumRow, posBlkDimF + dCol, 0.0, false); }
                        if (dofLst.Contains(EFEDof.Bzx)) { A[ECone.F].Add(-((2) * 1.0), AnumRow, posBlkDimF + bCol, 0.0, false); }
                        else { Vec.Add(RA, mu2, AnumRow, 0.0, true); }
                        AnumRow++;

                        // Same tie pattern as above, with the third block weighted by Dc instead
                        // of Dq.
                        foreach (var dof in dofLst.Where(dof => dof != EFEDof.Tzz && dof != EFEDof.Bzx)) {
                            if (Dq.ContainsKey(dof)) {
                                A[ECone.Q].Add(Dq[dof], AnumRow, qP, 1e-16, 1, +1.0, false);
                                A[ECone.Q].Add(Dc[dof], AnumRow, posBlkDimQ, 1e-16, 1, -1.0, false);
                            }
                            AnumRow++;
                        }
                    }
                    else {
                        #region itemized setup of the constraints
                        // Without replace, the F block holds one column per stress dof at
                        // posBlkDimF + dofSts[dof]. It is created only on the first call.
                        conBlkDimQ = 3;
                        posBlkDimQ = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        if (FirstCall) { conBlkDimF = recBlkDim; }
                        // Later calls add no F columns. The offset 0 keeps posBlkDimF on the start
                        // of the last recorded F block, so they reuse the first call's per-dof
                        // columns.
                        posBlkDimF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + (FirstCall ? K[ECone.F].Con.Last() : 0) : 0;

                        #region first ice cream cone inequality (c-10) expressed as c-1, c-2 in C
                        var RR = new Dictionary<EFEDof, double>();
                        // A vector of ones as long as the Q block, written into the block by each
                        // inequality.
                        var e = Vec.Init(new double[conBlkDimQ], 1.0);

                        // Unit weights map each stress row onto its own F column.
                        foreach (var dof in dofLst) { RRl[dof] = 1.0; }
                        foreach (var dof in dofLst) { Dl[dof] = new Dictionary<int, double>(); }

                        // Weights keyed 0, 1 and 2 for the three entries of the first Q block,
                        // applied to each dof's own F column.
                        Dl[EFEDof.Txx][0] = +alpha / alpha2;
                        Dl[EFEDof.Tyy][0] = +alpha / alpha2;
                        Dl[EFEDof.Tzz][0] = -2.0 * alpha / alpha2;
                        Dl[EFEDof.Txx][1] = -1.0;
                        Dl[EFEDof.Tyy][1] = +1.0;
                        Dl[EFEDof.Txy][2] = -2.0;
                        if (dofOfs != null) {
                            foreach (var dof in dofOfs.Keys) { RR[dof] = RR.ContainsKey(dof) ? RR[dof] - dofOfs[dof] : -dofOfs[dof]; }
                        }

                        if (dofLst.Contains(EFEDof.Bzx)) {
                            // With Bzx present, its column carries the constant term. Without it,
                            // 2k/(2+alpha) goes to RA.
                            Dl[EFEDof.Bzx][0] = -2.0 / alpha2;
                        }
                        else { Vec.Add(RA, mu2 / alpha2, AnumRow, 0.0, true); }

                        foreach (var dof in Dl.Keys) {
                            A[ECone.F].Add(Dl[dof], AnumRow, posBlkDimF + dofSts[dof], 1e-16, -1, 1.0, false);
                        }
                        A[ECone.Q].Add(e, AnumRow, posBlkDimQ, 0.0, 0, false);

                        // On the first call, T maps each stress row one to one onto its F column,
                        // IRef[F] keeps the negated unit weights if the caller created that entry,
                        // and the offsets go to RT and RRef[F].
                        if (FirstCall) {
                            foreach (var dof in RRl.Keys.Where(dof => dof != EFEDof.Bzx)) { T[ECone.F].Add(RRl[dof], stsPos + dofSts[dof], posBlkDimF + dofSts[dof], 1e-16, true); }
                            foreach (var dof in RRl.Keys) {
                                if (IRef.ContainsKey(ECone.F)) { IRef[ECone.F][dof] = -RRl[dof]; }
                            }
                            foreach (var dof in RR.Keys) {
                                Vec.Add(RT, RR[dof], stsPos + dofSts[dof], 0.0, true);
                            }
                            RRef[ECone.F] = RR;
                        }

                        // As in the replace branch, Bzx is mapped into T on every call.
                        if (dofLst.Contains(EFEDof.Bzx)) {
                            T[ECone.F].Add(RRl[EFEDof.Bzx], stsPos + dofSts[EFEDof.Bzx], posBlkDimF + dofSts[EFEDof.Bzx], 1e-16, true);
                        }
                        // Each Q block uses conBlkDimQ = 3 rows of A.
                        AnumRow += conBlkDimQ;


                        if (FirstCall) {
                            posRef[ECone.F] = posBlkDimF;
                            posRef[ECone.Q] = posBlkDimQ;
                        }
                        K[ECone.Q].Pos.Add(posBlkDimQ);
                        K[ECone.Q].Con.Add(conBlkDimQ);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posBlkDimQ + conBlkDimQ);
                        if (!NodCon[nod].ContainsKey(ECone.Q)) { NodCon[nod][ECone.Q] = new List<int>(); }
                        if (!NodPos[nod].ContainsKey(ECone.Q)) { NodPos[nod][ECone.Q] = new List<int>(); }
                        NodCon[nod][ECone.Q].Add(conBlkDimQ);
                        NodPos[nod][ECone.Q].Add(posBlkDimQ);
                        #endregion
                        #endregion

                        #region second ice cream cone inequality (c-11) expressed as c-3, c-4 in C
                        conBlkDimQ = 3;
                        posBlkDimQ = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;

                        // Only key 0 is rewritten here. Keys 1 and 2 keep the -1, +1 and -2
                        // weights from the first inequality because Dl is not cleared, so both
                        // blocks share those components. The Bzx entry is rewritten only when Bzx
                        // is present.
                        Dl[EFEDof.Txx][0] = +1.0 / twoalpha1;
                        Dl[EFEDof.Tyy][0] = +1.0 / twoalpha1;
                        Dl[EFEDof.Tzz][0] = -2.0 / twoalpha1;
                        if (dofLst.Contains(EFEDof.Bzx)) {
                            Dl[EFEDof.Bzx][0] = -2.0 / twoalpha1;
                        }
                        else { Vec.Add(RA, mu2 / twoalpha1, AnumRow, 0.0, true); }

                        foreach (var dof in Dl.Keys) {
                            A[ECone.F].Add(Dl[dof], AnumRow, posBlkDimF + dofSts[dof], 1e-16, -1, 1.0, false);
                        }
                        A[ECone.Q].Add(e, AnumRow, posBlkDimQ, 0.0, 0, false);
                        AnumRow += conBlkDimQ;

                        K[ECone.Q].Pos.Add(posBlkDimQ);
                        K[ECone.Q].Con.Add(conBlkDimQ);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posBlkDimQ + conBlkDimQ);
                        if (!NodCon[nod].ContainsKey(ECone.Q)) { NodCon[nod][ECone.Q] = new List<int>(); }
                        if (!NodPos[nod].ContainsKey(ECone.Q)) { NodPos[nod][ECone.Q] = new List<int>(); }
                        NodCon[nod][ECone.Q].Add(conBlkDimQ);
                        NodPos[nod][ECone.Q].Add(posBlkDimQ);
                        #endregion

                        #region third ice cream cone inequality (c-12) expressed as c-5, c-6, c-7, c-8, c-9 in C
                        conBlkDimQ = 3;
                        posBlkDimQ = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;

                        // The third inequality rewrites keys 0, 1 and 2 and scales the difference
                        // terms by oneminalpha. With alpha = 0.5 the values are -1.5, -1.5, +3.0,
                        // -0.5, +0.5 and -1.0.
                        Dl[EFEDof.Txx][0] = -(1 + alpha);
                        Dl[EFEDof.Tyy][0] = -(1 + alpha);
                        Dl[EFEDof.Tzz][0] = +2.0 * (1 + alpha);
                        Dl[EFEDof.Txx][1] = -1.0 * oneminalpha;
                        Dl[EFEDof.Tyy][1] = +1.0 * oneminalpha;
                        Dl[EFEDof.Txy][2] = -2.0 * oneminalpha;

                        if (dofLst.Contains(EFEDof.Bzx)) {
                            Dl[EFEDof.Bzx][0] = -2.0;
                        }
                        else { Vec.Add(RA, mu2, AnumRow, 0.0, true); }

                        foreach (var dof in Dl.Keys) {
                            A[ECone.F].Add(Dl[dof], AnumRow, posBlkDimF + dofSts[dof], 1e-16, -1, 1.0, false);
                        }
                        A[ECone.Q].Add(e, AnumRow, posBlkDimQ, 0.0, 0, false);
                        AnumRow += conBlkDimQ;
                        #endregion
                    }

                    // now finalize the restricted space and return
                    K[ECone.F].Con.Add(conBlkDimF);
                    // The F block is appended even when its size is 0, as on later non-replace
                    // calls. The third Q block is registered only here, not inside the branches.
                    K[ECone.F].Pos.Add(posBlkDimF);
                    K[ECone.Q].Pos.Add(posBlkDimQ);
                    K[ECone.Q].Con.Add(conBlkDimQ);
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posBlkDimF + conBlkDimF);
                    A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, posBlkDimQ + conBlkDimQ);
                    NodCon[nod][ECone.Q].Add(conBlkDimQ);
                    NodPos[nod][ECone.Q].Add(posBlkDimQ);
                    break;
                #endregion
                case EDimensionality.D3:
                    #region configure 3D
                    // Da maps stress dofs onto S block columns, and RRa holds constant terms for
                    // the normal components.
                    var Da = new Dictionary<EFEDof, Dictionary<int, double>>();
                    var RRa = new Dictionary<EFEDof, double>();
                    recBlkDim = dofSts.Count;
                    // Each of the two back-to-back S blocks is as wide as the number of stress
                    // dofs. For example, 6 dofs and a next free S column of 18 give blocks at 18
                    // and 24.
                    conBlkDimQ = recBlkDim;
                    posBlkDimQ = K[ECone.S].Pos.Count > 0 ? K[ECone.S].Pos.Last() + K[ECone.S].Con.Last() : 0;
                    var posBlkDimS1 = posBlkDimQ + conBlkDimQ;
                    // The F block is one column with replace; without it, it has recBlkDim columns
                    // on the first call and none on later calls. The non-replace branch below adds
                    // one more column in both cases.
                    conBlkDimF = replace ? 1 : FirstCall ? recBlkDim : 0;
                    posBlkDimF = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
                    if (FirstCall) {
                        posRef[ECone.F] = posBlkDimF;
                        posRef[ECone.S] = posBlkDimQ;
                    }
                    // With alpha = 0.25, denominator = 1.5 and oneminalpha_denominator = 0.5.
                    double denominator = 1.0 + 2.0 * alpha;
                    double oneminalpha_denominator = (1.0 - alpha) / denominator;
                    // norm reduction
                    if (replace) {
                        foreach (var dof in dofLst) { Dl[dof] = new Dictionary<int, double>(); Da[dof] = new Dictionary<int, double>(); }
                        // The six stress components map one to one onto S columns 0 to 5, so
                        // dofLst must contain all six.
                        Da[EFEDof.Txx][0] = 1.0;
                        Da[EFEDof.Tyy][1] = 1.0;
                        Da[EFEDof.Tzz][2] = 1.0;
                        Da[EFEDof.Txy][3] = 1.0;
                        Da[EFEDof.Tyz][4] = 1.0;
                        Da[EFEDof.Tzx][5] = 1.0;

                        // The normal components map onto F column 0 with weight -1.
                        Dl[EFEDof.Txx][0] = -1.0;
                        Dl[EFEDof.Tyy][0] = -1.0;
                        Dl[EFEDof.Tzz][0] = -1.0;

                        RRa[EFEDof.Txx] = k / denominator;
                        RRa[EFEDof.Tyy] = k / denominator;
                        RRa[EFEDof.Tzz] = k / denominator;

                        // One row per dof, writing the identity into both S blocks. Normal
                        // components also get -(1 - oneminalpha_denominator) on F column 0,
                        // k/denominator on the right, -alpha/denominator on reference S columns 0
                        // to 2 and 3alpha/denominator on the reference F column.
                        foreach (var dof in Da.Keys) {
                            A[ECone.S].Add(Da[dof], AnumRow, posBlkDimQ, 1e-16, 1, 1.0, true);
                            A[ECone.S].Add(Da[dof], AnumRow, posBlkDimS1, 1e-16, 1, 1.0, true);
                            if (RRa.ContainsKey(dof)) {
                                foreach (int i in Dl[dof].Keys) { A[ECone.F].Add(Dl[dof][i] * (1.0 - oneminalpha_denominator), AnumRow, posBlkDimF + i, 1e-16, true); }
                                Vec.Add(RA, RRa[dof], AnumRow, 0.0, true);
                                // On the first call, posRef[S] equals this call's first S block,
                                // so these entries fall inside it.
                                A[ECone.S].Add(-alpha / denominator, AnumRow, posRef[ECone.S] + 0, 1e-16, true);
                                A[ECone.S].Add(-alpha / denominator, AnumRow, posRef[ECone.S] + 1, 1e-16, true);
                                A[ECone.S].Add(-alpha / denominator, AnumRow, posRef[ECone.S] + 2, 1e-16, true);
                                A[ECone.F].Add(3.0 * alpha / denominator, AnumRow, posRef[ECone.F], 1e-16, true);
                            }
                            AnumRow++;
                        }

                        // As in 2D, the first call writes T and the negated DRef copies, while
                        // later calls write one linking row per dof against the reference columns.
                        if (FirstCall) {
                            foreach (var dof in Dl.Keys) {
                                foreach (int i in Dl[dof].Keys) { T[ECone.F].Add(Dl[dof][i], stsPos + dofSts[dof], posBlkDimF + i, 1e-16, true); }
                                if (DRef.ContainsKey(ECone.F)) {
                                    DRef[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int i in Dl[dof].Keys) { DRef[ECone.F][dof][i] = -Dl[dof][i]; }
                                }
                            }
                            foreach (var dof in Da.Keys) {
                                foreach (int i in Da[dof].Keys) { T[ECone.S].Add(Da[dof][i], stsPos + dofSts[dof], posBlkDimQ + i, 1e-16, true); }
                                if (DRef.ContainsKey(ECone.S)) {
                                    DRef[ECone.S][dof] = new Dictionary<int, double>();
                                    foreach (int i in Da[dof].Keys) { DRef[ECone.S][dof][i] = -Da[dof][i]; }
                                }
                            }
                        }
                        else {
                            foreach (var dof in dofLst) {
                                if (Dl.ContainsKey(dof)) { A[ECone.F].Add(Dl[dof], AnumRow, posBlkDimF, 1e-16, 1, 1.0, false); }
                                if (Da.ContainsKey(dof)) { A[ECone.S].Add(Da[dof], AnumRow, posBlkDimQ, 1e-16, 1, 1.0, false); }
                                foreach (var cone in DRef.Keys) { if (DRef[cone].ContainsKey(dof)) { A[cone].Add(DRef[cone][dof], AnumRow, posRef[cone], 1e-16, 1, 1.0, false); } }
                                AnumRow++;
                            }
                        }
                    }
                    // no norm reduction
                    else {
                        var e = Vec.Init(new double[conBlkDimQ], 1.0);
                        foreach (var dof in dofLst) { RRl[dof] = 1.0; }
                        foreach (var dof in dofLst) { Dl[dof] = new Dictionary<int, double>(); }
                        // The extra F column sits at index conBlkDimF: after the recBlkDim per-dof
                        // columns on the first call, and at 0 on later calls. The increment
                        // therefore gives F blocks of recBlkDim+1 and 1 columns.
                        Dl[EFEDof.Txx][conBlkDimF] = 1.0;
                        Dl[EFEDof.Tyy][conBlkDimF] = 1.0;
                        Dl[EFEDof.Tzz][conBlkDimF] = 1.0;
                        conBlkDimF++;

                        RRa[EFEDof.Txx] = k / denominator;
                        RRa[EFEDof.Tyy] = k / denominator;
                        RRa[EFEDof.Tzz] = k / denominator;

                        // Rows of the first S block at AnumRow + dofSts: -1 on the dof's reference
                        // F column, and -1 on the extra column for normal components.
                        foreach (var i in RRl.Keys) {
                            A[ECone.F].Add(-RRl[i], AnumRow + dofSts[i], posRef[ECone.F] + dofSts[i], 1e-16, true);
                        }
                        foreach (var dof in Dl.Keys) {
                            foreach (int i in Dl[dof].Keys) { A[ECone.F].Add(-Dl[dof][i], AnumRow + dofSts[dof], posBlkDimF + i, 1e-16, false); }
                        }
                        A[ECone.S].Add(e, AnumRow, posBlkDimQ, 0.0, 0, false);
                        AnumRow += conBlkDimQ;

                        // Rows of the second S block: +1 on the reference column,
                        // oneminalpha_denominator on the extra column for normal components, and
                        // k/denominator on the right for those rows.
                        foreach (var i in RRl.Keys) {
                            A[ECone.F].Add(RRl[i], AnumRow + dofSts[i], posRef[ECone.F] + dofSts[i], 1e-16, true);
                        }
                        foreach (var dof in Dl.Keys) {
                            foreach (int i in Dl[dof].Keys) { A[ECone.F].Add(oneminalpha_denominator * Dl[dof][i], AnumRow + dofSts[dof], posBlkDimF + i, 1e-16, false); }
                        }
                        A[ECone.S].Add(e, AnumRow, posBlkDimS1, 0.0, 0, false);
                        foreach (var dof in RRa.Keys) {
                            Vec.Add(RA, RRa[dof], AnumRow + dofSts[dof], 0.0, true);
                        }

                        // Three rows from nrow, one per RRa key, get -alpha/denominator on
                        // reference F columns 0 to 2. AnumRow is then set to nrow + conBlkDimQ to
                        // skip the rest of the second block.
                        var nrow = AnumRow;
                        foreach (var dof in RRa.Keys) {
                            A[ECone.F].Add(-alpha / denominator, AnumRow, posRef[ECone.F] + 0, 1e-16, true);
                            A[ECone.F].Add(-alpha / denominator, AnumRow, posRef[ECone.F] + 1, 1e-16, true);
                            A[ECone.F].Add(-alpha / denominator, AnumRow, posRef[ECone.F] + 2, 1e-16, true);
                            AnumRow++;
                        }
                        AnumRow = nrow + conBlkDimQ;

                        // The first call maps each stress row onto its own F column and keeps
                        // negated weights in IRef when the caller created that entry.
                        if (FirstCall) {
                            foreach (var i in RRl.Keys) { T[ECone.F].Add(RRl[i], stsPos + dofSts[i], posBlkDimF + dofSts[i], 1e-16, true); }
                            foreach (var i in RRl.Keys) {
                                if (IRef.ContainsKey(ECone.F)) { IRef[ECone.F][i] = -RRl[i]; }
                            }
                        }
                    }
                    if (conBlkDimF > 0) {
                        K[ECone.F].Con.Add(conBlkDimF);
                        K[ECone.F].Pos.Add(posBlkDimF);
                    }
                    // Both S blocks are registered. NodCon gets a single entry of twice the width
                    // starting at the first block, whereas the 2D branch records each Q block
                    // separately.
                    K[ECone.S].Pos.Add(posBlkDimQ);
                    K[ECone.S].Con.Add(conBlkDimQ);
                    K[ECone.S].Pos.Add(posBlkDimS1);
                    K[ECone.S].Con.Add(conBlkDimQ);
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posBlkDimF + conBlkDimF);
                    A[ECone.S].NumCol = Math.Max(A[ECone.S].NumCol, posBlkDimS1 + conBlkDimQ);
                    if (!NodCon[nod].ContainsKey(ECone.S)) { NodCon[nod][ECone.S] = new List<int>(); }
                    if (!NodPos[nod].ContainsKey(ECone.S)) { NodPos[nod][ECone.S] = new List<int>(); }
                    NodCon[nod][ECone.S].Add(2 * conBlkDimQ);
                    NodPos[nod][ECone.S].Add(posBlkDimQ);
                    break;
                #endregion
            }

        }
        #endregion
    }
}
