/*
 * Solves the conic problem held in the inherited A, b, c and K with the MOSEK solver and copies
 * the solution back into x, y and s. Solve splits A's columns at the semidefinite start. The first
 * part becomes ordinary variables with per-cone bounds, quadratic and rotated quadratic cones, and
 * fixed equality rows; the rest becomes semidefinite matrix variables tied to rows through sparse
 * symmetric matrices. msgclass collects MOSEK's log lines, which are printed only when a MOSEK
 * exception occurs. myCallback prints one line per iteration and can stop the solver early, and
 * the final solution status sets p.ErrKod.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;

using mosek;
using Synevan.Numeric;
using Synevan.Localize;
using Synevan.Data;
using Telmeza.Extensions;

namespace Telmeza.Conic
{
    #region ------ mosek ------
    /// <summary>
    /// Receives MOSEK stream output and forwards each message to the given delegate; when the
    /// delegate is null, messages are dropped.
    /// </summary>
    class msgclass : mosek.Stream
    {
        Action<string> _log;

        public msgclass(Action<string> log) : base()
        {
            _log = log;
        }
        public override void streamCB(string msg)
        {
            if (_log != null) _log(msg);
        }
    }

    class myCallback : DataCallback
    {
        /// <summary>
        /// Starts at -1 so that the first iteration MOSEK reports counts as new.
        /// </summary>
        private int oldItr = -1;
        /// <summary>
        /// The old objectives start at the extreme doubles, so the first objective change is huge
        /// and is not counted as an idle iteration.
        /// </summary>
        private double objDOld = double.MinValue;
        private double objPOld = double.MaxValue;
        /// <summary>
        /// Number of consecutive iterations in which neither objective moved beyond the relative
        /// threshold used in Converged.
        /// </summary>
        private int numIdl;
        private double solTime;
        private double maxtime;
        private IAnalysisProgress progress;
        private IAnalysisProgress plot;
        SOCPpar par;

        public myCallback(double maxtime_, IAnalysisProgress _progress, IAnalysisProgress _plot, SOCPpar _par)
        {
            maxtime = maxtime_;
            progress = _progress;
            plot = _plot;
            par = _par;
        }

        /// <summary>
        /// A nonzero return asks MOSEK to stop the optimization; zero lets it continue.
        /// </summary>
        public override int callback(callbackcode caller,
                                     double[] douinf,
                                     int[] intinf,
                                     long[] lintinf)
        {
            switch (caller)
            {
                case callbackcode.begin_conic:
                    // progress is used here without a null check; Solve installs this callback
                    // only when progress is given.
                    progress.WriteLine(EProgressPage.Plot, "");
                    progress.WriteLine(EProgressPage.Plot, new string('-', 72));
                    progress.WriteLine(EProgressPage.Plot, "Itr   Pfeas     Dfeas     Status       Pobj          Dobj           Time ");
                    progress.WriteLine(EProgressPage.Plot, new string('-', 72));
                    if (plot != null)
                    {
                        // The plot's horizontal range runs from 0 to the iteration limit, which is
                        // also the base for the SolverProgress percentage.
                        plot.InitializeProgressPlot(Resources.Anl.Plt_AnalysisPlot, 0, par.MaxItr);
                        plot.AddProgressPlotLine(Resources.Anl.Plt_AnalysisPlot, "objP", "#00FF00");
                        plot.AddProgressPlotLine(Resources.Anl.Plt_AnalysisPlot, "objD", "#FF0000");
                    }
                    break;
                case callbackcode.conic:
                    // A termination request from the progress object stops the solver at the next
                    // conic callback.
                    if (progress != null && progress.MustTerminate) return 1;
                    int iter = intinf[16];
                    // Only the first call for each iteration number prints, plots and tests for
                    // convergence.
                    if (iter != oldItr)
                    {
                        oldItr = iter;
                        double feasP = douinf[12]; // primal feasibility
                        double feasD = douinf[07]; // dual feasibility
                        double objP = douinf[13]; // primal objective
                        double objD = douinf[08]; // dual objective
                        double objI = douinf[10]; // optimality status
                        solTime = douinf[14]; // optimizer time
                        progress.WriteLine(EProgressPage.Plot, string.Format(CultureInfo.InvariantCulture,
                            "{0,3:G}{1,10:0.000E+00}{2,10:0.000E+00}{3,11:0.000E+00}{4,14:0.000000E+00}{5,14:0.000000E+00}{6,10:F2}",
                            iter, feasP, feasD, objI, objP, objD, solTime));
                        if (plot != null)
                        {
                            // Percentage of the iteration limit, e.g. iteration 30 with MaxItr 200
                            // gives 15.0.
                            var per = iter / (double)par.MaxItr * 100.0;
                            plot.UpdateProgressPlot(Resources.Anl.Plt_AnalysisPlot, "objP", iter, objP);
                            plot.UpdateProgressPlot(Resources.Anl.Plt_AnalysisPlot, "objD", iter, objD);
                            plot.SolverProgress = per;
                        }
                        // The test compares against the previous iteration's objectives, so the
                        // stored values are updated only after it.
                        if (Converged(feasP, feasD, objP, objD)) return 1;
                        objPOld = objP;
                        objDOld = objD;
                    }
                    break;
                case callbackcode.end_conic:
                    if (progress != null)
                        progress.WriteLine(EProgressPage.Plot, new string('-', 72));
                    break;
            }
            // Applies to every callback code: stops once the last recorded optimizer time reaches
            // maxtime or the last iteration number reaches MaxItr.
            if (solTime >= maxtime || oldItr >= par.MaxItr) return 1;
            return 0;
        }

        /// <summary>
        /// Stops in two cases. After MaxIdl consecutive idle iterations it stops and leaves ErrKod
        /// unchanged. When both feasibilities are within tolerance and both objectives match their
        /// previous values to FigTol digits, it stops and sets ErrKod to 0.
        /// </summary>
        internal bool Converged(double feasP, double feasD, double objP, double objD)
        {
            // An objective has moved if its change exceeds 1e-6 of its magnitude, with 1e-16 as
            // the floor; for objP = 100 the change must exceed 1e-4.
            bool objNumeric = Math.Abs(objP - objPOld) > Math.Max(1e-16, 1e-6 * Math.Abs(objP)) ||
                              Math.Abs(objD - objDOld) > Math.Max(1e-16, 1e-6 * Math.Abs(objD));
            numIdl = !objNumeric ? ++this.numIdl : 0;
            if (numIdl >= par.MaxIdl)
                return true;
            if (feasP > par.EpsP || feasD > par.EpsD)
                return false;
            // Digits of agreement = round(|log10(|change| / max(1e-8, min(|new|, |old|)))|); 100
            // against 100.0001 gives log10(1e-6) = -6, so 6 digits.
            int dgtP = (int)Math.Round(Math.Abs(Math.Log10(Math.Abs((objP - objPOld) / Math.Max(1.0e-8, Math.Min(Math.Abs(objP), Math.Abs(objPOld)))))));
            int dgtD = (int)Math.Round(Math.Abs(Math.Log10(Math.Abs((objD - objDOld) / Math.Max(1.0e-8, Math.Min(Math.Abs(objD), Math.Abs(objDOld)))))));
            if (Math.Min(dgtP, dgtD) < par.FigTol)
                return false;
            // Only this path marks the run as converged; the idle-limit exit returns true and
            // keeps the ErrKod that Solve set.
            par.ErrKod = 0;
            return true;
        }
    }
    #endregion ------ mosek ------

    public class Mosek8 : SOCP
    {
        #region ------ MosekSolve - MOSEK SOLVE ------
        /// <summary> MosekSolve: solves (linear) SOCP problem by MOSEK solver
        /// <param name="progress">progress output</param>
        /// <param name="plot">progress plot</param>
        /// <returns>false if the solver raised an exception, otherwise true</returns> </summary>
        public bool Solve(IAnalysisProgress progress = null, IAnalysisProgress plot = null)
        {
            // With no cone layout or an empty one, solving goes to SolveNoCone.
            if (K == null || K.Count() == 0)
                return SolveNoCone(true);

            // mosek log
            List<string> moseklog = new List<string>();


            bool solved = true;
            Stopwatch stopwatch = Stopwatch.StartNew();

            // Columns before the semidefinite start become ordinary MOSEK variables; columns from
            // that start to the end belong to semidefinite cones and are handled as matrix
            // variables.
            Sparse SDF2mosek = A.SubMatrix(0, -1, 0, K[ECone.S].Str);
            Sparse B2mosek = A.SubMatrix(0, -1, K[ECone.S].Str, A.NumCol);


            // Passed as the unused bound value with the free and lower-bound keys below; MOSEK
            // ignores bound values that the key does not use.
            double inf = 0;

            stopwatch.Stop();
            progress?.WriteLine(EProgressPage.Plot, String.Format("MOSEK SUBMATRIX TIME = {0,9:mm\\.ss\\.ff}", stopwatch.Elapsed), EProgressIcon.None);
            stopwatch.Reset();
            stopwatch.Start();
            try
            {
                using (mosek.Env environment = new mosek.Env())
                {
                    using (mosek.Task task = new mosek.Task(environment, 0, 0))
                    {
                        task.set_Stream(mosek.streamtype.log, new msgclass((string msg) => moseklog.Add(msg)));
                        // ErrKod starts at 3, so any run that does not reach a recognised status
                        // keeps it; the callback's convergence test or the status switch can lower
                        // it.
                        p.ErrKod = 3;

                        // The callback's iteration lines, plotting and early stopping exist only
                        // when progress is given; its time limit is 86400 seconds, one day.
                        if (progress != null)
                            task.Progress = new myCallback(86400.0, progress, plot, p);

                        int[] licCode = new int[] { 0 }; // license code placeholder
                        environment.putlicensecode(licCode);

                        // These sizes come from the ordinary part only, because semidefinite
                        // columns are never appended as scalar variables.
                        task.putmaxnumvar(SDF2mosek.NumCol); // store SOCP.NumVar internally
                        task.putmaxnumcon(SDF2mosek.NumRow); // store SOCP.NumCon internally
                        task.putmaxnumanz(SDF2mosek.NumNnz); // store SOCP.NumNnz internally

                        task.appendcons(SDF2mosek.NumRow);
                        task.appendvars(SDF2mosek.NumCol);

                        // BEGIN SET OBJECTIVE VECTOR coefficients (INFINITE BOUNDS)
                        //  the infinite bounds can be omitted
                        for (int j = 0; j < SDF2mosek.NumCol; j++)
                        { task.putcj(j, c[j]); }
                        // END SET OBJECTIVE VECTOR coefficients

                        // BEGIN SET BOUNDS of FREE VARIABLES
                        for (int z = 0; z < K[ECone.F].Con.Count; ++z)
                        {
                            // Each free cone covers positions Pos[z] through Pos[z] + Con[z] - 1,
                            // all left unbounded.
                            int st = K[ECone.F].Pos[z];
                            int en = st + K[ECone.F].Con[z];
                            for (int j = st; j < en; j++)
                            { task.putbound(accmode.var, j, boundkey.fr, -inf, inf); }
                        }// END SET BOUNDS of FREE VARIABLES

                        // BEGIN SET BOUNDS LINEAR CONE
                        for (int z = 0; z < K[ECone.L].Con.Count; ++z)
                        {
                            // Linear cone members are scalar nonnegative variables, so a lower
                            // bound of 0 is enough for them.
                            int st = K[ECone.L].Pos[z];
                            int en = st + K[ECone.L].Con[z];
                            for (int j = st; j < en; j++)
                            {
                                // VARIABLE IS IN LINEAR CONE (LOWER BOUND=0)
                                task.putbound(accmode.var, j, boundkey.lo, 0.0, inf);
                            }
                        }// END SET BOUNDS LINEAR CONE

                        // BEGIN SET BOUNDS QUADRATIC CONE
                        for (int z = 0; z < K[ECone.Q].Con.Count; ++z)
                        {
                            int st = K[ECone.Q].Pos[z];
                            int en = st + K[ECone.Q].Con[z]; // end of cone (for)
                            // Despite its name, siz holds the global indices of the cone's
                            // members: Pos = 5 and Con = 3 give [5, 6, 7].
                            int[] siz = new int[K[ECone.Q].Con[z]]; // cone length
                            // The members stay free, because appendcone, not the bounds, enforces
                            // membership in the cone.
                            for (int j = st; j < en; ++j)
                            {
                                // set variable bounds
                                // for the time being all variables are free in this cone
                                task.putbound(accmode.var, j, boundkey.fr, -inf, inf);
                                // build cone
                                siz[j - st] = j; // append cone indices (mosek_2)
                            }
                            // append the quadratic cone
                            task.appendcone(conetype.quad, 0.0, siz);
                        }// END SET BOUNDS QUADRATIC CONE

                        // BEGIN SET BOUNDS HYPERBOLIC CONE
                        for (int z = 0; z < K[ECone.R].Con.Count; ++z)
                        {
                            int st = K[ECone.R].Pos[z];
                            int en = st + K[ECone.R].Con[z];
                            int[] siz = new int[K[ECone.R].Con[z]];
                            for (int j = st; j < en; j++)
                            {
                                // all variables are free in this cone
                                task.putbound(accmode.var, j, boundkey.fr, -inf, inf);
                                siz[j - st] = j; // (mosek_2)
                            }
                            // Same index list as in the quadratic case, registered as a rotated
                            // quadratic cone.
                            task.appendcone(conetype.rquad, 0.0, siz); // (mosek_2)
                        }// END SET BOUNDS HYPERBOLIC CONE


                        stopwatch.Stop();
                        progress?.WriteLine(EProgressPage.Plot, String.Format("MOSEK CONES & BOUNDS SETUP TIME = {0,9:mm\\.ss\\.ff}", stopwatch.Elapsed), EProgressIcon.None);
                        stopwatch.Reset();
                        stopwatch.Start();

                        // BEGIN SET CONSTRAINT VECTOR (EQ)
                        for (int i = 0; i < SDF2mosek.NumRow; ++i)
                        {
                            // Each row is an equality: both bounds are fixed at b[i].
                            task.putbound(accmode.con, i, boundkey.fx, b[i], b[i]);
                            // BEGIN SET CONSTRAINT MATRIX ROW (EQ)
                            int st = SDF2mosek.Idr[i];
                            int en = SDF2mosek.Idr[i + 1];
                            int[] colIdxs = new int[en - st];
                            double[] vals = new double[en - st];
                            // The row's nonzeros are the CSR slice from Idr[i] to Idr[i+1]; the
                            // -st offset shifts them to the start of the local arrays.
                            colIdxs = Vec.CopyTo(SDF2mosek.Col, colIdxs, st, en, -st);
                            vals = Vec.CopyTo(SDF2mosek.Cmp, vals, st, en, -st, 0.0, 1.0);
                            task.putarow(i, colIdxs, vals); // i-row of the constraint matrix
                        }
                        // END SET CONSTRAINT MATRIX ROW (EQ)
                        // END SET CONSTRAINT VECTOR (EQ)

                        stopwatch.Stop();
                        progress?.WriteLine(EProgressPage.Plot, String.Format("MOSEK A SETUP TIME = {0,9:mm\\.ss\\.ff}", stopwatch.Elapsed), EProgressIcon.None);
                        stopwatch.Reset();
                        stopwatch.Start();

                        // BEGIN SET SEMIDEFINITE CONE
                        if (K[ECone.S].Size() > 0)
                        {
                            // tensorized semidefinite coefficients
                            // append semidefinite cones
                            int[] coneSize = new int[K[ECone.S].Con.Count];
                            for (int i = 0; i < K[ECone.S].Con.Count; ++i)
                            {
                                // A semidefinite cone stores the k(k+1)/2 entries of one triangle,
                                // so k is recovered from the stored length: length 6 gives (-1 +
                                // sqrt(49))/2 = 3.
                                coneSize[i] = (-1 + (int)Math.Sqrt(1 + 8 * K[ECone.S].Con[i])) / 2;
                            }
                            task.appendbarvars(coneSize);
                            // form sparse symmetric matrix
                            Sparse TC = B2mosek.Transpose();
                            // The loop below relies on ascending column order within each row of
                            // B2mosek, since it stops at the first column at or past the cone's
                            // end.
                            B2mosek = TC.Transpose();

                            long[] barVarIdx = new long[1];
                            double[] barMatCmp = Vec.Init(new double[1], 1.0);
                            // Per-row cursor into B2mosek, starting at each row's start and
                            // advanced as entries are consumed, so each cone continues where the
                            // previous cone stopped; this needs cones visited in ascending
                            // position order.
                            int[] indRows = new int[B2mosek.NumRow];
                            for (int i = 0; i < B2mosek.NumRow; ++i)
                                indRows[i] = B2mosek.Idr[i];

                            // BEGIN SET SEMIDEFINITE CONE MATRIX
                            for (int i = 0; i < K[ECone.S].Con.Count; i++) // #cone
                            {
                                int length = K[ECone.S].Con[i]; // cone length
                                int lengthSqrt = (-1 + (int)Math.Sqrt(1 + 8 * length)) / 2; // diagonal correction
                                // Offset of the cone inside B2mosek, whose columns begin at the
                                // semidefinite start; Pos = Str + 6 gives start 6.
                                int start = K[ECone.S].Pos[i] - K[ECone.S].Str; // stpos in Smf-teriveled matrix
                                int end = start + length; // end position in the original symmetric matrix

                                List<int> colIdxs = new List<int>(length);
                                List<double> vals = new List<double>(length);
                                // Rows of TC are columns of B2mosek, so each r lists the
                                // constraint rows that touch column r of this cone.
                                for (int r = start; r < end; r++)
                                {
                                    int ii = TC.Idr[r]; // jump to row where we are reading
                                    for (int aux = TC.Idr[r + 1], j = ii; j < aux; j++)
                                    {
                                        int idx = TC.Col[j]; // local index to search in B2mosek
                                        // All of row idx's entries inside this cone are gathered
                                        // at once. A later column of the same cone then finds the
                                        // cursor already at or past end, collects nothing and adds
                                        // no second matrix for that row.
                                        int iii = indRows[idx];
                                        for (int aux2 = B2mosek.Idr[idx + 1], jj = iii; jj < aux2; ++jj)
                                        { // for each element in row of the file B.sparse
                                            int pos = B2mosek.Col[jj];
                                            if (pos >= end) break;
                                            colIdxs.Add(pos - start); // place in triterived matrix (triangle only)
                                            vals.Add(B2mosek.Cmp[jj]);
                                            ++indRows[idx];
                                        }
                                        // The gathered triangle entries become one sparse
                                        // symmetric matrix, and putbaraij makes it, with weight 1,
                                        // the coefficient of semidefinite variable i in constraint
                                        // row idx.
                                        if (colIdxs.Count > 0)
                                        {
                                            var rows = AnalysisExtensions.GetTensorRowsFromColList(lengthSqrt, colIdxs, vals);
                                            //convert to column wise
                                            task.appendsparsesymmat(
                                                lengthSqrt,
                                                rows.ToArray(), colIdxs.ToArray(), vals.ToArray(),
                                                out barVarIdx[0]);
                                            task.putbaraij(idx, i, barVarIdx, barMatCmp);
                                            colIdxs.Clear();
                                            vals.Clear();
                                        }
                                    }
                                }
                            }
                            // END SET SEMIDEFINITE CONE MATRIX
                        } // END if
                        // END SET SEMIDEFINITE CONE

                        stopwatch.Stop();
                        progress?.WriteLine(EProgressPage.Plot, String.Format("MOSEK ABAR SETUP TIME = {0,9:mm\\.ss\\.ff}", stopwatch.Elapsed), EProgressIcon.None);
                        stopwatch.Reset();
                        stopwatch.Start();

                        // Uses the conic interior-point optimizer with relative-gap and
                        // feasibility tolerances of 1e-12 and presolve switched off; myCallback
                        // can still stop the run earlier with its own test.
                        task.putintparam(iparam.optimizer, (int)optimizertype.conic); //mosek 8 (mosek_2)
                        task.putdouparam(dparam.intpnt_co_tol_rel_gap, 1e-12);
                        task.putdouparam(dparam.intpnt_tol_rel_gap, 1e-12);
                        task.putdouparam(dparam.intpnt_tol_pfeas, 1e-12);
                        task.putdouparam(dparam.intpnt_tol_dfeas, 1e-12);
                        task.putintparam(iparam.presolve_use, (int)presolvemode.off);
                        task.putintparam(iparam.presolve_lindep_use, (int)onoffkey.off);
                        task.putintparam(iparam.preprocessing_dual, (int)onoffkey.off);
                        stopwatch.Stop();
                        progress?.WriteLine(EProgressPage.Plot, String.Format("MOSEK SETUP TIME = {0,9:mm\\.ss\\.ff}", stopwatch.Elapsed), EProgressIcon.None);
                        task.putobjsense(objsense.minimize);
                        task.optimize();
                        // The result vectors cover every column of A; the ordinary part comes from
                        // the MOSEK variables and the semidefinite part from the matrix variables
                        // below.
                        x = new double[A.NumCol];
                        y = new double[A.NumRow];
                        s = new double[A.NumCol];
                        double[] xx = new double[SDF2mosek.NumCol];
                        double[] ss = new double[SDF2mosek.NumCol];

                        task.getsolutionslice(soltype.itr, solitem.xx, 0, SDF2mosek.NumCol, xx);
                        Vec.CopyTo(xx, x, 0, SDF2mosek.NumCol, 0, 0.0, 1.0);
                        task.getsolutionslice(soltype.itr, solitem.y, 0, SDF2mosek.NumRow, y);
                        // Lower-bound duals (slx) fill s up to the quadratic block's start, and
                        // conic duals (snx) fill it from there to the end of the ordinary part;
                        // this assumes the free and linear columns come before the quadratic ones.
                        task.getsolutionslice(soltype.itr, solitem.slx, 0, SDF2mosek.NumCol, ss);
                        Vec.CopyTo(ss, s, 0, K[ECone.Q].Str, 0, 0.0, 1.0);

                        task.getsolutionslice(soltype.itr, solitem.snx, 0, SDF2mosek.NumCol, ss);
                        Vec.CopyTo(ss, s, K[ECone.Q].Str, SDF2mosek.NumCol, 0, 0.0, 1.0);
                        for (int z = 0; z < K[ECone.S].Con.Count; z++)
                        {
                            int length = K[ECone.S].Con[z];
                            double[] X = new double[length];
                            // Each semidefinite variable's triangle is read, reordered by
                            // FromColWiseToDiag and placed in x at the cone's position.
                            task.getbarxj(soltype.itr, z, X);
                            X = X.FromColWiseToDiag();
                            Vec.CopyTo(X, x, 0, length, K[ECone.S].Pos[z], 0.0, 1.0);
                        }

                        solsta status;
                        task.getsolsta(soltype.itr, out status);

                        double primalobj, pviolcon, pviolvar, pviolbarvar, pviolcone, pviolitg;
                        double dualobj, dviolcon, dviolvar, dviolbarvar, dviolcone;
                        task.getsolutioninfo(soltype.itr, out primalobj, out pviolcon, out pviolvar, out pviolbarvar, out pviolcone,
                            out pviolitg, out dualobj, out dviolcon, out dviolvar, out dviolbarvar, out dviolcone);
                        // Largest of all the primal and dual violations MOSEK reports for the
                        // interior-point solution.
                        double maxConicOpt = Math.Max(pviolcon, Math.Max(pviolvar, Math.Max(pviolbarvar, Math.Max(pviolcone,
                            Math.Max(pviolitg, Math.Max(dviolcon, Math.Max(dviolvar, Math.Max(dviolbarvar, dviolcone)))))))); // largest violation
                        // Significant figures of agreement between the primal and dual objectives,
                        // with 1e-4 as the smallest denominator: 10 against 10.00001 gives a
                        // relative gap of 1e-6, so rel = 6.
                        int rel = (int)Math.Round(Math.Abs(Math.Log10(Math.Abs((primalobj - dualobj) /
                            Math.Max(1.0e-4, Math.Min(Math.Abs(primalobj), Math.Abs(dualobj)))))));
                        // ErrKod 0 means the solution is accepted, 1 means an infeasibility
                        // certificate, and 3 means any other outcome.
                        switch (status)
                        {
                            case solsta.optimal:
                            case solsta.near_optimal:
                                p.ErrKod = 0;
                                progress?.WriteLine(EProgressPage.Plot, "Optimal primal solution", EProgressIcon.None);
                                break;
                            case solsta.prim_infeas_cer:
                            case solsta.dual_infeas_cer:
                            case solsta.near_prim_infeas_cer:
                            case solsta.near_dual_infeas_cer:
                                p.ErrKod = 1;
                                progress?.WriteLine(EProgressPage.Plot, "Primal or dual infeasibility", EProgressIcon.None);
                                break;
                            case solsta.unknown:
                                // An unknown status is still accepted when every violation is
                                // below 1e-3 and the objectives agree to at least FigTol figures.
                                if (maxConicOpt < 1E-3 && rel >= p.FigTol)
                                {
                                    p.ErrKod = 0;
                                    progress?.WriteLine(EProgressPage.Plot,
                                        string.Format("Converged solution status (max violation = {0:G4}, significant figures = {1})",
                                        maxConicOpt, rel), EProgressIcon.None);
                                }
                                else
                                {
                                    p.ErrKod = 3;
                                    progress?.WriteLine(EProgressPage.Plot,
                                        string.Format("Unknown solution status (max violation = {0:G4}, significant figures = {1})",
                                        maxConicOpt, rel), EProgressIcon.None);
                                }
                                break;
                            default:
                                p.ErrKod = 3;
                                progress?.WriteLine(EProgressPage.Plot, "Other solution status", EProgressIcon.None);
                                break;
                        }
                    }
                }
            }
            catch (mosek.Exception e)
            {
                // Only MOSEK exceptions are caught; the collected log is printed before the error
                // message, and other exception types propagate to the caller.
                moseklog.ForEach(o => progress?.WriteLine(EProgressPage.Plot, o));
                progress?.WriteLine(EProgressPage.Plot, string.Format("{0}: {1}", e.GetType().Name, e.Message), EProgressIcon.None);
                solved = false;
            }
            finally
            {
                stopwatch.Stop();
            }
            // True unless a MOSEK exception occurred; the outcome of the optimization itself is
            // reported through p.ErrKod.
            return solved;
        }
        #endregion ------ MosekSolve - MOSEK SOLVE ------
    }
}
