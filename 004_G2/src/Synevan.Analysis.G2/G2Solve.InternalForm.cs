/*
 * Turns the optimizer's answer back into analysis results and prepares data for the next solve.
 * Validate measures the equality residuals and unscales the dual vector through the stored row
 * norms and row maps. It derives α and the quadratic energies from the transformed blocks, turns
 * the error code and residual into Log["Solver Status"], and decides per phase whether the run
 * continues, retries or fails. ComposeElastic assembles the elastic program. FormAdpControls with
 * AssignControlValue builds nodal mesh-adaptivity fields on the background mesh. CheckStrain
 * chooses between the quadratic stress term and the initial-strain term, and SetPsiFactor ramps
 * the ψ factor down over the iterations of a first step or a retry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Synevan.Data;
using Synevan.Mesh;
using Sp.Agent.Core.Execution;
using Telmeza.Conic;
using Telmeza.Extensions;
using Telmeza.Transform;
using Telmeza.Mesh.D2;
using Telmeza.Fem;
using System;
using Synevan.Numeric;
using Ast_Reaction = Synevan.Localize.Resources.Anl;

namespace Synevan.Analysis.G2
{
    public partial class G2Solve
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ComposePlastic(SortedList<Object, Dictionary<ECone, Cone>> KC,
            SortedList<Object, Dictionary<ECone, CoordList>> AC,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> TC,
            SortedList<Object, Dictionary<int, double>> RT, int option = 0)
        {
            PermutedExecutionServices2.ExecuteMethod(this, "4ce35ce9fc2b44c095da991ed0c7f067", PermutationId,
                new object[] { KC, AC, RA, TC, RT, option }, null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void FormObjective(double multFct = -1, double quadFct = 1)
        {
            PermutedExecutionServices2.ExecuteMethod(this, "836363fc734342f2aa7520fce423d396", PermutationId,
                new object[] { multFct, quadFct }, null, null);
        } // FormObjective

        /// <summary>
        /// Assembles the elastic part of the conic program
        /// </summary>
        internal void ComposeElastic()
        {
            // Equality columns hold σ first, with the fixed-essential r columns appended after
            // them, so r's columns start at the σ block's column count.
            BE.Add(Asm.MS["Be,σ"], 0, 0, 0, false, true);
            BE.Add(Asm.MS["Be,r"], 0, BE.NumCol, 0, false, true);

            // Row scaling records ArowNrm for Validate and rescales RBE together with the rows.
            Scale(BE, null, RBE);

            if (Quad["σ"] != null) ScaleQuad("σ", Quad["σ"]);

            // The quadratic stress matrix becomes the quadratic objective, and the linear part c
            // starts at zero over all BE columns.
            Opt.C = Quad["σ"];
            Opt.c = new double[BE.NumCol];


            double[] f = new double[Var["σ′"].Length];
            if (useQuad.ContainsKey(EFEDofType.DisplacementGradient) && useQuad[EFEDofType.DisplacementGradient].Contains("σ")
                    && Quad.ContainsKey("σ"))
            {
                // With σ in the quadratic set, c gets −Quad σ·σ′ₒ, which together with the
                // quadratic term is the linear part of ½(σ − σ′ₒ)ᵀC(σ − σ′ₒ).
                Opt.c.Add(Quad["σ"].MultV(Var["σ′ₒ"]).Multiply(-1), 0);
            }
            if (useObj.ContainsKey(EFEDofType.DisplacementGradient) && useObj[EFEDofType.DisplacementGradient].Contains("∫Cᵢ·σ′ᵢ")
                && Var.ContainsKey("∫Cᵢ·σ′ᵢ"))
            {
                // The initial-strain term enters with factor −ConeScale; f is scratch storage
                // sized to σ′.
                Opt.c.Add(Var["∫Cᵢ·σ′ᵢ"].Multiply(-OptCtr[EOptControl.ConeScale], f), 0);
            }
            // Fixed-essential loads RBF are scaled by ConeScale and placed after the
            // displacement-gradient columns.
            if (useObj.ContainsKey(EFEDofType.FixedEssential) && useObj[EFEDofType.FixedEssential].Contains("uᶠ") &&
                RBF.Count > 0)
                Opt.c.Add(RBF.ToVector(Asm.Fem.TotDof[EFEDofType.FixedEssential]).Multiply(OptCtr[EOptControl.ConeScale]), Asm.Fem.TotDof[EFEDofType.DisplacementGradient]);
            Opt.D = null;
            // symmtr is passed to the products with C in Validate; ComposeFlow sets it true.
            Opt.symmtr = false;
        }

        // Export to Matlab
        public void Export()
        {
            // Writes a .m script to the working directory, replacing any existing file. It
            // contains size header lines, A as one-based row, column and value triplets, then b, c
            // and the cone sizes, and a final line that rebuilds A as a sparse matrix.
            StreamWriter stream = new StreamWriter("GeoXExport.m");
            using (stream)
            {
                stream.WriteLine("%%  A.row ={0,8:G}", Opt.A.NumRow);
                stream.WriteLine("%%  A.col ={0,8:G}", Opt.A.NumCol);
                stream.WriteLine("%%  A.nnz ={0,8:G}", Opt.A.NumNnz);
                stream.WriteLine("%%  K.f   ={0,8:G}", Opt.K[ECone.Zero].Con.Sum(-1));
                stream.WriteLine("%%  K.l   ={0,8:G}", Opt.K[ECone.Linear].Con.Sum(-1));
                stream.WriteLine("%%  K.q   ={0,8:G}", Opt.K[ECone.QuadraticVector].Con.Count);
                stream.WriteLine("%%  K.r   ={0,8:G}", Opt.K[ECone.RotatedQuadraticVector].Con.Count);
                stream.WriteLine("%%  K.s   ={0,8:G}", Opt.K[ECone.Matrix3x3].Con.Count);

                stream.WriteLine("iA=[");
                for (int Row = 0; Row < Opt.A.NumRow; Row++)
                {
                    // Row r's entries run from Idr[r] to Idr[r + 1] in Col and Cmp; indices are
                    // written one-based.
                    for (int j = Opt.A.Idr[Row]; j < Opt.A.Idr[Row + 1]; j++)
                        stream.WriteLine("{0,8:G}{1,8:G}{2,24:0.0000000000000000E+00}", Row + 1, Opt.A.Col[j] + 1, Opt.A.Cmp[j]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("b=[");
                for (int i = 0; i < Opt.b.Length; i++)
                {
                    stream.WriteLine("{0,24:0.0000000000000000E+00}", Opt.b[i]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("c=[");
                for (int i = 0; i < Opt.c.Length; i++)
                {
                    stream.WriteLine("{0,24:0.0000000000000000E+00}", Opt.c[i]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("K.f= {0,8:G}", Opt.K[ECone.Zero].Con.Sum(-1));
                stream.WriteLine("");

                stream.WriteLine("K.l= {0,8:G}", Opt.K[ECone.Linear].Con.Sum(-1));
                stream.WriteLine("");

                stream.WriteLine("K.q=[");
                for (int i = 0; i < Opt.K[ECone.QuadraticVector].Con.Count; i++)
                {
                    stream.WriteLine("{0,8:G}", Opt.K[ECone.QuadraticVector].Con[i]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("K.r=[");
                for (int i = 0; i < Opt.K[ECone.RotatedQuadraticVector].Con.Count; i++)
                {
                    stream.WriteLine("{0,8:G}", Opt.K[ECone.RotatedQuadraticVector].Con[i]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("K.s=[");
                for (int i = 0; i < Opt.K[ECone.Matrix3x3].Con.Count; i++)
                {
                    stream.WriteLine("{0,8:G}", Opt.K[ECone.Matrix3x3].Con[i]);
                }
                stream.WriteLine("];");
                stream.WriteLine("");

                stream.WriteLine("A=sparse(iA(:,1),iA(:,2),iA(:,3));");
            }
        }

        public bool Validate()
        {
            // On termination this returns false only when results already exist; otherwise the
            // solution is still evaluated.
            if (Progress.MustTerminate) { if (HasResults || Analysis.HasResults) return false; }
            DateTime tim1 = DateTime.Now;
            int errKod = 0;
            switch (SLEsolver)
            {
                case ESolver.Classic:
                case ESolver.Dense:
                    errKod = (Opt as Sonic).p.ErrKod;
                    break;
            }
            // Both residuals are the largest absolute entry of A·x − b divided by max(1, largest
            // |x|): one for the kept rows A, b, the other for the redundant rows Ar, br removed
            // during compression.
            double DualResidual = CheckEqualities(Opt.A, Opt.x, Opt.b);//dual var
            double PrimalResidual = CheckEqualities(Ar, Opt.x, br);//equavelant primal Var
            double[] ayB = null;
            // Dual values are unscaled by each row's norm. For degradation they stay in compressed
            // order. Otherwise each kept row's value goes back to its original row index inside
            // Bd,ε, using ArowFxd when nonzero, and the vector is divided by ConeScale·Hardening;
            // rows beyond Bd,ε are dropped.
            if (anlTyp == EAnalysisType.Degradation)
            {
                ayB = new double[Opt.A.NumRow].Init(0);
                for (int i = 0; i < (actRow?.Length ?? 0); i++)
                {
                    int r = actRow[i];
                    ayB[i] = Opt.y[i] * ArowNrm[r];
                }
                Opt.y = ayB;
            }
            else
            {
                ayB = new double[Asm.MS["Bd,ε"].NumRow].Init(0);
                for (int i = 0; i < (actRow?.Length ?? 0); i++)
                {
                    int r = actRow[i];
                    if (r < Asm.MS["Bd,ε"].NumRow)
                        ayB[r] = Opt.y[i] * (ArowFxd[r] == 0 ? ArowNrm[r] : ArowFxd[r]);
                }
                Opt.y = ayB.Divide(OptCtr[EOptControl.ConeScale] * OptCtr[EOptControl.Hardening]);
            }
            // α and the stress energy default to 0 when no block below supplies them.
            Val["α"] = Val["½∫∆σ′·C·∆σ′"] = 0;
            // x is multiplied by RBEnorm to undo ComposeMech's right-hand-side normalisation
            // before the derived values are computed.
            this.Opt.x = Opt.x.Multiply(RBEnorm);
            if (Asm.Fem.TotDof.ContainsKey(EFEDofType.PositiveScalars) && Asm.Fem.TotDof[EFEDofType.PositiveScalars] > 0)
            {
                var residual = T[EFEDofType.PositiveScalars].MultV(Opt.x).Minus(RT[EFEDofType.PositiveScalars].ToVector(T[EFEDofType.PositiveScalars].NumRow));
                // α is the summed residual of the positive-scalar transform rows, T·x − RT, times
                // Parameter1 and divided by the row count (at least 1).
                Val["α"] = residual.Sum() * OptCtr[EOptControl.Parameter1] / Math.Max(1, T[EFEDofType.PositiveScalars].NumRow);
            }
            if (Asm.Fem.TotDof.ContainsKey(EFEDofType.MultipleStress) && Asm.Fem.TotDof[EFEDofType.MultipleStress] > 0)
            {
                var residual = T[EFEDofType.MultipleStress].MultV(Opt.x).Minus(RT[EFEDofType.MultipleStress].ToVector(T[EFEDofType.MultipleStress].NumRow));
                // The multiple-stress and multiple-flux energies are the summed residuals of their
                // transform rows divided by ConeScale.
                Val["½∫∆σ′·C·∆σ′"] = residual.Sum() / OptCtr[EOptControl.ConeScale];
            }
            if (Asm.Fem.TotDof.ContainsKey(EFEDofType.MultipleFlux) && Asm.Fem.TotDof[EFEDofType.MultipleFlux] > 0)
            {
                var residual = T[EFEDofType.MultipleFlux].MultV(Opt.x).Minus(RT[EFEDofType.MultipleFlux].ToVector(T[EFEDofType.MultipleFlux].NumRow));
                Val["½∫q·Cq·q"] = residual.Sum() / OptCtr[EOptControl.ConeScale];
            }

            if (Opt.C != null)
            {
                Opt.y.Multiply(this.RBEnorm);
                // With an explicit C, the stress energy is recomputed as ½·xᵀCx/ConeScale and
                // replaces the transform value.
                Val["½∫∆σ′·C·∆σ′"] = 0.5 * Calc.DotProduct(Opt.x, Opt.C.MultV(Opt.x, null, 0, -1, null, Opt.symmtr)) / OptCtr[EOptControl.ConeScale];
            }
            Val["Residual"] = Math.Max(DualResidual, PrimalResidual);
            // Error codes 0 and −1 are graded by residual: below 1e-4 gives Converged, below 1e-2
            // Unknown, otherwise NotConverged, so 5e-3 gives Unknown. Codes 1, 2 and 3 give
            // Infeasible, Infinite and Unknown; any other code keeps the previous status.
            switch (errKod)
            {
                case -1:
                case 0:
                    if (Val["Residual"] < 1e-4) Log["Solver Status"] = Ast_Reaction.Sol_Converged;
                    else if (Val["Residual"] < 1e-2) Log["Solver Status"] = Ast_Reaction.Sol_Unknown;
                    else Log["Solver Status"] = Ast_Reaction.Sol_NotConverged;
                    break;
                case 1:
                    Log["Solver Status"] = Ast_Reaction.Sol_Infeasible;
                    break;
                case 2:
                    Log["Solver Status"] = Ast_Reaction.Sol_Infinite;
                    break;
                case 3:
                    Log["Solver Status"] = Ast_Reaction.Sol_Unknown;
                    break;
            }
            // The back transformation runs after the status is set and before the phase checks.
            BackTransformVar();
            DateTime tim2 = DateTime.Now;
            if (stream != null)
                stream.WriteLine("TIME_FINALIZE: {0}", (tim2 - tim1).TotalSeconds);
            // Stochastic runs add the run number to each message.
            string aa = this.Analysis.Stochastic ? ", Run " + this.Analysis.run.ToString() : "";
            switch (anlPhs)
            {
                // Seepage fails on an infeasible or infinite status; K0-type phases fail on the
                // same statuses with a fixed message.
                case EAnalysisPhase.Seepage:
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                            ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is " + Log["Solver Status"],
                            EProgressIcon.Error);
                        return false;
                    }
                    break;
                case EAnalysisPhase.K0:
                case EAnalysisPhase.Bishop:
                case EAnalysisPhase.DegradationSmoothing:
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa + ": Problem is unstable under K0 loading", EProgressIcon.Error);
                        return false;
                    }
                    break;
                case EAnalysisPhase.StrengthReduction:
                    // Strength reduction only warns; PhaseDone turns the status into stability
                    // bounds.
                    if (Log["Solver Status"] == Ast_Reaction.Sol_NotConverged || Log["Solver Status"] == Ast_Reaction.Sol_Unknown)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                            ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is " + Log["Solver Status"],
                            EProgressIcon.Warning);
                    }
                    break;
                case EAnalysisPhase.ElasticLoad:
                case EAnalysisPhase.Lower:
                    // ElasticLoad and Lower fail on infeasible or not converged and warn on
                    // unknown.
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_NotConverged)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                            ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is " + Log["Solver Status"],
                            EProgressIcon.Error);
                        return false;
                    }
                    else if (Log["Solver Status"] == Ast_Reaction.Sol_Unknown)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                            ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is " + Log["Solver Status"],
                            EProgressIcon.Warning);
                    }
                    break;
                case EAnalysisPhase.Relaxation:
                case EAnalysisPhase.Relative:
                case EAnalysisPhase.Multiplier:
                case EAnalysisPhase.ShortTerm:
                case EAnalysisPhase.LongTerm:
                case EAnalysisPhase.Consolidation:
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite ||
                        Log["Solver Status"] == Ast_Reaction.Sol_NotConverged)
                    {
                        // A failure with Reset already set, or under associated flow, is final,
                        // except that Multiplier carries on without an error. A first failure
                        // under non-associated flow starts one retry: the state rolls back, the
                        // histories reset, the ψ factor becomes 0.99, and stpItr becomes 0 so the
                        // step restarts.
                        if (Reset || this.Analysis.FlowRule == EFlowRule.Associated)
                        {
                            if (anlPhs != EAnalysisPhase.Multiplier)
                            {
                                Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                                    ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is Infeasible", EProgressIcon.Error);
                                return false;
                            }
                        }
                        else
                        {
                            Reset = true;
                            ResetVar();
                            Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆uᶦᵗʳ²"] = Double.MaxValue;
                            Val["αᶦᵗʳ"] = Val["αᶦᵗʳ²"] = Double.MaxValue;
                            psiFct = 0.99;
                            stpItr = 0;
                        }
                    }
                    // An unknown status is only a warning in these phases.
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Unknown)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + aa +
                        ": Phase " + this.anlPhs.ToString() + " of " + this.anlTyp.ToString() + " problem is " + Log["Solver Status"],
                        EProgressIcon.Warning);
                    }
                    break;
            }
            return true;
        }

        internal double CheckEqualities(Sparse A, double[] x, double[] rhs = null, int str = 0, int stp = -1, string xName = null)
        {
            // Returns the largest absolute entry of A·x − rhs, or of A·x without rhs, divided by
            // max(1, largest |x|); for x = (0.5) the divisor stays 1. A null matrix or null
            // product gives 0, and a non-null xName prints the value to the console.
            double residual = 0;
            double r = Math.Max(1, x.MaxValAbs());
            if (A != null)
            {
                double[] yA = A.MultV(x, null, str, stp, null, false);
                if (yA != null)
                {
                    if (rhs != null)
                        residual = yA.Minus(rhs).MaxValAbs() / r;
                    else
                        residual = yA.MaxValAbs() / r;
                }
            }
            if (xName != null)
                Console.WriteLine("{0} VIOLATES EQU-S BY {1}", xName, residual);
            return residual;
        }

        /// <summary>
        /// Transforms': ε -> ε + s∆ε - on the state Variables of the Material
        /// σ -> σ + ∆RF*∆σ & Reduce them some degree called σᵗ
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BackTransformVar()
        {
            PermutedExecutionServices2.ExecuteMethod(this, "6c8b0d0ac3594c4590be940b5b732a3c", PermutationId,
                new object[0], null, null);
        } // BackTransformVar

        public void PostSolve()
        {
            // Nothing is unscaled or formed unless results exist.
            if (HasResults)
            {
                // With step adaptivity, every analysis type present is unscaled; otherwise only
                // this instance's type and phase.
                if (adaptStep)
                {
                    foreach (EAnalysisType type in Analysis.Analyses.Keys)
                    {
                        if (type == EAnalysisType.Degradation)
                        {
                            Asm.FormEffectiveWeights(EScalingAction.Unscale);
                            Asm.SetPressureBand();
                        }
                        else
                        {
                            Asm.FormVars(Var, Val, Par, type, anlPhs, EScalingAction.Unscale);
                        }
                    }
                    // only formsummary for main analysis. must be revised later.
                    if (this.Analysis.Stochastic && anlTyp == this.Analysis.Type)
                        G2Extensions.FormProgressSummary(Analysis);
                }
                else
                {
                    Asm.FormVars(Var, Val, Par, this.anlTyp, this.anlPhs, EScalingAction.Unscale);
                    // only formsummary for main analysis. must be revised later.
                    if (this.Analysis.Stochastic && anlTyp == this.Analysis.Type && this.Analysis.adpItr == this.Analysis.adpNum)
                        G2Extensions.FormProgressSummary(Analysis);
                }
                // Adaptivity control for last iteration (after solve)
                if (this.Analysis.Adapt && this.Analysis.adpItr < this.Analysis.adpNum)
                {
                    // Controls for the next adaptation pass are formed only while passes remain.
                    // The main analysis uses the configured control: Flow stands for saturation
                    // (weight 0.8·|1 − min|fˢ||) plus flow energy (0.2), and any other name gets
                    // weight 1. Secondary types use SecondaryAdaptivityWeight, default 0.5, with
                    // controls chosen per type.
                    Dictionary<string, AdaptControl> ctrLst = new Dictionary<string, AdaptControl>();
                    if (anlTyp == Analysis.Type)
                    {
                        string adpCtr = Info.GetValue("AdaptivityControl")?.ToString();
                        object adapt = EAdaptivityOption.Average;
                        if (adpCtr != null && adapt != null)
                        {
                            if (adpCtr == "Flow")
                            {
                                ctrLst.Add("Saturation", new AdaptControl(EAdaptivityOption.Average, 0.8 * Math.Abs(1 - Var["fˢ"].MinValAbs()), 0));
                                ctrLst.Add("FlowEnergy", new AdaptControl(EAdaptivityOption.Average, 0.2, 0));
                            }
                            else ctrLst.Add(adpCtr, new AdaptControl((EAdaptivityOption)adapt, 1.0, 0));
                        }
                    }
                    else
                    {
                        object subwgt = Info.GetValue("SecondaryAdaptivityWeight");
                        double subWgt = subwgt != null ? (double)subwgt : 0.5;

                        switch (anlTyp)
                        {
                            case EAnalysisType.Displacement:
                                ctrLst.Add("ElasticEnergy", new AdaptControl(EAdaptivityOption.Average, subWgt, 0));
                                break;
                            case EAnalysisType.Degradation:
                                ctrLst.Add("Saturation", new AdaptControl(EAdaptivityOption.Average, subWgt * Math.Abs(1 - Var["fˢ"].MinValAbs()), 0));
                                ctrLst.Add("FlowEnergy", new AdaptControl(EAdaptivityOption.Average, 0.5 * subWgt, 0));
                                break;
                            case EAnalysisType.Capacity:
                            case EAnalysisType.Creep:
                            case EAnalysisType.Consolidation:
                                ctrLst.Add("ShearPower", new AdaptControl(EAdaptivityOption.Average, subWgt, 0));
                                break;
                        }
                    }
                    FormAdpControls(ctrLst);
                }
            }

            // Both optimizer systems release their matrices whether or not results exist.
            if (Opt.SLE != null) Opt.SLE.Release(Opt.D);
            if (Opt.SLA != null) Opt.SLA.Release(Opt.PA);

        }

        /// <summary>
        /// Updated the adaptivity control vectors
        /// </summary>
        public void FormAdpControls(Dictionary<string, AdaptControl> ctrLst = null)
        {
            // A null list leaves the background controls unchanged.
            if (ctrLst == null)
                return;
            int n;
            int dim = Asm.Fem.Mesh.Dim;
            Back back = Asm.Fem.Mesh.Bck;
            string ctrTyp;
            EFEDofType dofTyp;
            // avrCnt counts contributions per background node; it is created once and shared by
            // all controls in the call.
            double[] avrCnt = new double[back.NodSze.Count].Init(0.0);
            // Standard element families look up each node's coordinate in the background simplex;
            // otherwise values are spread over all simplex nodes.
            bool match = Asm.Fem.Info.ElementFamily == EElementFamily.Standard;
            foreach (string ctr in ctrLst.Keys)
            {
                ctrTyp = ctr;
                // ShearPower switches to TotalPower when the shear-power field has a clearly
                // negative entry, below −1e-4 times its maximum. A maximum of 100 and a minimum of
                // −0.02 switch, since −0.02 < −0.01.
                if (ctrTyp == "ShearPower" && Var["∫dσ′·d∆εᵈ"].MinVal() < -0.0001 * Var["∫dσ′·d∆εᵈ"].MaxVal())
                {
                    ctrTyp = "TotalPower";
                }
                // Each control replaces any earlier one of the same name with a zeroed array over
                // the background nodes.
                back.AdpCtr[ctrTyp] = new AdaptControl(ctrLst[ctr].Opt, ctrLst[ctr].Wgh, 0);
                back.AdpCtr[ctrTyp].Var = new double[back.NodSze.Count];
                foreach (D2Domain dom in Asm.Fem.Elt.Keys)
                {
                    foreach (EFEType femTyp in Asm.Fem.Elt[dom].Keys)
                    {
                        // Only SolidDrained element types contribute.
                        if (femTyp == EFEType.SolidDrained)
                        {
                            foreach (G2FElement elt in Asm.Fem.Elt[dom][femTyp])
                            {
                                switch (ctrTyp)
                                {
                                    case "Strain":
                                        dofTyp = EFEDofType.DisplacementGradient;
                                        Dictionary<EFEDof, int> u = FENode.Dof[femTyp][dofTyp];
                                        int no = u.Count;
                                        double[] ε = new double[no];
                                        // Only the first min(dom.Lvl + 1, node count) nodes of
                                        // each element contribute.
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            // The in-plane strain components form a symmetric 2×2
                                            // tensor; Jacobi gives its eigenvalues, and after
                                            // sorting et[0] becomes the control value.
                                            ε = Var["ε"].CopyTo(ε, nod.Str, nod.Str + no, -nod.Str, 0, 1);
                                            var et = new double[dim];
                                            var inv = new double[dim, dim];
                                            var mat = new double[dim, dim];
                                            mat[0, 0] = ε[u[EFEDof.ESmassInplane_1]];
                                            mat[1, 1] = ε[u[EFEDof.ESmassInplane_2]];
                                            mat[0, 1] = ε[u[EFEDof.ESmassAntiSym]];
                                            mat[1, 0] = mat[0, 1];
                                            NumMethods.Jacobi(mat, dim, et, inv, 50);
                                            NumMethods.EigenSort(dim, et, inv, false);
                                            AssignControlValue(back, elt, nod, ctrTyp, et[0], avrCnt, match);
                                        }
                                        break;
                                    case "Multiplier":
                                        dofTyp = EFEDofType.DisplacementGradient;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            AssignControlValue(back, elt, nod, ctrTyp, Var["λ"][nod.ID], avrCnt, match);
                                        }
                                        break;
                                    case "ElasticEnergy":
                                        dofTyp = EFEDofType.DisplacementGradient;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            // Energy and power controls divide each element's
                                            // integrated value by the element size Smp.Sze, giving
                                            // a density; element IDs are one-based.
                                            AssignControlValue(back, elt, nod, ctrTyp, Var["∫∆σ′·∆εᵉ"][elt.ID - 1] / elt.Smp.Sze, avrCnt, match);
                                        }
                                        break;
                                    case "TotalPower":
                                        dofTyp = EFEDofType.DisplacementGradient;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            AssignControlValue(back, elt, nod, ctrTyp,
                                                Var["∫σ′·∆εᵈ"][elt.ID - 1] / elt.Smp.Sze, avrCnt, match);
                                        }
                                        break;
                                    case "ShearPower":
                                        dofTyp = EFEDofType.DisplacementGradient;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            AssignControlValue(back, elt, nod, ctrTyp,
                                                Var["∫dσ′·d∆εᵈ"][elt.ID - 1] / elt.Smp.Sze, avrCnt, match);
                                        }
                                        break;
                                    case "Saturation":
                                        dofTyp = EFEDofType.SaturatedFlow;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            // Saturation uses |SSˢ| at the node, indexed by node
                                            // ID.
                                            AssignControlValue(back, elt, nod, ctrTyp, Math.Abs(Var["SSˢ"][nod.ID]), avrCnt, match);
                                        }
                                        break;
                                    case "FlowEnergy":
                                        dofTyp = EFEDofType.SaturatedFlow;
                                        n = Math.Min(dom.Lvl + 1, (elt.Nod[dofTyp]).Length);
                                        for (int i = 0; i < n; i++)
                                        {
                                            FENode nod = elt.Nod[dofTyp][i];
                                            AssignControlValue(back, elt, nod, ctrTyp,
                                                Var["∫qˢ·∆hˢ"][elt.ID - 1] / elt.Smp.Sze, avrCnt, match);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                // Sums are divided by their counts, clamped to at least 1, so nodes without
                // contributions stay 0.
                for (int i = 0; i < back.NodSze.Count; i++)
                    back.AdpCtr[ctrTyp].Var[i] /= Math.Max(1, avrCnt[i]);
                // Entries smaller than max·1e-16 are raised to that value, so no node is exactly
                // zero. A control whose largest value is at most 1e-12 is removed, and AdaptDone
                // cancels adaptivity when none remain.
                double v = back.AdpCtr[ctrTyp].Var.MaxValAbs();
                var eps = v * 1e-16;
                if (v > 1e-12)
                {
                    for (int i = 0; i < back.NodSze.Count; i++)
                        if (Math.Abs(back.AdpCtr[ctrTyp].Var[i]) < eps) back.AdpCtr[ctrTyp].Var[i] = eps;
                }
                else back.AdpCtr.Remove(ctrTyp);
            }
        }
        internal void AssignControlValue(Back back, G2FElement elt, FENode nod, string ctrTyp, double ctrVal, double[] avrCnt, bool match)
        {
            // Adds one value and one count to background nodes. When match is set and FindNode
            // returns a non-negative index, they go to the single node at the FE node's
            // coordinates; otherwise they go to every node of the element's background simplex.
            int id ;
            DSimplex smp = elt.Smp;
            if (match)
            {
                if ((id = smp.FindNode(nod.Crd)) >= 0)
                {
                    back.AdpCtr[ctrTyp].Var[id] += ctrVal;
                    avrCnt[id] += 1;
                    return;
                }
            }
            for (int i = 0; i < smp.Nod.Length; i++)
            {
                id = smp.Nod[i].ID;
                back.AdpCtr[ctrTyp].Var[id] += ctrVal;
                avrCnt[id] += 1;
            }
        }
        /// <summary>
        /// Performs all of the function required to step to the next iteration
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StepUpdate()
        {
            PermutedExecutionServices2.ExecuteMethod(this, "9af1f69c05024939b49460417de1264c", PermutationId,
                new object[0], null, null);
        } // StepUpdate()

        /// <summary>
        /// Switches the objective between the quadratic stress term and the initial strain term
        /// and returns the update option
        /// </summary>
        public int CheckStrain()
        {
            // firstStrain selects the quadratic stress term and fullStrain the initial-strain
            // objective. Both start from the analysis' strain option, and the first step of some
            // phases overrides them.
            bool firstStrain = this.Analysis.StrainOption == EStrainOption.First;
            bool fullStrain = this.Analysis.StrainOption == EStrainOption.All;
            bool determinePsi = true;
            // The return value defaults to 4 and becomes 1 when the objective-function cones are
            // dropped or objective terms are in use.
            int ret = 4;
            if (phsStp == 1)
            {
                switch (anlPhs)
                {
                    case EAnalysisPhase.K0:
                    case EAnalysisPhase.Bishop:
                    case EAnalysisPhase.DegradationSmoothing:
                        // First steps of K0-type phases always use the quadratic stress term.
                        firstStrain = true;
                        fullStrain = false;
                        break;
                    case EAnalysisPhase.ElasticLoad:
                    case EAnalysisPhase.Relaxation:
                    case EAnalysisPhase.Stepping:
                    case EAnalysisPhase.Multiplier:
                    case EAnalysisPhase.ShortTerm:
                        // After a material change, the first step of these phases switches to the
                        // initial-strain term without recomputing ∫Cᵢ·σ′ᵢ.
                        if (Analysis.MaterialChange) { firstStrain = false; fullStrain = true; determinePsi = false; }
                        break;
                    case EAnalysisPhase.Consolidation:
                        determinePsi = false;
                        break;
                }
            }
            if (firstStrain)
            {
                Var.Remove("∫Cᵢ·σ′ᵢ");
                useObj[EFEDofType.DisplacementGradient].Remove("∫Cᵢ·σ′ᵢ");
                useQuad[EFEDofType.DisplacementGradient].Add("σ");
                // With no objective term left, CO is cleared and the objective-function cones are
                // removed.
                if (useObj.Values.All(v => v.Count == 0))
                {
                    CO = null;
                    if (K.ContainsKey(EFEDofType.ObjectiveFunction))
                    {
                        K.Remove(EFEDofType.ObjectiveFunction);
                        ret = 1;
                    }
                }
            }
            if (fullStrain)
            {
                useObj[EFEDofType.DisplacementGradient].Add("∫Cᵢ·σ′ᵢ");
                useQuad[EFEDofType.DisplacementGradient].Remove("σ");
                if (determinePsi)
                {
                    // For instantaneous displacement analyses the term is C·σ′; otherwise C·σ′ is
                    // multiplied by C once more. Both are then mapped through STC,σ, while Cᵢ·σ′ᵢ
                    // uses Cn,σ.
                    Var["∫Cᵢ·σ′ᵢ"] = (Analysis.Type == EAnalysisType.Displacement && Analysis.TimeScope == ETimeScope.Instantaneous ?
                        Asm.MS["C,σ"].MultV(Var["σ′"]) :
                        Asm.MS["C,σ"].MultV(Var["σ′"]).MultM(Asm.MS["C,σ"])).MultM(Asm.MS["STC,σ"]);
                    Var["Cᵢ·σ′ᵢ"] = Asm.MS["Cn,σ"].MultV(Var["σ′"]);
                }
            }
            // Fixed-essential objective terms count only on the first iteration.
            if (useObj.ContainsKey(EFEDofType.DisplacementGradient) && useObj[EFEDofType.DisplacementGradient].Count > 0)
                ret = 1;
            else if (useObj.ContainsKey(EFEDofType.FixedEssential) && useObj[EFEDofType.FixedEssential].Count > 0 && stpItr == 1)
                ret = 1;
            return ret;
        }
        /// <summary>
        /// Performs all of the function required to step to the next iteration of the current step
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IterateUpdate(bool stepUpdate = false)
        {
            return (bool)PermutedExecutionServices2.ExecuteMethod(this, "548baaa9da8747c1a62191b7e2de3f8f", PermutationId,
                new object[] { stepUpdate }, null, null);
        } // void IterateUpdate()

        internal void UpdateQuadStress()
        {
            // The elastic matrices are set for the phase before they are copied.
            Asm.SetElastic(anlPhs);
            switch (anlPhs)
            {
                case EAnalysisPhase.K0:
                case EAnalysisPhase.Bishop:
                case EAnalysisPhase.DegradationSmoothing:
                    // K0-type phases build the quadratic term from the K0 matrices through STK0,σ;
                    // other phases copy C,σ and Cn,σ. Tran["σ"] is the same object as Quad["σ"]
                    // until FormTransformQuadStress replaces it with a block-reduced copy.
                    Quad["σ"] = Asm.MS["K0,σ"].Copy(true).MultM(Asm.MS["STK0,σ"], null, false, true);
                    Tran["σ"] = Quad["σ"];
                    Norm["σ"] = Asm.MS["K0n,σ"].Copy(true).MultM(Asm.MS["STK0,σ"], null, false, true);
                    break;
                default:
                    Quad["σ"] = Asm.MS["C,σ"].Copy(true);
                    Tran["σ"] = Quad["σ"];
                    Norm["σ"] = Asm.MS["Cn,σ"].Copy(true);
                    break;
            }
            if (Tran["σ"] != null && !Tran["σ"].IsEmpty)
            {
                // QuadCmp keeps a copy of the component values and is reallocated only when the
                // length changes.
                if (!QuadCmp.ContainsKey("σ") || QuadCmp["σ"].Length != Tran["σ"].Cmp.Length)
                    QuadCmp["σ"] = new double[Tran["σ"].Cmp.Length];
                QuadCmp["σ"] = Tran["σ"].Cmp.CopyTo(QuadCmp["σ"]);
            }
        }

        public void IterateClear()
        {
            // Damping is cleared only when nodal damping data exists.
            if (Asm.NodDmp != null) Asm.ClearDamping();
        }

        public double SetPsiFactor(int stpItr, EAnalysisPhase anlPhs)
        {
            // The ψ factor is nonzero only in the listed phases, and there only on the first step
            // or during a retry. The first iteration gives 1, and each later one subtracts psiRate
            // (default 0.5) from the current psiFct, floored at 0: 1, 0.5, 0. The iteration test
            // reads the field this.stpItr.
            switch (anlPhs)
            {
                case EAnalysisPhase.Relaxation:
                case EAnalysisPhase.Relative:
                case EAnalysisPhase.Multiplier:
                case EAnalysisPhase.ShortTerm:
                case EAnalysisPhase.LongTerm:
                case EAnalysisPhase.Consolidation:
                    object psiRate = Info.GetValue("psiRate");
                    double rate = psiRate != null ? (double)psiRate : 0.5;
                    if (phsStp != 1 && !Reset) return 0;
                    return this.stpItr != 1 ? Math.Max(0, psiFct - rate) : 1;
            }
            return 0;
        }
    }
}
