/*
 * Converts a material's yield parameters at one finite-element node into conic-program data: cone
 * blocks in K, constraint rows in A with right-hand sides in RA, and maps from node stress
 * variables to cone variables in T with constant offsets in RT. TransformCC and TransformHMC each
 * first empty the per-material dictionaries D, R and I. Each then picks a branch from the keys
 * present in yldPar and either hands off to TransformConeMC, TransformConeDP, TransformConeGT,
 * TransformFree or TransformPlane, or builds a fixed-size ECone.R or ECone.Q block itself. Every
 * new block starts where the last registered block in K ends. AnumRow is advanced past each row
 * written, so a later builder writes below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Telmeza.Fem;
using Telmeza.Conic;
using Synevan.Data;

namespace Telmeza.Transform
{
    public static partial class Transforms
    {
        /// <summary>
        /// Checks yldPar keys in a fixed order: "Rigid", "MC", "DP", "α", and otherwise builds the
        /// M/a block with an optional "k" cone. The "kᵗ" tension cut is added after any of these
        /// except "Rigid", which returns early.
        /// </summary>
        public static void TransformCC(Dictionary<ECone, Cone> K, int prbDim, bool replace,  EDimensionality prbSts, FENode nod,
            Dictionary<string, double> yldPar, Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, ref int AnumRow)
        {
            // Every T and RT entry for this node goes to the global index str plus the dof's local
            // offset taken from fedoflist.
            int str = nod.Str;
            // Holds, per cone, the column where this node's block starts, and is passed on to the
            // later builders.
            Dictionary<ECone, int> rownum = new Dictionary<ECone, int>();

            var Did = D[mat];
            foreach (ECone cone in Did.Keys) Did[cone].Clear();
            var Ridict = R[mat];
            foreach (ECone cone in Ridict.Keys) Ridict[cone].Clear();
            var Iidix = I[mat];
            foreach (ECone cone in Iidix.Keys) Iidix[cone].Clear();

            // Maps each transformed dof of the material to its local offset. Its Count is the
            // number of free columns reserved per node when replace is false.
            var fedoflist = FENode.MatDof[mat][EFEDofType.Trn];
            // The three dof lists are copied, so later removals leave the shared DofTrf, DofCmp
            // and DofCon lists unchanged.
            List<EFEDof> doflistT = new List<EFEDof>(DofTrf[mat]);
            List<EFEDof> doflistC = new List<EFEDof>(DofCmp[mat]);
            List<EFEDof> doflistK = new List<EFEDof>(DofCon[mat]);

            //--------- 1. Specialised cones-----------
            if (yldPar.ContainsKey("Rigid"))
            {
                // The list is rebuilt from every dof in fedoflist, minus P. Its count is what
                // TransformFree receives, and the return skips the tension cut.
                doflistT = new List<EFEDof>(fedoflist.Keys);
                if (doflistT.Contains(EFEDof.P))
                {
                    doflistT.Remove(EFEDof.P);
                }
                TransformFree(K, nod.Str, doflistT.Count, A, T, ref AnumRow);
                return;
            }
            else if (yldPar.ContainsKey("MC")) TransformConeMC(K, prbDim, replace, prbSts, nod, yldPar["c"], null, yldPar["φ"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
            else if (yldPar.ContainsKey("DP")) TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k"], null, yldPar["M"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
            else if (yldPar.ContainsKey("α")) TransformConeGT(K, prbDim, replace, prbSts, nod, yldPar["k"], yldPar["α"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
            else 
            {
                //--------- 2. Von Mises + ² (biaxial, beam or link) and v. Mises--------

                // Reada all parameters
                double M = yldPar["M"];
                // Worked example for the non-replace rows: with M = 2 and a = 10, RA gets 0.5·2·10
                // = 10 on the first row and −20 on the second.
                double σu = yldPar["a"];

                // Initialise dictionaries
                Dictionary<EFEDof, Dictionary<int, double>> cd = new Dictionary<EFEDof, Dictionary<int, double>>();
                Dictionary<EFEDof, Dictionary<int, double>> td = new Dictionary<EFEDof, Dictionary<int, double>>();
                Dictionary<EFEDof, double> rd = new Dictionary<EFEDof, double>();
                // Stays null unless the non-replace branch below runs.
                double[] rc = null;
                Dictionary<EFEDof, double> id = new Dictionary<EFEDof, double>();

                //--------- 2A. biaxial $\sigma_{11} = - \sigma_{22}$ or beam $\sigma_{11} = \sigma_{22}, | \sigma_{12} | = - \sigma_{11}$--------
                // or link $| \sigma_{ij} | = - \sigma_{11}$
                if (prbSts == EDimensionality.B || prbSts == EDimensionality.Q || prbSts == EDimensionality.L)
                {
                    // The ECone.R block for this node has six entries, indexed 0 to 5 in td and
                    // cd.
                    int rows = 6;
                    // First free ECone.R column: the end (Pos + Con) of the last registered block,
                    // or 0 if there is none. For example, last Pos 12 and Con 6 give 18.
                    int separationR = (K[ECone.R].Pos.Count > 0) ? K[ECone.R].Pos.Last() + K[ECone.R].Con.Last() : 0;
                    // With replace, this node gets no free-variable columns. Otherwise it gets one
                    // per dof.
                    int separationNum = (replace) ? 0 : fedoflist.Count;
                    int separationF = (K[ECone.F].Pos.Count > 0) ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;

                    // The replace branch writes stresses straight into T in terms of cone
                    // variables and adds no rows to A, so AnumRow is unchanged.
                    if (replace)
                    {
                        // Add keys for each dof
                        foreach (EFEDof dof in fedoflist.Keys)
                        {
                            // cd gets a key for each dof but no coefficients in this branch.
                            td[dof] = new Dictionary<int, double>();
                            cd[dof] = new Dictionary<int, double>();
                        }

                        // Set the dictionaries
                        if (M > 0)
                        {
                            // Only runs for positive M. If M ≤ 0, T, RT and D get nothing, yet the
                            // six-entry ECone.R block is still registered below. For M = 4, Mt2 =
                            // 0.5 and Mt1 = 0.25.
                            double Mt2 = 2.0 / M;
                            double Mt1 = 1.0 / M;
                            double s2d2 = 0.4714045207910317; // sqrt(2)/3
                            double d2 = 0.5773502691896257;

                            // Entry 0 gives the three normal stresses −2/M each, and T gets +2/M
                            // there plus 1/M in entry 1.
                            td[EFEDof.Sig11][0] = -Mt2;
                            td[EFEDof.Sig22][0] = -Mt2;
                            td[EFEDof.Sig33][0] = -Mt2;
                            td[EFEDof.T][0] = Mt2;
                            td[EFEDof.T][1] = Mt1;

                            // Entries 2 to 4 each pair two normal stresses with equal and opposite
                            // coefficients.
                            td[EFEDof.Sig11][2] = s2d2; td[EFEDof.Sig22][2] = -s2d2;
                            td[EFEDof.Sig11][3] = -s2d2; td[EFEDof.Sig33][3] = s2d2;
                            td[EFEDof.Sig22][4] = s2d2; td[EFEDof.Sig33][4] = -s2d2;
                            td[EFEDof.Sig12][5] = d2;

                            // Each normal stress gets the constant offset −σu through RT.
                            rd[EFEDof.Sig11] = -σu;
                            rd[EFEDof.Sig22] = -σu;
                            rd[EFEDof.Sig33] = -σu;
                            // Coefficients go to row str + offset, with cone columns counted from
                            // separationR.
                            foreach (EFEDof dof in td.Keys) T[ECone.R].Add(td[dof], str + fedoflist[dof], separationR);
                            foreach (EFEDof dof in cd.Keys) T[ECone.F].Add(cd[dof], str + fedoflist[dof], separationF);
                            foreach (EFEDof dof in rd.Keys) RT.Add(rd[dof], str + fedoflist[dof]);
                            // D keeps the negated td coefficients of every dof except T, under
                            // ECone.R.
                            foreach (EFEDof dof in td.Keys)
                            {
                                if (dof != EFEDof.T)
                                {
                                    Did[ECone.R][dof] = new Dictionary<int, double>();
                                    foreach (int key in td[dof].Keys) Did[ECone.R][dof][key] = -td[dof][key];
                                }
                            }
                            // Stores rd itself, so R[mat] shares this dictionary.
                            Ridict[ECone.R] = rd;
                        }
                    }
                    else
                    {
                        // The non-replace branch adds six equality rows at AnumRow, linking this
                        // node's free ECone.F columns to its ECone.R columns.
                        double dd = M / 6.0;
                        double id2 = M / 3.0;
                        double s2d4 = 0.7071067811865476; //sqrt(2)/2
                        double s3d2 = 1.7320508075688772; //sqrt(3)

                        // W1 is left out of both cd and id, so it gets no identity map and no
                        // constraint coefficient.
                        foreach (EFEDof dof in fedoflist.Keys)
                            if (dof != EFEDof.W1) cd[dof] = new Dictionary<int, double>();

                        // Set dictionaries with data
                        rc = Vec.Init(new double[rows], 1);
                        foreach (EFEDof dof in fedoflist.Keys)
                            if (dof != EFEDof.W1) id[dof] = 1;

                        // Row 0 puts M/6 on each normal stress. For M = 3 that is 0.5 each.
                        cd[EFEDof.Sig11][0] = dd;
                        cd[EFEDof.Sig22][0] = dd;
                        cd[EFEDof.Sig33][0] = dd;

                        // Row 1 puts −M/3 on each normal stress and −M on T. For M = 3 that is −1
                        // each and −3.
                        cd[EFEDof.Sig11][1] = -id2;
                        cd[EFEDof.Sig22][1] = -id2;
                        cd[EFEDof.Sig33][1] = -id2;
                        cd[EFEDof.T][1] = -M;

                        // Rows 2 to 4 pair two normal stresses with ±s2d4, and row 5 puts −s3d2 on
                        // Sig12.
                        cd[EFEDof.Sig11][2] = -s2d4;
                        cd[EFEDof.Sig22][2] = s2d4;

                        cd[EFEDof.Sig11][3] = s2d4;
                        cd[EFEDof.Sig33][3] = -s2d4;

                        cd[EFEDof.Sig22][4] = -s2d4;
                        cd[EFEDof.Sig33][4] = s2d4;

                        cd[EFEDof.Sig12][5] = -s3d2;

                        // Add into the decision variables
                        foreach (EFEDof dof in id.Keys)
                            T[ECone.F].Add(id[dof], str + fedoflist[dof], separationF + fedoflist[dof]);

                        //Add into the constraint matrices Ax + b = z    
                        foreach (EFEDof dof in cd.Keys)
                            A[ECone.F].Add(cd[dof], AnumRow, separationF + fedoflist[dof], 1e-16, -1, 1.0, false);

                        // The six ECone.R columns enter the same six rows as the ECone.F
                        // coefficients above.
                        A[ECone.R].Add(rc, AnumRow, separationR, 0.0, 0, false);

                        // Only the first two rows get a nonzero right-hand side.
                        RA.Add(0.5 * M * σu, AnumRow);
                        RA.Add(-M * σu, AnumRow + 1);
                        // Moves past the six rows just written, so the next builder starts below
                        // them.
                        AnumRow += rows;

                        // Set the decision dictionary, not including EFEDof.T
                        foreach (EFEDof dof in cd.Keys)
                            if (dof != EFEDof.T) Iidix[ECone.F][dof] = -id[dof];
                    }

                    // The ECone.F block is registered only when it has columns, which here means
                    // only when replace is false.
                    if (separationNum > 0)
                    {
                        K[ECone.F].Con.Add(separationNum);
                        K[ECone.F].Pos.Add(separationF);
                    }
                    // The ECone.R block is always registered with six entries, whichever branch
                    // ran.
                    K[ECone.R].Pos.Add(separationR);
                    K[ECone.R].Con.Add(rows);

                    // NumCol only grows, so a block placed earlier keeps its width.
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, separationF + separationNum);
                    A[ECone.R].NumCol = Math.Max(A[ECone.R].NumCol, separationR + rows);

                    // NodCon and NodPos keep the size and start of each cone block per node. Lists
                    // are created on first use.
                    if (!NodCon[nod].ContainsKey(ECone.R)) NodCon[nod][ECone.R] = new List<int> { };
                    if (!NodPos[nod].ContainsKey(ECone.R)) NodPos[nod][ECone.R] = new List<int> { };

                    NodCon[nod][ECone.R].Add(rows); NodPos[nod][ECone.R].Add(separationR);

                    // Lets the builders called later in this method see where this node's blocks
                    // begin.
                    rownum[ECone.F] = separationF;
                    rownum[ECone.R] = separationR;
                }

                //--------- 2B. v. Mises--------  
                if (yldPar.ContainsKey("k"))
                {
                    // With "k" present, a DP cone is added using "N" and the compressive dof list,
                    // even when the dimensionality skipped section 2A.
                    TransformConeDP(K, prbDim, replace, prbSts, nod, yldPar["k"], null, yldPar["N"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistC);
                }
            }

            //----------3. Tension cut--------
            if (yldPar.ContainsKey("kᵗ"))
            {
                // Always passes EDimensionality.B, whatever prbSts is, and uses the DofCon dof
                // list.
                TransformConeMC(K, prbDim, replace, EDimensionality.B, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistK);
            }
        }

        /// <summary>
        /// Same layout as TransformCC, with ECone.Q in place of ECone.R. The "MC" key selects a
        /// specialised cone. Otherwise only dimensionalities B, Q and L build a block, and any
        /// other value adds nothing before the tension cut.
        /// </summary>
        public static void TransformHMC(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod,
            Dictionary<string, double> yldPar, Material mat, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, int[,] dfm, ref int AnumRow)
        {
            int str = nod.Str;
            Dictionary<ECone, int> rownum = new Dictionary<ECone, int>();

            var Did = D[mat];
            foreach (ECone cone in Did.Keys) Did[cone].Clear();
            var Ridict = R[mat];
            foreach (ECone cone in Ridict.Keys) Ridict[cone].Clear();
            var Iidix = I[mat];
            foreach (ECone cone in Iidix.Keys) Iidix[cone].Clear();

            var fedoflist = FENode.MatDof[mat][EFEDofType.Trn];
            List<EFEDof> doflistT = new List<EFEDof>(DofTrf[mat]);
            List<EFEDof> doflistK = new List<EFEDof>(DofCon[mat]);
            List<EFEDof> doflistC = new List<EFEDof>(DofCmp[mat]);
            // Direction cosines per dof for this material, used only by the capping plane.
            Dictionary<EFEDof, double> doflistD = DirCos[mat];

            //----------1. Specialised cones-----------         
            if (yldPar.ContainsKey("MC"))
            {
                // Sig33 is dropped from the local copy unless "SigZZ" is given.
                if (!yldPar.ContainsKey("SigZZ")) doflistT.Remove(EFEDof.Sig33);

                // Checks in order: "α" for the GT cone, then "su" for an MC cone with angle 0,
                // then "c" and "φ".
                if (yldPar.ContainsKey("α")) TransformConeGT(K, prbDim, replace, prbSts, nod, yldPar["k"], yldPar["α"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
                else if (yldPar.ContainsKey("su")) TransformConeMC(K, prbDim, replace, prbSts, nod, yldPar["su"], null, 0, A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
                else TransformConeMC(K, prbDim, replace, prbSts, nod, yldPar["c"], null, yldPar["φ"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistT);
            }
            else
                //--------- 2. Hill and Hill+MisesE--------
                switch (prbSts)
                {
                    case EDimensionality.B: case EDimensionality.Q: case EDimensionality.L:
                        double H11 = yldPar["n*"], factorμ = yldPar["μ factor"], p = yldPar["n*p*"];
                        // Five cone entries per node. separationR is the end of the last ECone.Q
                        // block, or 0.
                        int rows = 5, separationR = (K[ECone.Q].Pos.Count > 0) ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        // With replace, one column is reserved only when |H11| < 0.01. Otherwise
                        // one column per dof is reserved.
                        int separationNum = (replace) ? ((Math.Abs(H11) < 0.01) ? 1 : 0) : fedoflist.Count;
                        int separationF = (K[ECone.F].Pos.Count > 0) ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;

                        Dictionary<EFEDof, Dictionary<int, double>> td = new Dictionary<EFEDof, Dictionary<int, double>>();
                        Dictionary<EFEDof, Dictionary<int, double>> cd = new Dictionary<EFEDof, Dictionary<int, double>>();
                        Dictionary<EFEDof, double> rd = new Dictionary<EFEDof, double>();
                        Dictionary<EFEDof, double> id = new Dictionary<EFEDof, double>();

                        if (replace)
                        {
                            int m = 0;
                            // m takes the old value, then the count grows by one. For |H11| ≥
                            // 0.01, m = 0 and the count becomes 1. For |H11| < 0.01, m = 1 and the
                            // count becomes 2. So with replace, ECone.F is always registered.
                            m = separationNum++;

                            // Add keys for dof
                            foreach (EFEDof dof in fedoflist.Keys) { cd[dof] = new Dictionary<int, double>(); td[dof] = new Dictionary<int, double>(); }

                            // N maps to free column m with coefficient 1 in both sub-branches.
                            cd[EFEDof.N][m] = 1;
                            double s3d4 = 0.8164965809277260;  //sqrt(2/3)
                            double d3 = 0.5773502691896257;

                            // The 0.01 threshold keeps −1/H11 bounded. For example, H11 = 2 gives
                            // c11 = −0.5, cd = 0.5·factorμ and rd = 0.5·p.
                            if (Math.Abs(H11) > 0.01)
                            {
                                double c11 = -1.0 / H11;
                                double s2d3 = 0.4714045207910317;

                                td[EFEDof.Sig11][0] = c11;
                                td[EFEDof.Sig22][0] = c11;
                                td[EFEDof.Sig33][0] = c11;

                                td[EFEDof.Sig11][1] = s2d3;
                                td[EFEDof.Sig11][2] = -s2d3;

                                td[EFEDof.Sig22][2] = s2d3;
                                td[EFEDof.Sig22][3] = -s2d3;

                                td[EFEDof.Sig33][3] = s2d3;
                                td[EFEDof.Sig33][1] = -s2d3;

                                td[EFEDof.Sig12][4] = d3;

                                cd[EFEDof.Sig11][m] = -c11 * factorμ;
                                cd[EFEDof.Sig22][m] = -c11 * factorμ;
                                cd[EFEDof.Sig33][m] = -c11 * factorμ;

                                rd[EFEDof.Sig11] = -c11 * p;
                                rd[EFEDof.Sig22] = -c11 * p;
                                rd[EFEDof.Sig33] = -c11 * p;
                            }
                            else
                            {
                                // For small H11, the normal stresses map to free column 0. One
                                // explicit row is added: 1 on the first ECone.Q column, H11 on
                                // column separationF, −factorμ on column separationF + m, and −p
                                // on the right.
                                cd[EFEDof.Sig11][0] = 1; cd[EFEDof.Sig22][0] = 1; cd[EFEDof.Sig33][0] = 1;

                                td[EFEDof.Sig11][1] = s3d4;
                                td[EFEDof.Sig22][2] = s3d4;
                                td[EFEDof.Sig33][3] = s3d4;
                                td[EFEDof.Sig12][4] = d3;

                                A[ECone.Q].Add(1.0, AnumRow, separationR, 0.0, false);
                                A[ECone.F].Add(H11, AnumRow, separationF, 0.0, false);
                                A[ECone.F].Add(-factorμ, AnumRow, separationF + m, 0.0, false);
                                RA.Add(-p, AnumRow);

                                // Counts the single row written above. The other replace branch
                                // writes no row to A.
                                AnumRow++;
                            }

                            foreach (EFEDof dof in cd.Keys) T[ECone.F].Add(cd[dof], str + fedoflist[dof], separationF);
                            foreach (EFEDof dof in td.Keys) T[ECone.Q].Add(td[dof], str + fedoflist[dof], separationR);
                            foreach (EFEDof dof in rd.Keys) RT.Add(rd[dof], str + fedoflist[dof]);
                            // Stores rd itself, so R[mat] shares this dictionary.
                            Ridict[ECone.Q] = rd;
                            // D keeps negated coefficients for ECone.F and ECone.Q, skipping N.
                            foreach (EFEDof dof in cd.Keys)
                            {
                                if (dof != EFEDof.N)
                                {
                                    Did[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int key in cd[dof].Keys) Did[ECone.F][dof][key] = -cd[dof][key];
                                }
                            }
                            foreach (EFEDof dof in td.Keys)
                            {
                                if (dof != EFEDof.N)
                                {
                                    Did[ECone.Q][dof] = new Dictionary<int, double>();
                                    foreach (int key in td[dof].Keys) Did[ECone.Q][dof][key] = -td[dof][key];
                                }
                            }
                        }
                        else
                        {
                            // For example, H11 = 3 gives c3 = 1 on each normal stress in row 0.
                            double c3 = H11 / 3.0;
                            double s2d2 = 0.7071067811865476;
                            double s3d2 = 1.7320508075688772;

                            // Set dictionary
                            double[] rc = Vec.Init(new double[rows], 1);
                            foreach (EFEDof dof in fedoflist.Keys)
                                if (dof != EFEDof.W1) id[dof] = 1;
                            foreach (EFEDof dof in fedoflist.Keys)
                                if (dof != EFEDof.W1) cd[dof] = new Dictionary<int, double>();

                            cd[EFEDof.Sig11][0] = c3;
                            cd[EFEDof.Sig22][0] = c3;
                            cd[EFEDof.Sig33][0] = c3;

                            cd[EFEDof.Sig11][1] = -s2d2;
                            cd[EFEDof.Sig22][1] = s2d2;

                            cd[EFEDof.Sig22][2] = -s2d2;
                            cd[EFEDof.Sig33][2] = s2d2;

                            cd[EFEDof.Sig11][3] = s2d2;
                            cd[EFEDof.Sig33][3] = -s2d2;

                            cd[EFEDof.Sig12][4] = -s3d2;

                            // N joins row 0 with −factorμ. Only row 0 gets a right-hand side, −p.
                            cd[EFEDof.N][0] = -factorμ;

                            RA.Add(-p, AnumRow);

                            // Add into the constraints matrices Ax + b = z                      
                            foreach (EFEDof dof in cd.Keys)
                                A[ECone.F].Add(cd[dof], AnumRow, separationF + fedoflist[dof], 1e-16, -1, 1.0, false);
                            // The five ECone.Q columns enter the same five rows.
                            A[ECone.Q].Add(rc, AnumRow, separationR, 0.0, 0, false);

                            foreach (EFEDof dof in id.Keys)
                                T[ECone.F].Add(id[dof], str + fedoflist[dof], separationF + fedoflist[dof]);

                            // Moves past the five rows just written.
                            AnumRow += rows;

                            // Add into the decision variables
                            foreach (EFEDof dof in cd.Keys)
                                if (dof != EFEDof.N) Iidix[ECone.F][dof] = -id[dof];

                        }

                        // Registered only when columns were reserved. This is always true with
                        // replace, and otherwise holds whenever fedoflist is non-empty.
                        if (separationNum > 0)
                        {
                            K[ECone.F].Con.Add(separationNum);
                            K[ECone.F].Pos.Add(separationF);
                        }
                        K[ECone.Q].Pos.Add(separationR);
                        K[ECone.Q].Con.Add(rows);

                        A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, separationF + separationNum);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, separationR + rows);

                        if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int> { };
                        if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int> { };

                        NodCon[nod][ECone.Q].Add(rows); NodPos[nod][ECone.Q].Add(separationR);

                        // Lets the Mohr-Coulomb and capping-plane builders below see where this
                        // node's blocks begin.
                        rownum[ECone.F] = separationF; rownum[ECone.Q] = separationR;

                        //--------- 2B. Mohr-Coulomb--------                   
                        if (yldPar.ContainsKey("c"))
                        {
                            // With "c" present, an MC cone is added using the compressive dof
                            // list.
                            TransformConeMC(K, prbDim, replace, prbSts, nod, yldPar["c"], null, yldPar["φ"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistC);
                        }
                        if (yldPar.ContainsKey("kᵇ"))
                        {
                            //--------- 2C. Capping plane--------  
                            TransformPlane(K, replace, nod, yldPar["kᵇ"], doflistD, A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist);
                        }
                        // Cases other than B, Q and L fall out of the switch without adding
                        // anything.
                        break;
                }

            //----------3. Tension cut--------
            if (yldPar.ContainsKey("kᵗ"))
            {
                // Unlike TransformCC, passes prbSts through unchanged. It runs after the "MC"
                // branch as well.
                TransformConeMC(K, prbDim, replace, prbSts, nod, null, yldPar["kᵗ"], yldPar["φᵗ"], A, RA, T, RT, Did, Ridict, Iidix, ref AnumRow, str, rownum, fedoflist, doflistK);
            }
        }
    }
}
