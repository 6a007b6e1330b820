/*
 * Runs a primal-dual interior point iteration for conic programs over linear and quadratic cones.
 * Two scalars, ta and ka, enter the residuals and the gap next to x, y and s. PreSolve allocates
 * the working vectors and starts x and s at the cone identity e with ta = ka = 1. Each pass runs
 * Converge, Predictor, Corrector when corNeed is set, and Update. Converge must come first because
 * GetResiduals refreshes w, z, mu and the residuals that the KKT matrix and right-hand side read.
 * PostSolve divides by ta, records the outcome code in p.ErrKod and undoes the cone rewrite made
 * by PreSolve.
 */
namespace Telmeza.Conic
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Threading.Tasks;
  using Synevan.Data;
  using Synevan.Numeric;
  using Sp.Agent.Core.Execution;
  using static System.Math;

  public class Sonic : SOCP
  {
    #region Swap

    private double[] f;
    private double[] z;
    private double[] v;
    private double[] u;
    private double[] r;
    private double[] e;
    private double[] q;
    private double[] w;
    /// <summary>
    /// Search direction from the last SolveKKT; Update moves x, s and y along it, and dt and dk are
    /// the matching moves for ta and ka.
    /// </summary>
    private double[] dx;
    private double[] ds;
    private double[] dy;
    private double[] c0;
    /// <summary>
    /// Saved copy of an accepted direction, so Corrector can restore it when its own direction has
    /// a larger residual.
    /// </summary>
    private double[] dx0;
    private double[] ds0;
    private double[] dy0;
    private double[] rp;
    private double[] rd;
    private double rg;
    private double[] rc;
    private double rk;
    private double[] r1;
    private double[] r2;
    private double r3;
    private double[] r4;
    private double r5;
    private double[] rhd;
    private double[] tet;
    private double[] tet2;
    private double step;
    private double stepP;
    private double stepD;
    private double gamma;
    private double alpha;
    private double alphaP;
    private double alphaD;
    private double delta;
    private double objPOld;
    private double objDOld;
    private double rsdOld;
    private double rsdNew;
    /// <summary>
    /// Number of consecutive passes in which neither objective changed by more than its relative
    /// 1e-6 threshold; Converge stops once it reaches p.MaxIdl.
    /// </summary>
    private int numIdl;
    private int numItr;
    private double mu;
    private double ta;
    private double ka;
    private double dt;
    private double dk;
    private double dt0;
    private double dk0;
    private double cFactor;
    private double cNorm;
    private double bNorm;
    private double ANorm;
    private double RPnorm;
    private double RDnorm;
    private double RGnorm;
    private double EQnorm;
    private double gapG;
    private double maxNorm;
    private double maxOldNorm;
    public Sparse H;
    public List<int> blocks;
    private TextWriter stream;

    /// <summary>
    /// Set by Predictor when its step is below 0.8; it signals that a Corrector pass should follow.
    /// </summary>
    internal bool corNeed;
    internal bool restart;
    internal Type orgSLE;

    #endregion

    /// <summary>
    /// Forwards its arguments to PermutedExecutionServices2.ExecuteMethod and casts the result to
    /// bool.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Solve(TextWriter streamSol, IAnalysisProgress plot = null, IAnalysisProgress progress = null
      , bool newSolve = true)
    { return (bool)PermutedExecutionServices2.ExecuteMethod(this, "e0ef9fdf68a14614b47ee35de9c63ce7", "YOUR-PERMUTATION-ID", new object[] { streamSol, plot, progress, newSolve }, null, null); }
    internal bool PreSolve(bool newSolve = true)
    {
      if ((this.K != null) && (this.K.Count() != 0))
      {
        // Rewrites K, A, C and c in place; PostSolve reverses this with FRfromLQ, using the same
        // argument 2.
        FRtoLQ(ref this.K, ref this.A, ref this.C, ref this.c, 2);
      }

      this.p.ErrKod = 0;
      // With no cones left, SolveNoCone is used instead of the interior point path.
      if ((this.K == null) || (this.K.Count() == 0)) { return this.SolveNoCone(); }

      // Only a new solve transposes A, runs the symbolic analysis in PreIterate and allocates the
      // arrays; a repeat solve reuses them and only resets the starting point.
      if (newSolve)
      {
        // Transpose matrix A
        AT = A.Transpose(true);
        // Preiteration
        PreIterate(this.K, A, ref this.D, this.C);
        x = new double[this.A.NumCol];
        y = new double[this.A.NumRow];
        s = new double[this.A.NumCol]; f = new double[this.A.NumRow];
        z = new double[this.A.NumCol]; v = new double[this.A.NumCol]; u = new double[this.A.NumCol];
        e = new double[this.A.NumCol]; q = new double[this.A.NumCol]; w = new double[this.A.NumCol];
        dx = new double[this.A.NumCol]; ds = new double[this.A.NumCol]; dy = new double[this.A.NumRow];
        dx0 = new double[this.A.NumCol]; ds0 = new double[this.A.NumCol]; dy0 = new double[this.A.NumRow];
        rp = new double[this.A.NumRow]; rd = new double[this.A.NumCol]; rc = new double[this.A.NumCol]; r4 = new double[this.A.NumCol];
        rhd = new double[this.A.NumRow];
        tet = new double[this.K[ECone.L].Con.Sum(-1) + this.K[ECone.Q].Con.Count];
        tet2 = new double[tet.Length];
        // Specify alias
        r = ds; r1 = rp; r2 = rd;
        FormEQ(e, q); y.Init();
        // Form initial x and s as vector e
        this.e.CopyTo(x); this.e.CopyTo(s);
        // These seeds set the first centering weight in FormRhsKKT: (1 - 0.9)^2 = 0.01, min(0.5,
        // 0.01) * 0.1 = 0.001.
        ta = ka = 1; delta = 0.5; step = 0.9; numIdl = 0;
      }
      else
      {
        {
          // We won't call PreIterate() 
          FormEQ(e, q); y.Init();
          // Form initial x and s as vector e
          this.e.CopyTo(x); this.e.CopyTo(s);
          ta = ka = 1; delta = 0.5; step = 0.9; numIdl = 0;
        }
      }

      cNorm = c.Norm(1); bNorm = b.Norm(1); ANorm = A.Norm(1);
      return false;
    }
    /// <summary>
    /// Returns true when the iteration should stop, either with an infeasibility code in p.ErrKod,
    /// after too many idle passes, or when the tolerances and digit test are met.
    /// </summary>
    internal bool Converge()
    {
      GetResiduals();
      objPOld = objP; objDOld = objD;
      objP = c.DotProduct(x) / ta; objD = b.DotProduct(y) / ta;
      // Average complementarity: e.Sum() counts one per linear entry and one per quadratic cone,
      // and the extra 1 stands for the ta*ka pair.
      gapG = (x.DotProduct(s) + ta * ka) / (e.Sum() + 1);
      var rap = ta / Max(1e-12, ka);
      // A ta/ka ratio below EpsT while an objective is not negligible marks ErrKod 1 and stops at
      // once.
      this.p.ErrKod = rap < this.p.EpsT && Max(Abs(objP), Abs(objD)) > 1e-6 ? 1 : 0;
      if (this.p.ErrKod != 0) { return true; }

      if ((Abs(objD) > 1e+8) && (Abs(objP) / Abs(objD) < 1e-8)) { this.p.ErrKod = 1; }
      if (this.p.ErrKod != 0) { return true; }

      // Residuals are scaled by the largest entry of the data and iterate, floored at 1, so small
      // problems are measured in absolute terms.
      RPnorm = rp.MaxValAbs() / Max(1, Max(b.MaxValAbs(), Max(x.MaxValAbs(), ta)));
      RDnorm = rd.MaxValAbs() / Max(1, Max(c.MaxValAbs(), Max(s.MaxValAbs(), Max(y.MaxValAbs(), ta))));
      RGnorm = gapG;
      maxNorm = Max(RPnorm, Max(RDnorm, RGnorm));

      var f1 = (Abs(objP - objPOld) > Max(1e-16, 1e-6 * Abs(objP))) || (Abs(objD - objDOld) > Max(1e-16, 1e-6 * Abs(objD)));
      this.numIdl = (f1 ? 0 : ++this.numIdl);
      if (this.numIdl >= this.p.MaxIdl) { return true; }
      maxOldNorm = maxNorm;

      // The primal limit is the smaller of EpsP and 1e-6 * max(1, |objP|); for example, objP =
      // 5000 and EpsP = 1e-8 give 1e-8.
      var rpLim = Min(this.p.EpsP, Max(1, Abs(objP)) * 1e-6);
      var rdLim = Min(this.p.EpsD, Max(1, Abs(objD)) * 1e-6);
      if ((RPnorm > rpLim)
        || (RDnorm > rdLim)
        || (RGnorm > this.p.EpsG))
      { return false; }

      // Counts the agreeing digits. With an objective change of 2e-9, a gap of 1e-7 and objD = 9:
      // 1e-7 / 10 = 1e-8, and |log10| = 8 must reach FigTol.
      return Floor(Abs(Log10(Max(1e-16, Max(Abs(objP - objPOld), Abs(objP - objD))
        / (1 + Abs(objD)))))) >= this.p.FigTol;
    }
    /// <summary>
    /// Builds and factorizes the KKT matrix, solves for the predictor direction and sizes the step;
    /// returns false if factorization or the solve fails.
    /// </summary>
    internal bool Predictor()
    {
      corNeed = false;

      // Form matrix SOCP_KKT
      if (!FormMatrixKKT()) return false;

      FormRhsKKT();                    // components for R pf LSE of dX,dS,dY
      if (!SolveKKT()) return false;   // solve LSE for predictor(dX,dS,dY)
      LineSearch();                    // estimate step
      step = alpha;
      // Left at MaxValue when no corrector is needed, so that no later residual compares as
      // better.
      rsdOld = double.MaxValue;
      if (step < 0.8)
      {
        // CopyTo returns the destination array, which is assigned back.
        dx0 = dx.CopyTo(dx0); ds0 = ds.CopyTo(ds0); dy0 = dy.CopyTo(dy0);
        dk0 = dk; dt0 = dt;
        stepP = alphaP; stepD = alphaD;
        rsdOld = ResidualNorm(v, u, f, rhd, r4); corNeed = true;
      }
      return true;
    }
    /// <summary>
    /// Adds the second-order term from FormCorrector to the complementarity right-hand side,
    /// keeping gamma, and solves with the same factorization.
    /// </summary>
    internal bool Corrector()
    {
      FormRhsKKT(false);

      if (!SolveKKT()) return false;
      LineSearch();
      rsdNew = ResidualNorm(v, u, f, rhd, r4);

      // The corrector is rejected when its residual exceeds the saved one by more than about 0.1%.
      // With rsdOld = 1, rsdNew = 1.002 restores the saved direction (0.999 * 1.002 ≥ 1), while
      // 1.0005 is accepted.
      if (rsdOld <= 0.999 * rsdNew)
      {
        dx = dx0.CopyTo(dx); ds = ds0.CopyTo(ds); dy = dy0.CopyTo(dy);
        dk = dk0; dt = dt0;
      }
      else
      {
        dx0 = dx.CopyTo(dx0); ds0 = ds.CopyTo(ds0); dy0 = dy.CopyTo(dy0);
        dk0 = dk; dt0 = dt; step = alpha; rsdOld = rsdNew;
        stepP = alphaP; stepD = alphaD;
      }
      return true;
    }
    /// <summary>
    /// Moves x, y, s, ta and ka by the same step, then pushes points that reached a cone boundary
    /// back inside.
    /// </summary>
    internal bool Update()
    {
      //	Updating X,Y,S given steplength gamma
      s = s.Plus(ds.Multiply(step)); y = y.Plus(dy.Multiply(step)); x = x.Plus(dx.Multiply(step));

      ta += dt * step; ka += dk * step;

      Parallel.For(0, this.K[ECone.L].Con.Count, i =>
      {
        var pos = this.K[ECone.L].Pos[i];
        for (int d = i, j = pos + this.K[ECone.L].Con[d]; pos < j; pos++)
        {
          // Linear entries are floored at 1e-12 so the divisions in the inverse Jordan product
          // stay finite.
          x[pos] = Max(1e-12, x[pos]); s[pos] = Max(1e-12, s[pos]);
        }
      });
      Parallel.For(0, this.K[ECone.Q].Con.Count, i =>
      {
        var pos = this.K[ECone.Q].Pos[i];
        var end = pos + this.K[ECone.Q].Con[i]; var p = 0.0; var q = 0.0;
        for (int k = pos; k < end; k++)
        {
          p += x[k] * x[k]; q += s[k] * s[k];
        }

        // p and q are the Euclidean norms of the block in x and s.
        p = Sqrt(Max(0, p)); q = Sqrt(Max(0, q));
        if (p < 1e-14)
        {
          if (p > 1e-16)
          {
            // A tiny nonzero block is rescaled to norm 1e-14. For example, norm 1e-15 gives a
            // factor of 10.
            p = 1e-14 / p;
            for (int k = pos; k < end; k++)
            {
              x[k] *= p;
            }
          }
          else
          {
            // A block with norm at most 1e-16 is reset to (1e-12, 0, ..., 0), a point on the cone
            // axis.
            x[pos] = 1e-12;
            for (int k = pos + 1; k < end; k++)
            {
              x[k] = 0;
            }
          }
        }

        // Leaves only this cone's lambda; the s block needs no repair.
        if (!(q < 1e-14)) { return; }
        if (q > 1e-16)
        {
          q = 1e-14 / q;
          for (int l = pos; l < end; l++)
          {
            s[l] *= q;
          }
        }
        else
        {
          s[pos] = 1e-12;
          for (int l = pos + 1; l < end; l++)
          {
            s[l] = 0;
          }
        }
      });
      return false;
    }
    internal void PostSolve()
    {
      // End Solving: Recover Solution to original formulation
      this.x = this.x.Divide(this.ta); this.y = this.y.Divide(this.ta); this.s = this.s.Divide(this.ta);

      // Codes assigned below: 1 is primal infeasible, 2 is dual infeasible and 3 is a gap or
      // iteration limit. Later tests overwrite earlier ones, so two objectives both above 1e8 end
      // as 2 even after a 1.
      if (Abs(objP) < 1e-8 && Abs(objD) > 0.01 && ta / ka < 100) this.p.ErrKod = 1;						// Primal infeasible
      if (Abs(objP - objD) > 1e-6 && Abs(objP) / Max(1e-16, Abs(objD)) < 1e-4 && Abs(objD) > 1e+4) this.p.ErrKod = 1;	// Primal infeasible
      if (Abs(objP - objD) > 1e-6 && Abs(objD) / Max(1e-16, Abs(objP)) < 1e-4 && Abs(objP) > 1e+4) this.p.ErrKod = 2;	// Dual infeasible
      if (Abs(objP) > 1e+8 && Abs(objD) > 1e+8) this.p.ErrKod = 2;													// Dual infeasible
      if (this.p.ErrKod == 0 || this.p.ErrKod == -1)
      {
        // The gap test runs only if no infeasibility code was set, and flags relative disagreement
        // above 1%.
        if (Abs(objP - objD) > 0.01 * Max(1, Max(Abs(objD), Abs(objP)))) p.ErrKod = 3;					          // Duality gap
      }
      if (this.p.ErrKod == 0 && numItr >= this.p.MaxItr) this.p.ErrKod = 3;											// Iteration limit break

      // Original View
      if (ConeExtensions.Count(this.K) != 0) { FRfromLQ(ref this.K, ref this.A, ref this.C, ref this.c, ref this.x, ref this.s, 2); }
      this.SLE.Release(D);
    }
    internal bool BackUpSolver()
    {
      // A run that ended with ErrKod -1 but is within 100 times the tolerance is accepted as a
      // success.
      if ((this.p.ErrKod == -1) && (Max(RPnorm, Max(RDnorm, RGnorm)) < 100 * Min(this.p.EpsP, Max(this.p.EpsD, this.p.EpsG))))
      { this.p.ErrKod = 0; return false; }
      // Switch Pardiso to symmetric indefinite mode
      if (this.SLE is Pardiso) { if (this.SLE.MtxTyp == 2) this.SLE.MtxTyp = -2; return true; }
      return false;
    }
    internal bool RestoreSolver()
    {
      // Replaces the solver with a new Pardiso instance that carries over MtxTyp, and reruns the
      // analysis on D, which must be released and analyzed again.
      if ((this.SLE is SynevanSLE) & ((orgSLE == typeof(Pardiso)))) { this.SLE.Release(D);this.SLE = new Pardiso { MtxTyp = this.SLE.MtxTyp };this.SLE.Analyze(D); return true; }
      return false;
    }
    internal void PreIterate(Dictionary<ECone, Cone> K, Sparse A, ref Sparse APA, Sparse C)
    {
      // Form matrix AT x P x A then find structure
      APA = FormAPA(K, A, C).Transpose(false).Transpose(false);
      this.SLE.Analyze(APA);
    }
    internal void GetResiduals()
    {
      // Refreshes the scaling w and the scaled point z from the current x and s.
      this.w = SOCPExtensions.FillW(x, this.K, this.w, this.tet, this.tet2, this.s, this.q);
      mu = (x.DotProduct(s) + ta * ka) / (e.Sum() + 1);
      this.z = SOCPExtensions.NT1Scale(x, K, this.z, this.w, this.tet, this.e, this.q, false);		// pg75, eq(138)
      // Residuals: rp = A x - ta b, rd = A' y + s - ta c (minus C x when C is present), rg = b'y -
      // c'x - ka.
      rp = A.MultV(x, dy).Minus(b.Multiply(ta, dy0), rp);	// primal feasibility: should be 0 at optimum
      rd = AT.MultV(y, ds).Plus(s, ds).Minus(c.Multiply(ta, dx0), rd);					// dual feasibility: should be 0 at optimum
      if (this.C != null)
      {
        rd = rd.Minus(this.C.MultV(x), rd);
      }
      rg = -c.DotProduct(x) + b.DotProduct(y) - ka;												// gap: should be 0 at optimum
      // rc is the Jordan product z o z, the complementarity term that FormRhsKKT subtracts.
      this.rc = BilinearXY(this.K, rc, this.z, this.z, this.e, this.q, false);				// form complement
      rk = ta * ka;
    }
    /// <summary>
    /// Returns the squared norm of the primal and dual residuals at the trial point moved by alpha
    /// along the current direction. The parameters are scratch buffers that hide the fields of the
    /// same names.
    /// </summary>
    internal double ResidualNorm(double[] v, double[] u, double[] r, double[] p, double[] z)
    {
      var fct = ta + alpha * dt;
      z = dx.Multiply(alpha, z).Plus(x, z); r = A.MultV(z, r).Minus(b.Multiply(fct, p), r);
      var n = r.DotProduct(r); r = dy.Multiply(alpha, r).Plus(y, r);
      v = AT.MultV(r, v).Plus(s, v).Plus(ds.Multiply(alpha, u), v).Minus(c.Multiply(fct, u), v);
      if (this.C != null) { v = v.Minus(this.C.MultV(z), v); }
      return n + (v.DotProduct(v));
    }
    internal void FormCorrector(double[] v, out double f)
    {
      // Scales ds and dx into the same frame as z; v then receives their Jordan product, the
      // second-order term, and f = dt*dk plays that role for the ta, ka pair.
      this.u = SOCPExtensions.NT1Scale(ds, this.K, this.u, this.w, this.tet, this.e, this.q, true);
      r = SOCPExtensions.NT1Scale(dx, this.K, r, this.w, this.tet, this.e, this.q, false);
      v = BilinearXY(K, v, r, u, e, q, false);
      f = dt * dk;
    }
    internal bool FormMatrixKKT()
    {
      var timer = new Stopwatch(); timer.Start();
      //	Formulate  LSM = A.(X/S).A' * dt. This call implements the formulation directly for all cones.
      SOCPExtensions.FillAPA(D, this.K, this.A, this.AT, this.PA, this.P, this.H, this.blocks, this.w, this.q, this.v, this.tet, this.tet2, this.C);

      //	Decompose LSM into product of upper triangular and is transpose i.e. LSM=U'*D*U
      timer.Stop();

      // ErrKod keeps the factorization status, so any nonzero code also makes Predictor return
      // false.
      return (this.p.ErrKod = this.SLE.Factorize(D)) == 0;
    }
    internal void FormRhsKKT(bool predictor = true)
    {
      if (predictor)
      {
        //	Form right hand side for Predictor			
        //	These are predictor versions of R because gamma = 0
        //Parameter for gamma in corrector-predictor method
        this.gamma = Min(this.delta, Pow(1 - step, 2)) * (1 - step);
        this.delta = Max(0.5, Pow(1 - step, 2));
        r1 = rp.Multiply(gamma - 1);// only on interior of F+R(F-)
        r2 = rd.Multiply(gamma - 1);// only on interior of F+R(F-)
        r3 = rg * ((gamma - 1));
        r4 = e.Multiply(gamma * mu, r4).Minus(rc);
        r5 = -rk + (gamma * mu);
      }
      else
      {
        // The corrector changes only r4 and r5; r1 to r3 keep their predictor values.
        double cor;
        FormCorrector(v, out cor);
        r4 = e.Multiply(gamma * mu, r4).Minus(rc).Minus(v);
        r5 = -rk + (gamma * mu) - cor;
      }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool SolveKKT()
    {
      // Forwards to PermutedExecutionServices2.ExecuteMethod with no arguments and casts the
      // result to bool.
      return (bool)PermutedExecutionServices2.ExecuteMethod(this, "01edbb75a0f246d7b5c7a204ca32518e", "YOUR-PERMUTATION-ID", new object[0], null, null);
    }
    /// <summary>
    /// Backtracks alphaP and alphaD by RedFct until every cone test holds. Each test starts from
    /// the step left by earlier ones, so reductions accumulate.
    /// </summary>
    internal void LineSearch()
    {
      alphaP = alphaD = 1;															// temporarily LineSearch step
      // Assumes all linear entries lie contiguously from the linear start up to the first
      // quadratic entry.
      for (int i = this.K[ECone.L].Str; i < this.K[ECone.Q].Str; i++)
      {
        do
        {
          var varX = x[i] + (alphaP * dx[i]);
          var varS = s[i] + (alphaD * ds[i]);
          var satX = varX >= 0;
          var satS = varS >= 0;
          if (satX & satS)
          {
            break;
          }

          if (satX == false) { alphaP *= this.p.RedFct; }
          if (satS == false) { alphaD *= this.p.RedFct; }
        } while (((alphaP > 1e-16) && (alphaD > 1e-16)));
      }

      int j = this.K[ECone.Q].Str;
      for (int c = 0; c < this.K[ECone.Q].Con.Count; c++)
      {
        int pos = j; j += this.K[ECone.Q].Con[c];
        do
        {
          var varX = x[pos] + (alphaP * dx[pos]);
          var varS = s[pos] + (alphaD * ds[pos]);
          // With q holding +1, -1, ..., -1, sumX = x0^2 - |xb|^2, which is nonnegative inside the
          // second-order cone when x0 ≥ 0.
          var sumX = varX * q[pos] * varX;
          var sumS = varS * q[pos] * varS;
          for (int i = pos + 1; i < j; i++)
          {
            var varXv = x[i] + (alphaP * dx[i]);
            var varSv = s[i] + (alphaD * ds[i]);
            sumX += varXv * q[i] * varXv;
            sumS += varSv * q[i] * varSv;
          }

          var satX = sumX >= 0 && varX >= 0;
          var satS = sumS >= 0 && varS >= 0;
          // Neighbourhood test: the product of the cone measures must stay above Betta * mu,
          // scaled by the expected reduction. A failure shrinks both steps.
          var satC = sumX >= 0 && sumS >= 0
            && Sqrt(Max(0.0, sumX * sumS)) >= this.p.Betta * (1 - Min(alphaP, alphaD) * (1 - gamma)) * mu;
          if (satX & satS & satC)
          { break; }
          if (!satX || !satC)
          {
            alphaP *= this.p.RedFct;
          }
          if (!satS || !satC)
          {
            alphaD *= this.p.RedFct;
          }
        } while (((alphaP > 1e-16) && (alphaD > 1e-16)));
      }
      // ta and ka must stay positive; ta limits the primal step and ka the dual step.
      do { if ((ta + (alphaP * dt)) > 0) break; alphaP *= this.p.RedFct; } while (alphaP > 1e-16);
      do { if ((ka + (alphaD * dk)) > 0) break; alphaD *= this.p.RedFct; } while (alphaD > 1e-16);
      // RlxFct pulls the steps back from the boundary, and the common alpha is the smaller one.
      alphaP *= this.p.RlxFct; alphaD *= this.p.RlxFct;
      //Maximizes the step lengths alphaP, alphaD while insuring feasibility of (x,y,s) sequence.
      alpha = Min(alphaP, alphaD);
    }
    internal Sparse FormAPA(Dictionary<ECone, Cone> K, Sparse A, Sparse C)
    {
      // FormP also fills H and blocks, which FormMatrixKKT passes on to FillAPA.
      this.P = K.FormP(ref H, ref blocks, C);
      PA = P.MultM(AT);
      return A.MultM(PA, null, true, false);
    }
    internal unsafe void FormEQ(double[] e, double[] q)
    {
      // Fixed locals cannot be captured by lambdas, so the pinned pointers are copied to eP and qP
      // first.
      fixed (double* eF = e, qF = q)
      {
        double* eP = eF;
        double* qP = qF;
        Parallel.For(0, K[ECone.L].Con.Count, i =>
        {
          var pos = K[ECone.L].Pos[i];
          for (int d = pos, j = pos + K[ECone.L].Con[i]; d < j; d++)
          {
            qP[d] = 1; eP[d] = 1;
          }
        });
        Parallel.For(0, K[ECone.Q].Con.Count, i =>
        {
          int pos = K[ECone.Q].Pos[i];
          int end = pos + K[ECone.Q].Con[i];
          // e is the cone identity (1, 0, ..., 0) and q holds the signs of the quadratic form;
          // linear entries get 1 in both.
          qP[pos] = 1; eP[pos] = 1;
          for (int ep = pos + 1; ep < end; ep++)
          {
            qP[ep] = -1; eP[ep] = 0;
          }
        });
      }
    }
    /// <summary>
    /// Jordan product r = x o y over the cones, or with invert the solution r of x o r = y.
    /// Linear cone: r = x.y by entries; quadratic cone: r = (x'y, x0.yb + y0.xb), e marks the first entry of a cone
    /// and q the signs of the cone form (x'Qx = x0^2 - |xb|^2).
    /// </summary>
    internal double[] BilinearXY(Dictionary<ECone, Cone> K, double[] r, double[] x, double[] y, double[] e, double[] q, bool invert = false)
    {
      // A new result array is allocated when the caller passes none.
      if (r == null) r = new double[x.Length];
      Parallel.For(0, K[ECone.L].Con.Count, i =>
      {
        for (int k = K[ECone.L].Pos[i], j = k + K[ECone.L].Con[i]; k < j; k++)
        {
          r[k] = invert ? y[k] / x[k] : x[k] * y[k];
        }
      });
      Parallel.For(0, K[ECone.Q].Con.Count, i =>
      {
        int pos = K[ECone.Q].Pos[i];
        int end = pos + K[ECone.Q].Con[i];
        // xy is the full dot product, xbyb the dot product without the first entry (e is zero
        // there), and det = x0^2 - |xb|^2.
        double x0 = x[pos], y0 = y[pos], xy = 0, xbyb = 0, det = 0;
        for (int k = pos; k < end; k++)
        {
          xy += x[k] * y[k];
          xbyb += (1 - e[k]) * x[k] * y[k];
          det += q[k] * x[k] * x[k];
        }
        if (!invert)
        {
          // Example: x = (2, 1) and y = (3, 1) give r = (7, 2*1 + 3*1) = (7, 5).
          for (int k = pos; k < end; k++)
            r[k] = e[k] * xy + (1 - e[k]) * (x0 * y[k] + y0 * x[k]);
        }
        else
        {
          // inverse of the arrow matrix of x applied to y
          det = Max(det, 1e-32);
          // det is clamped at 1e-32 to avoid division by zero. Example: x = (2, 1), y = (3, 1)
          // give det 3 and r = (5/3, -1/3); then x o r = (3, 1) = y.
          for (int k = pos; k < end; k++)
            r[k] = e[k] * (x0 * y0 - xbyb) / det + (1 - e[k]) * (-y0 * x[k] + det / x0 * y[k] + xbyb / x0 * x[k]) / det;
        }
      });
      return r;
    }
  }
}
