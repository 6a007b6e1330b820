/*
 * Runs an analysis as three nested loops. Execute walks the phases and repeats steps inside each
 * phase; within a step, StepIterate repeats optimizer solves until StepDone accepts an iteration.
 * After each step, AdaptDone may rebuild the mesh and rerun the same step. PhaseDone then books
 * the step's energies and work, stores the converged state in the arrays ending in ₒ, and decides
 * whether another step follows. All of these methods share the Var array and Val scalar
 * dictionaries, the OptCtr controls, the counters phsStp, stpItr and adpItr, and the status text
 * Log["Solver Status"] that Validate writes after every solve. PreSolve must run before the first
 * phase, PrePhase once per phase, and PostSolve after the last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Telmeza.Extensions;
using Telmeza.Mesh.D2;
using Telmeza.Conic;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;
using Ast_Reaction = Synevan.Localize.Resources.Anl;

namespace Synevan.Analysis.G2
{
    public partial class G2Solve
    {
        /// <summary>
        /// Executes the solution of a multi phase analysis
        /// </summary>
        /// <param name="phases">The phases to solve</param>
        /// <returns>True if it was executed successfully</returns>
        public bool Execute(List<EAnalysisPhase> phases)
        {
            // stop carries the solved flag of the last StepIterate call out of the loops and
            // becomes the return value, so true means the final step was solved.
            bool stop = false;
            // The solver is formed once for the whole phase list before any phase starts;
            // AdaptDone calls PreSolve again without phases after a remesh.
            PreSolve(phases);
            foreach (EAnalysisPhase phase in phases)
            {
                // anlPhs and phsStp are fields rather than locals because StepIterate, StepDone,
                // CheckStepSize, Validate and PhaseDone all read them; phsStp restarts at 1 for
                // every phase.
                this.anlPhs = phase;
                this.phsStp = 1;
                // A false PrePhase sets stop, so the step loops below are skipped for this phase.
                // Because stop is then true, the break further down does not fire and the loop
                // goes on to the next phase.
                stop = !PrePhase();
                // maxStp is a local copy of NumStp passed by reference to PhaseDone, which may
                // raise it by one; NumStp itself stays unchanged for the progress percentages.
                int maxStp = NumStp;

                if (!stop)
                {
                    do
                    {
                        // Each step starts a fresh remeshing count at 1 and clears adapted, so
                        // AdaptDone counts passes per step and FormPlots learns whether this step
                        // ran on a rebuilt mesh.
                        adpItr = 1; adapted = false;
                        do
                        {
                            // The inner loop repeats the whole step on a new mesh whenever
                            // AdaptDone returns false; the outer loop moves to the next step until
                            // PhaseDone returns true.
                            stop = StepIterate();
                        } while (!AdaptDone(phsStp, ref adpItr, adpNum, stop));
                    } while (!PhaseDone(ref phsStp, ref maxStp, stop));
                }
                // After the phase, stop holds the last StepIterate result, so a step that was not
                // solved skips all remaining phases.
                if (!stop) break;
            }
            // PostSolve runs whether or not the phases finished, so the optimizer systems are
            // released and, when results exist, adaptivity controls are formed.
            PostSolve();
            return stop;
        }

        /// <summary>
        /// Iterates the optimizer within the current step
        /// </summary>
        /// <returns>True if the step was solved</returns>
        public bool StepIterate()
        {
            // Returns false at once when Validate rejects a solution or the run is terminated;
            // otherwise it returns the solved flag that StepDone writes through its ref parameter
            // on the final iteration.
            bool stop = false;
            // StpMaxItr is static, so the iteration limit for a phase is shared by every G2Solve
            // instance, including the one AdaptDone creates for the seepage solve.
            int maxItr = StpMaxItr[anlPhs];
            // stpItr is a field because StepDone advances it and CheckStepSize and Validate may
            // reset it to 0 to restart the step; StepDone's increment then brings it back to 1.
            stpItr = 1;
            do
            {
                // Only the Classic and Dense solvers have a solve branch; any other SLEsolver
                // value skips the optimizer but still runs Validate and StepDone.
                switch (SLEsolver)
                {
                    case ESolver.Classic:
                    case ESolver.Dense:
                        (Opt as Sonic).Solve(stream, progress["Iterate"], Progress, newSolve);
                        break;
                }
                // Validate interprets the optimizer result and sets Log["Solver Status"], which
                // StepDone and PhaseDone test afterwards; a false return from Validate leaves the
                // step unsolved.
                if (!Validate() || Progress.MustTerminate) return false;
            } while (!StepDone(ref stpItr, ref maxItr, ref stop));
            return stop;
        }

        /// <summary>
        /// Determines whether the mesh adaptation is done or continues
        /// </summary>
        /// <param name="phsStp">The current phase step</param>
        /// <param name="adpItr">The current adaptation-pass</param>
        /// <param name="adpNum">The maximum number of adaptation-passes</param>
        /// <param name="solved">Was the last solve successful or not</param>
        /// <returns>Was the adaptation done or not</returns>
        public bool AdaptDone(int phsStp, ref int adpItr, int adpNum, bool solved)
        {
            // An unsolved step ends adaptation at once by returning true, so Execute goes straight
            // to PhaseDone with the failure.
            if (!solved) return true;
            bool ret = true;
            // adaptStep is cleared further down when no control variable shows variation, which
            // disables remeshing for the rest of this instance's run.
            if (adaptStep)
            {
                // Remeshing is considered only on every adpFrq-th step counted from the first:
                // with adpFrq = 3, steps 1, 4 and 7 qualify. An adpFrq of 0 turns it off and keeps
                // the modulo from dividing by zero.
                if (adpFrq > 0 && (phsStp - 1) % adpFrq == 0)
                {
                    // adpItr is pre-incremented before the comparison. With adpNum = 3 the calls
                    // see 2 and 3, remeshing twice, and then 4 > 3 ends adaptation, so a
                    // qualifying step is remeshed adpNum − 1 times.
                    ret = ++adpItr > adpNum;
                    if (!ret)
                    {
                        // Variables are unscaled before the controls are formed, so the nodal
                        // control values are in physical units.
                        Asm.FormVars(Var, Val, Par, anlTyp, anlPhs, EScalingAction.Unscale);

                        // The configured control name gets weight Val["|∆εᵖ|"] when that scalar
                        // exists and 0.5 otherwise. ElasticEnergy is then added with weight
                        // Val["|∆εᵉ|"] or 0.5, unless it already is the configured control.
                        string adpCtr = Info.GetValue("AdaptivityControl")?.ToString();
                        EAdaptivityOption adpOpt = EAdaptivityOption.Average;
                        Dictionary<string, AdaptControl> ctrLst = new Dictionary<string, AdaptControl>();
                        if (adpCtr != null) ctrLst[adpCtr] = new AdaptControl(adpOpt, Val.ContainsKey("|∆εᵖ|")?Val["|∆εᵖ|"]:0.5, 0);
                        if (!ctrLst.ContainsKey("ElasticEnergy"))
                            ctrLst["ElasticEnergy"] = new AdaptControl(EAdaptivityOption.Average, Val.ContainsKey("|∆εᵉ|") ? Val["|∆εᵉ|"] : 0.5, 0);

                        // With a degradation analysis present, saturation and flow-energy controls
                        // are added. The saturation weight is subWgt·|1 − min|fˢ||: subWgt 0.5
                        // with a smallest |fˢ| of 0.2 gives 0.4, while a fully saturated field
                        // (minimum 1) gives weight 0.
                        if (Analysis.Analyses.ContainsKey(EAnalysisType.Degradation))
                        {
                            Asm.FormEffectiveWeights(EScalingAction.Unscale);
                            Asm.SetPressureBand();
                            object subwgt = Info.GetValue("SecondaryAdaptivityWeight");
                            double subWgt = subwgt != null ? (double)subwgt : 0.5;
                            ctrLst.Add("Saturation", new AdaptControl(adpOpt, subWgt * Math.Abs(1 - Var["fˢ"].MinValAbs()), 0));
                            ctrLst.Add("FlowEnergy", new AdaptControl(adpOpt, 0.5 * subWgt, 0));
                        }

                        // FormAdpControls writes each control into the background mesh's AdpCtr
                        // and drops those whose nodal values all stay at or below 1e-12, which is
                        // what the count test below detects.
                        FormAdpControls(ctrLst);

                        // if there isn't variation for none of the control variables halt adaptivity
                        if (Analysis.Mesh.Bck.AdpCtr.Count == 0)
                        {
                            Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name +
                                ": Mesh adaptivity is cancelled due to zero control variable", EProgressIcon.Warning);
                            // Clearing adaptStep stops any later remeshing, and returning true
                            // ends the adaptation loop for this step.
                            adaptStep = false;
                            return true;
                        }

                        // keep the old FEM model and its variables
                        G2FEM oldFem = Analysis.Fem;
                        // The old model and its variable arrays are held so their values can be
                        // transferred after Analysis.Mesh and Analysis.Fem are replaced below.
                        Dictionary<string, double[]> oldVar = Analysis.Var;

                        // OptCeiling and StepLength are divided by the Work scale factor before
                        // the rebuild and multiplied by it again afterwards. If the rebuild
                        // changes that factor, the two controls come back in the new scale: 10
                        // with a factor of 2 is stored as 5, and with a new factor of 4 returns as
                        // 20.
                        OptCtr[EOptControl.OptCeiling] /= Tables.SclFct["Work"];
                        OptCtr[EOptControl.StepLength] /= Tables.SclFct["Work"];

                        // A termination request here ends adaptation before the mesh is rebuilt.
                        if (Progress.MustTerminate) return true;

                        // update the mesh and the FEM model
                        Analysis.Mesh = new SimplexMesh(Analysis.Graph, Info).Build(Analysis.Mesh);
                        Analysis.Fem = new G2FEM(Analysis).Build(Analysis.Analyses);

                        //store initial variables
                        if (phsStp == 1 && StoIni == null)
                        {
                            // Initial variables are stored only once, on the first step and only
                            // while nothing is stored yet. StoIni is mapped back onto the model by
                            // MapFromFemAveraged at phase ends, and PhaseDone clears it when a
                            // following phase should not use it.
                            MapLstIni = Analysis.Fem.FormVarIniMapList(Var, null);
                            MapLstVar = Analysis.Fem.FormVarMapList(Var, this.anlTyp, null);
                            // Joints of the old mesh are split for the averaged store and unsplit
                            // right after it, leaving the old mesh as it was.
                            oldFem.Mesh.SplitJoints();
                            StoIni = new Store().StoreVarAveraged(oldFem, oldVar, MapLstIni, Analysis.Fem.Mesh.SclFct);
                            oldFem.Mesh.UnsplitJoints();
                        }

                        // Restores the two controls divided above, now using the factor in force
                        // after the rebuild.
                        OptCtr[EOptControl.OptCeiling] *= Tables.SclFct["Work"];
                        OptCtr[EOptControl.StepLength] *= Tables.SclFct["Work"];

                        // transfer the old variables to the new freshly meshed model
                        object MapVars = Info.GetValue("MappingScheme");
                        // The mapping scheme defaults to ByElement when the setting is absent.
                        EMappingScheme mapScheme = MapVars != null ? (EMappingScheme)MapVars : EMappingScheme.ByElement;
                        // The stopwatch measures only the variable transfer, which is logged below
                        // as TIME_MATCH in minutes, seconds and hundredths.
                        Stopwatch watch = new Stopwatch();
                        watch.Reset();
                        watch.Start();
                        // Under these conditions the stored initial values are mapped first,
                        // before the scheme-specific transfer of the old variables below.
                        if (useObj.ContainsKey(EFEDofType.DisplacementGradient) && useObj[EFEDofType.DisplacementGradient].Count > 0
                            || Analysis.TimeScope == ETimeScope.Sustained
                            || Analysis.Hardening
                            || anlPhs == EAnalysisPhase.Relative)
                        {
                            Analysis.Fem.MapFromFemAveraged(Analysis.Var, StoIni, null, null, null);
                        }
                        // ByElement transfers with MapFromFem using MapLstVar; ByNode uses the
                        // nodal averaging routine with the old model in place of StoIni.
                        switch (mapScheme)
                        {
                            case EMappingScheme.ByElement:
                                Analysis.Fem.MapFromFem(Analysis.Var, oldFem, oldVar, MapLstVar);
                                break;
                            case EMappingScheme.ByNode:
                                Analysis.Fem.MapFromFemAveraged(Analysis.Var, null, oldFem, oldVar, MapLstVar);
                                break;
                        }
                        Progress.WriteLine(EProgressPage.Log, string.Format("TIME_MATCH: {0,9:mm\\.ss\\.ff}", watch.Elapsed));

                        // solve the flow problem on the new mesh first
                        if (Analysis.Analyses.ContainsKey(EAnalysisType.Degradation))
                        {
                            // For degradation, Asm and Var are pointed at a freshly built
                            // degradation assembly and a separate G2Solve solves only the Seepage
                            // phase on the new mesh. This way the flow fields exist before the
                            // mechanical assembly is rebuilt.
                            Analysis.Assemble = new G2Assemble(Analysis, EAnalysisType.Degradation).Build(EAnalysisPhase.Seepage, EMappingOption.Remap);
                            Asm = Analysis.Assemble;
                            Var = Analysis.Var;
                            G2Solve sol = new G2Solve(Analysis, EAnalysisType.Degradation);
                            List<EAnalysisPhase> plist = new List<EAnalysisPhase>() { EAnalysisPhase.Seepage };
                            sol.Execute(plist);
                        }
                        // The assembly for this instance's own analysis type and phase is rebuilt
                        // with Remap. Asm and Var are refreshed because the previous objects
                        // belong to the discarded mesh.
                        Analysis.Assemble = new G2Assemble(Analysis, anlTyp).Build(anlPhs, EMappingOption.Remap);
                        Asm = Analysis.Assemble;
                        Var = Analysis.Var;
                        // Dropping the last references to the old model before a full generation-2
                        // collection lets its memory be reclaimed before the next solve.
                        oldFem = null; oldVar = null;
                        GC.Collect(2);
                        if (stream != null)
                            Var["σ′ₒ"].Write(stream, "Vector of initial Stresses in StepAdapt");
                        if (Progress.MustTerminate) return true;

                        // PreSolve without phases and PrePhase with start = false re-form the
                        // solver for the new model without starting the phase anew; the associated
                        // flow rule is passed.
                        PreSolve();
                        PrePhase(false, EFlowRule.Associated);
                        adapted = true; // to avoid multiple calls of Output.FormPlots within phase-adaptivity
                    }
                }
            }
            // ret is false only when a remesh was done, which makes Execute rerun StepIterate for
            // the same step on the new mesh.
            return ret;
        }
        /// <summary>
        /// Determines whether the phase is either done or should continue
        /// </summary>
        /// <param name="phsStp">The current phase step</param>
        /// <param name="maxStp">The maximum number of steps</param>
        /// <param name="solved">Was the last step solved or not</param>
        /// <returns> Is the phase done or not</returns>
        public bool PhaseDone(ref int phsStp, ref int maxStp, bool solved)
        {
            // A termination request ends the phase here only when results already exist; without
            // results the method goes on and still reports termination through its return value.
            if (Progress.MustTerminate) { if (HasResults || Analysis.HasResults) return true; }
            EStepScheme stpScheme = EStepScheme.ArcLength;
            String mepString = "";
            object scheme = null;
            // stpItr and Reset are cleared so the next step starts at the first iteration and
            // without the retry state that Validate may have set.
            stpItr = 1;
            Reset = false;
            // phsStp is pre-incremented, so the plots and tables below use phsStp − 1 for the step
            // just finished. With maxStp = 5, finishing step 5 makes phsStp 6 and stop true; an
            // unsolved step also stops.
            bool stop = ++phsStp > maxStp || !solved;
            switch (anlPhs)
            {
                // Lower only synchronises the stresses; it does no further step bookkeeping.
                case EAnalysisPhase.Lower:
                    G2Extensions.SyncVars("correct σ2 (LA/SR)", Analysis.Fem, Analysis.Assemble, true, Var["σ′"]);
                    break;
                case EAnalysisPhase.StrengthReduction:
                    G2Extensions.SyncVars("correct σ2 (LA/SR)", Analysis.Fem, Analysis.Assemble, true, Var["σ′"]);
                    // Abort is the stability text shown in the analysis table; it stays Unknown
                    // for neutral results.
                    string Abort = Ast_Reaction.Sol_Unknown;
                    // The solver status is mapped to α: infeasible gives −1 (unstable), not
                    // converged or unknown give 0, and converged or infinite give 1 (stable). Any
                    // other status keeps the α that Validate computed.
                    if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible)
                    {
                        Val["α"] = -1;
                        Abort = Ast_Reaction.Sol_Unstable;
                    }
                    else if (Log["Solver Status"] == Ast_Reaction.Sol_NotConverged || Log["Solver Status"] == Ast_Reaction.Sol_Unknown)
                    {
                        Val["α"] = 0;
                    }
                    else if (Log["Solver Status"] == Ast_Reaction.Sol_Converged || Log["Solver Status"] == Ast_Reaction.Sol_Infinite)
                    {
                        Val["α"] = 1;
                        Abort = Ast_Reaction.Sol_Stable;
                    }
                    // An unstable result at a reduction factor below the current upper bound
                    // becomes the new upper bound. If that bound is not above the lower one, it is
                    // pushed to RFᴸ·(1 + 0.5·tol): RFᴸ = 1.2 with tol 0.01 gives 1.206. The upper
                    // counter grows and the neutral counter resets.
                    if (Val["α"] < 0)
                    {
                        if (!Val.ContainsKey("RFᵁ") || Val["RF"] < Val["RFᵁ"])
                        {
                            Val["αᵁ"] = Val["α"];
                            Val["RFᵁ"] = Val["RF"];
                            if (Val.ContainsKey("RFᴸ") && Val["RFᵁ"] <= Val["RFᴸ"])
                                Val["RFᵁ"] = Math.Max(Val["RFᵁ"], Val["RFᴸ"] + 0.5 * Par["ConvergeTol"] * Val["RFᴸ"]);
                            // For non-plane element codes, Best RF follows the smallest upper
                            // bound; for plane codes it follows the largest lower bound below.
                            if (Analysis.Fem.Info.ElementCode != EFECode.Plane)
                                Val["Best RF"] = Math.Min(Val["Best RF"], Val["RFᵁ"]);
                            Val["RFᵁ ᶦᵗʳ"] = Val.ContainsKey("RFᵁ ᶦᵗʳ") ? Val["RFᵁ ᶦᵗʳ"] + 1 : 1;
                            Val["RFᴺ ᶦᵗʳ"] = 0;
                        }
                    }
                    // A stable result above the current lower bound raises the lower bound and
                    // resets both consecutive-result counters.
                    if (Val["α"] > 0)
                    {
                        if (!Val.ContainsKey("RFᴸ") || Val["RF"] > Val["RFᴸ"])
                        {
                            Val["αᴸ"] = Val["α"];
                            Val["RFᴸ"] = Val["RF"];
                            if (Analysis.Fem.Info.ElementCode == EFECode.Plane)
                                Val["Best RF"] = Math.Max(Val["Best RF"], Val["RFᴸ"]);
                            Val["RFᵁ ᶦᵗʳ"] = Val["RFᴺ ᶦᵗʳ"] = 0;
                        }
                    }
                    // A neutral result counts towards the five-in-a-row stop below. If Best RF is
                    // still infinite, it takes the lower bound, else the upper bound, else stays
                    // as it is.
                    if (Val["α"] == 0)
                    {
                        if (Double.IsInfinity(Val["Best RF"]))
                            Val["Best RF"] = Val.ContainsKey("RFᴸ") ? Val["RFᴸ"] : Val.ContainsKey("RFᵁ") ? Val["RFᵁ"] : Val["Best RF"];
                        Val["RFᴺ ᶦᵗʳ"] += 1;
                    }
                    //========= Update instantaneous Solver
                    if (progress["StrengthRed"] != null)
                    {
                        if (Val.ContainsKey("RFᴸ"))
                            progress["StrengthRed"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Lower", phsStp - 1, Val["RFᴸ"]);
                        if (Val.ContainsKey("RFᵁ"))
                            progress["StrengthRed"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Upper", phsStp - 1, Val["RFᵁ"]);
                        // Progress uses the already advanced phsStp over NumStp, so finishing step
                        // 3 of 10 reports 40 percent.
                        double percentComplete = (double)phsStp / NumStp * 100.0;
                        progress["StrengthRed"].SolverProgress = percentComplete;
                    }
                    // phsStp equals 2 right after the first step, so a blank line is written once
                    // before the first table row.
                    if (phsStp == 2) Progress.WriteLine(EProgressPage.AnalysisInfo, "");
                    Progress.WriteLine(EProgressPage.AnalysisInfo,
                        Localizer.PaddRight(this.Analysis.adpItr.ToString(), 8) +
                        Localizer.PaddRight((phsStp - 1).ToString(), 16) +
                        string.Format(CultureInfo.InstalledUICulture, "{0,-14:0.000E+00}", Val["RF"]) +
                        Localizer.PaddRight(Abort, 14));
                    // A reduction factor below the tolerance sets Best RF to 0, and one above 100
                    // sets it to infinity; both stop the phase.
                    if (Val["RF"] < Par["ConvergeTol"]) { Val["Best RF"] = 0; stop = true; }
                    else if (Val["RF"] > 100) { Val["Best RF"] = Double.PositiveInfinity; stop = true; }
                    // The bracket counts as closed when |RFᵁ/RFᴸ − 1| is below the tolerance and
                    // the last result was stable, or below a tenth of the tolerance regardless.
                    // With tol 0.01, RFᵁ 1.305 and RFᴸ 1.300 give 0.0038, which stops only after a
                    // stable result.
                    stop = stop || (Val.ContainsKey("RFᵁ") && Val.ContainsKey("RFᴸ") && Math.Abs(Val["RFᵁ"] / Val["RFᴸ"] - 1) < Par["ConvergeTol"] && Val["α"] == 1) ||
                        Val["RF"] < Par["ConvergeTol"];
                    stop = stop || (Val.ContainsKey("RFᵁ") && Val.ContainsKey("RFᴸ") && Math.Abs(Val["RFᵁ"] / Val["RFᴸ"] - 1) < 1E-1 * Par["ConvergeTol"]);
                    // Five neutral results in a row also end the search.
                    stop = stop || Val["RFᴺ ᶦᵗʳ"] == 5;
                    if (!stop)
                    {
                        StepUpdate();
                    }
                    break;
                case EAnalysisPhase.K0:
                    // K0 synchronises the stresses, sets the K0 initial state and re-estimates the
                    // stress level from the result.
                    G2Extensions.SyncVars("correct σ2 (K0g)", Analysis.Fem, Analysis.Assemble, true, Var["σ′"]);
                    Asm.SetInitialStateK0g(anlPhs);
                    Analysis.StressLevel = Analysis.EstimateStressLevel(true, true);
                    break;
                case EAnalysisPhase.Bishop:
                case EAnalysisPhase.DegradationSmoothing:
                    // uᵗᵒᵗ is updated only when the scalar already exists; the maximum
                    // displacement is divided by the Length scale factor.
                    if (Val.ContainsKey("uᵗᵒᵗ"))
                        Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Asm.Fem, true, true) / Tables.SclFct["Length"];
                    Asm.SetInitialStateK0g(anlPhs);
                    if (anlPhs == EAnalysisPhase.Bishop)
                    {
                        // The next Bishop step must exceed the current α by at least max(1e-4·α,
                        // 1e-6): α = 2 gives a minimum of 2.0002, and α = 0.001 gives 0.001001.
                        OptCtr[EOptControl.MultiplierMin] = Val["α"] + Math.Max(0.0001 * Val["α"], 1e-06);
                        Val["α min"] = Val["α"];
                    }
                    break;
                case EAnalysisPhase.Relaxation:
                    // Relaxation adds the step's energy and work increments to the running totals,
                    // accumulates displacement increments in ∑∆u, and advances the load factor
                    // αᵗᵒᵗ by the current load increment.
                    Val["∫σ′·C·σ′"] += Val["½∫∆σ′·C·∆σ′"];
                    Val["∫p·u"] += Val["∫p·∆u"];
                    Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Asm.Fem, true, true) / Tables.SclFct["Length"];
                    Var["∑∆u"] = Var["∑∆u"].Plus(Var["∆u"]);
                    Val["αᵗᵒᵗ"] += OptCtr[EOptControl.LoadIncrement];

                    mepString += "\n    External Work  = " + string.Format("{0,14:0.000000E+00}", Val["∫p·u"]);
                    mepString += "\n    Elastic Energy = " + string.Format("{0,14:0.000000E+00}", Val["∫σ′·C·σ′"]);
                    // update instantaneous Solver
                    if (progress["LoadStep"] != null)
                    {
                        switch (Asm.LoadControl)
                        {
                            case ELoadControl.Parameterized:
                                progress["LoadStep"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Load", Val["∫p·u"] / Tables.SclFct["Work"], Val["αᵗᵒᵗ"]);
                                break;
                            case ELoadControl.Displacement:
                                // Under displacement control the plot uses Euclidean norms over
                                // the rows whose indices are the keys of RBB["uʳᵒʷ"]; accumulated
                                // displacements of 3 and 4 on two such rows give 5.
                                double L2nrm = Math.Sqrt(Asm.RBB["uʳᵒʷ"].Aggregate(0.0, (a, b) => a + Var["∑∆u"][b.Key] * Var["∑∆u"][b.Key]));
                                double R2nrm = Math.Sqrt(Asm.RBB["uʳᵒʷ"].Aggregate(0.0, (a, b) => a + Var["R"][b.Key] * Var["R"][b.Key]));
                                progress["LoadStep"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Load", L2nrm, R2nrm);
                                break;
                        }
                        // This percentage counts one step ahead, (phsStp + 1)/NumStp, so phsStp 4
                        // of 10 shows 50.
                        double percentComplete = (double)(phsStp + 1) / NumStp * 100;
                        progress["LoadStep"].SolverProgress = percentComplete;
                    }
                    if (stream != null)
                        Var["σ′ₒ"].Write(stream, "Vector of initial Stresses in StepUpdate - Stepping");
                    Val["α max"] = Math.Max(Val["α max"], Val["αᵗᵒᵗ"]);
                    if (!Analysis.Stochastic)
                        Analysis.Output.FormPlots(Analysis.Result, false, adapted);

                    // The converged state is copied into the ₒ arrays. These are the rollback
                    // point for CheckStepSize and ResetVar, and the base to which CheckStepSize
                    // adds scaled increments.
                    Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
                    Var["εₒ"] = Var["ε"].CopyTo(Var["εₒ"]);
                    Var["εᵖₒ"] = Var["εᵖ"].CopyTo(Var["εᵖₒ"]);
                    Var["εᵉₒ"] = Var["εᵉ"].CopyTo(Var["εᵉₒ"]);
                    Var["uₒ"] = Var["u"].CopyTo(Var["uₒ"]);
                    Val["αₒ"] = Val["αᵗᵒᵗ"];
                    if (!stop)
                    {
                        // Iteration histories are set to MaxValue so the relative-change tests in
                        // StepDone cannot pass on the next step's first iteration by comparing
                        // against a stale value.
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆uᶦᵗʳ²"] = Double.MaxValue;
                        switch (Asm.LoadControl)
                        {
                            case ELoadControl.Parameterized:
                                // Under parameterized load control, RBELoad receives RBEStep with
                                // the load increment. RBEWork becomes a copy of RBELoad that also
                                // receives Be,σ·σ′ₒ with factor −1.
                                RBELoad.Add(RBEStep, 0, 0, false, OptCtr[EOptControl.LoadIncrement]);
                                RBEWork = new Dictionary<int, double>(RBELoad);
                                RBEWork.Add(Asm.MS["Be,σ"].MultV(Var["σ′ₒ"]), 0, 0, false, -1);
                                break;
                        }
                        if (phsStp == maxStp + 1) 
                            maxStp = maxStp + 1;
                        StepUpdate();
                    }
                    else
                    {
                        // At the end of the last phase of this analysis type, the initial values
                        // in StoIni are mapped back and σ′ is replaced by σ′ᵣ when present. After
                        // any earlier phase, the final state is copied into the ᵢ arrays, each
                        // created with its source's length on first use, and StoIni is cleared so
                        // the next phase does no mapping.
                        if (anlPhs == Analysis.Analyses[anlTyp].Last())
                        {
                            if (StoIni != null)
                                Analysis.Fem.MapFromFemAveraged(this.Analysis.Var, StoIni, null, null, null);
                            if (Var.ContainsKey("σ′ᵣ")) Var["σ′"] = Var["σ′ᵣ"].CopyTo(Var["σ′"]);
                        }
                        else
                        {
                            if (!Var.ContainsKey("σ′ᵢ")) Var["σ′ᵢ"] = new double[Var["σ′"].Length];
                            Var["σ′ᵢ"] = Var["σ′"].CopyTo(Var["σ′ᵢ"]);
                            if (!Var.ContainsKey("εᵢ")) Var["εᵢ"] = new double[Var["ε"].Length];
                            Var["εᵢ"] = Var["ε"].CopyTo(Var["εᵢ"]);
                            if (!Var.ContainsKey("εᵖᵢ")) Var["εᵖᵢ"] = new double[Var["εᵖ"].Length];
                            Var["εᵖᵢ"] = Var["εᵖ"].CopyTo(Var["εᵖᵢ"]);
                            if (!Var.ContainsKey("εᵉᵢ")) Var["εᵉᵢ"] = new double[Var["εᵉ"].Length];
                            Var["εᵉᵢ"] = Var["εᵉ"].CopyTo(Var["εᵉᵢ"]);
                            if (!Var.ContainsKey("uᵢ")) Var["uᵢ"] = new double[Var["u"].Length];
                            Var["uᵢ"] = Var["u"].CopyTo(Var["uᵢ"]);
                            StoIni = null; // do not attempt mapping for the next phase
                        }
                    }
                    break;
                case EAnalysisPhase.Relative:
                    // Relative books the step like Relaxation, but it stores the ₒ state and
                    // advances αᵗᵒᵗ before deciding, and at its end it restores from StoIni and
                    // from σ′ᵣ whenever these exist.
                    Val["∫σ′·C·σ′"] += Val["½∫∆σ′·C·∆σ′"];
                    Val["∫p·u"] += Val["∫p·∆u"];
                    Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Asm.Fem, true, true) / Tables.SclFct["Length"];
                    Var["∑∆u"] = Var["∑∆u"].Plus(Var["∆u"]);

                    Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆uᶦᵗʳ²"] = Double.MaxValue;
                    Val["αₒ"] = Val["αᵗᵒᵗ"];
                    Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
                    Var["εₒ"] = Var["ε"].CopyTo(Var["εₒ"]);
                    Var["εᵖₒ"] = Var["εᵖ"].CopyTo(Var["εᵖₒ"]);
                    Var["εᵉₒ"] = Var["εᵉ"].CopyTo(Var["εᵉₒ"]);
                    Var["uₒ"] = Var["u"].CopyTo(Var["uₒ"]);
                    Val["αᵗᵒᵗ"] += OptCtr[EOptControl.LoadIncrement];
                                        
                    if (progress["LoadStep"] != null)
                    {
                        progress["LoadStep"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Load", Val["∫p·u"] / Tables.SclFct["Work"], Val["αᵗᵒᵗ"]);
                        double percentComplete = (double)(phsStp + 1) / NumStp * 100;
                        progress["LoadStep"].SolverProgress = percentComplete;
                    }
                    if (stream != null)
                        Var["σ′ₒ"].Write(stream, "Vector of initial Stresses in Phase Done - Relaxation");

                    if (!this.Analysis.Stochastic)
                        Analysis.Output.FormPlots(Analysis.Result, false, adapted);
                    if (!stop)
                    {
                        RBELoad.Add(RBEStep, 0, 0, false, OptCtr[EOptControl.LoadIncrement]);
                        RBEWork = new Dictionary<int, double>(RBELoad);
                        if (phsStp == maxStp + 1) 
                            maxStp = maxStp + 1;
                        StepUpdate();
                    }
                    else
                    {
                        if (StoIni != null)
                            Analysis.Fem.MapFromFemAveraged(this.Analysis.Var, StoIni, null, null, null);
                        if (Var.ContainsKey("σ′ᵣ")) Var["σ′"] = Var["σ′ᵣ"].CopyTo(Var["σ′"]);
                    }
                    break;
                case EAnalysisPhase.Upper:
                case EAnalysisPhase.Stepping:
                    // Upper and Stepping discard the current state and restore the last stored ₒ
                    // state, including r when rₒ exists.
                    Var["σ′"] = Var["σ′ₒ"].CopyTo(Var["σ′"]);
                    Var["ε"] = Var["εₒ"].CopyTo(Var["ε"]);
                    Var["εᵖ"] = Var["εᵖₒ"].CopyTo(Var["εᵖ"]);
                    Var["εᵉ"] = Var["εᵉₒ"].CopyTo(Var["εᵉ"]);
                    Var["u"] = Var["uₒ"].CopyTo(Var["u"]);
                    if (Var.ContainsKey("rₒ")) Var["r"] = Var["rₒ"].CopyTo(Var["r"]);
                    break;
                case EAnalysisPhase.Multiplier:
                    // Multiplier accumulates energy and work, records the largest α seen and,
                    // until softening is detected, retunes the step length.
                    Val["∫σ′·C·σ′"] += Val["½∫∆σ′·C·∆σ′"];
                    Val["∫p·u"] += Val["∫p·∆u"];
                    Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Asm.Fem, true, true) / Tables.SclFct["Length"];
                    if (Var.ContainsKey("∆u")) Var["∑∆u"] = Var["∑∆u"].Plus(Var["∆u"]);

                    if (progress["LoadStep"] != null)
                    {
                        progress["LoadStep"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "Multiplier", Val["∫p·u"] / Tables.SclFct["Work"], Val["α"]);
                        double percentComplete = (double)(phsStp + 1) / NumStp * 100;
                        progress["LoadStep"].SolverProgress = percentComplete;
                    }

                    Val["αᶦᵗʳ"] = Val["αᶦᵗʳ²"] = Double.MaxValue;
                    Val["α max"] = Math.Max(Val["α max"], Val["α"]);
                    if (!Analysis.Stochastic)
                        Analysis.Output.FormPlots(Analysis.Result, false, adapted);
                    if (!Soften)
                    {
                        scheme = Info.GetValue("StepScheme");
                        stpScheme = scheme != null ? (EStepScheme)scheme : EStepScheme.ArcLength;
                        switch (stpScheme)
                        {
                            case EStepScheme.ArcLength:
                                // The arc length grows to at least the α range per elastic step,
                                // (α max − MultiplierMin)/ElsStp.
                                OptCtr[EOptControl.ArcLength] = Math.Max(OptCtr[EOptControl.ArcLength],
                                    (Val["α max"] - OptCtr[EOptControl.MultiplierMin]) / ElsStp);
                                // The arc step is the work increment scaled by arc length over the
                                // last α change, capped at 1e6 times. It replaces the default only
                                // when smaller, and the result is limited by the total work. With
                                // ∫p·∆u = 2, arc 0.1 and α − αₒ = 0.05 the arc step is 4, so
                                // against a default of 10 the step length becomes min(∫p·u, 4).
                                double dflft = OptCtr[EOptControl.Parameter0] * OptCtr[EOptControl.OptCeiling] * Par["StepFactor"];
                                double arcStp = Val["∫p·∆u"] * Math.Min(1e6, OptCtr[EOptControl.ArcLength] / Math.Max(
                                    1e-16, Val["α"] - Val["αₒ"]));
                                OptCtr[EOptControl.StepLength] = Math.Min(Val["∫p·u"],
                                    (arcStp < dflft ? arcStp : Math.Min(OptCtr[EOptControl.StepLength], dflft)));
                                break;
                            // MEPtarget scales the step length by a tuning factor and by
                            // StepFactor; a step length below 1e-16 stops the phase.
                            case EStepScheme.MEPtarget:
                                scheme = Info.GetValue("MEPtarget");
                                EMEPtarget mepTarget = scheme != null ? (EMEPtarget)scheme : EMEPtarget.Displacement;
                                if (mepTarget == EMEPtarget.Displacement)
                                    Val["uᵗᵒᵗ"] = G2Extensions.FindControlDisplacement(this, Var["∑∆u"]);
                                OptCtr[EOptControl.StepLength] *= G2Extensions.TuneMEPTargetStep(this) * Par["StepFactor"];
                                if (OptCtr[EOptControl.StepLength] < 1e-16) stop = true;
                                break;
                        }
                        // Soften latches once α falls more than 1e-6 below αₒ; after that the step
                        // length is no longer retuned.
                        Soften = Val["α"] < Val["αₒ"] - 1E-06;
                    }
                    // Each finite limit stops the phase once the value comes within tolerance of
                    // it. The margin is the absolute tolerance when |limit| > 1 and
                    // tolerance·|limit| otherwise. With aMax = 2 and tol 0.01 the phase stops once
                    // α > 1.99, and with aMax = 0.5 once α > 0.495. Work is compared after
                    // dividing by the Work scale factor.
                    if (!Double.IsInfinity(Par["aMax"]))
                        stop = stop || Val["α"] - Par["aMax"] > (Math.Abs(Par["aMax"]) > 1 ? -Par["ConvergeTol"] : -Par["ConvergeTol"] * Math.Abs(Par["aMax"]));
                    if (!Double.IsInfinity(Par["uMax"]))
                        stop = stop || Val["uᵗᵒᵗ"] - Par["uMax"] > (Math.Abs(Par["uMax"]) > 1 ? -Par["ConvergeTol"] : -Par["ConvergeTol"] * Math.Abs(Par["uMax"]));
                    if (!Double.IsInfinity(Par["wMax"]))
                        stop = stop || Val["∫p·u"] / Tables.SclFct["Work"] - Par["wMax"] > (Math.Abs(Par["wMax"]) > 1 ? -Par["ConvergeTol"] : -Par["ConvergeTol"] * Math.Abs(Par["wMax"]));
                    if (!stop)
                    {
                        // Only a continuing phase commits α and the state to the ₒ values; a
                        // stopping phase instead maps the stored initial values back when StoIni
                        // exists.
                        Val["αₒ"] = Val["α"];
                        Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
                        Var["εₒ"] = Var["ε"].CopyTo(Var["εₒ"]);
                        Var["εᵖₒ"] = Var["εᵖ"].CopyTo(Var["εᵖₒ"]);
                        Var["εᵉₒ"] = Var["εᵉ"].CopyTo(Var["εᵉₒ"]);
                        Var["uₒ"] = Var["u"].CopyTo(Var["uₒ"]);
                        if (stream != null)
                            Var["σ′ₒ"].Write(stream, "Vector of initial Stresses in StepUpdate - Multiplier");
                        if (phsStp == maxStp + 1)
                            maxStp = maxStp + 1;
                        StepUpdate();
                    }
                    else if (StoIni != null)
                    {
                        Analysis.Fem.MapFromFemAveraged(this.Analysis.Var, StoIni, null, null, null);
                    }
                    break;
                case EAnalysisPhase.ShortTerm:
                    // ShortTerm saves its final state, including pore pressures pₑ and r, for
                    // LongTerm to restore; rₒ is reallocated with r's length before the copy.
                    Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
                    Var["εₒ"] = Var["ε"].CopyTo(Var["εₒ"]);
                    Var["εᵖₒ"] = Var["εᵖ"].CopyTo(Var["εᵖₒ"]);
                    Var["εᵉₒ"] = Var["εᵉ"].CopyTo(Var["εᵉₒ"]);
                    Var["uₒ"] = Var["u"].CopyTo(Var["uₒ"]);
                    Var["pₑₒ"] = Var["pₑ"].CopyTo(Var["pₑₒ"]);
                    Var["rₒ"] = new double[Var["r"].Length];
                    Var["rₒ"] = Var["r"].CopyTo(Var["rₒ"]);
                    Val["∫p·u"] += Val["∫p·∆u"];
                    // The short-term work of this step is kept apart from the running total.
                    Val["∫p·u ST"] = Val["∫p·∆u"];
                    if (Var.ContainsKey("∆u")) Var["∑∆u"] = Var["∑∆u"].Plus(Var["∆u"]);
                    // Entries of pₑₒ at the columns of Bb,h are zeroed before the average pore
                    // pressure is taken.
                    if (Asm.MS["Bb,h"] != null && !Asm.MS["Bb,h"].IsEmpty)
                    {
                        foreach (int col in Asm.MS["Bb,h"].Col)
                            Var["pₑₒ"][col] = 0;
                    }
                    Val["pₑₒ avr"] = G2Extensions.GetAveragePe(Var["pₑₒ"], Asm.Fem, Var["pₑₒ"]);
                    break;
                case EAnalysisPhase.LongTerm:
                    // LongTerm restores the state saved by ShortTerm, so only its work increment,
                    // kept as ∫p·u LT, survives the phase.
                    Var["σ′"] = Var["σ′ₒ"].CopyTo(Var["σ′"]);
                    Var["ε"] = Var["εₒ"].CopyTo(Var["ε"]);
                    Var["εᵖ"] = Var["εᵖₒ"].CopyTo(Var["εᵖ"]);
                    Var["εᵉ"] = Var["εᵉₒ"].CopyTo(Var["εᵉ"]);
                    Var["u"] = Var["uₒ"].CopyTo(Var["u"]);
                    Var["pₑ"] = Var["pₑₒ"].CopyTo(Var["pₑ"]);
                    Var["r"] = Var["rₒ"].CopyTo(Var["r"]);
                    Val["∫p·u LT"] = Val["∫p·∆u"];
                    break;
                case EAnalysisPhase.Consolidation:
                    // Consolidation advances time by the step's ∆t and accumulates work,
                    // displacement increments and, when present, the ∆Φᶜ increments.
                    Val["∫σ′·C·σ′"] += Val["½∫∆σ′·C·∆σ′"];
                    Val["∫p·u"] += Val["∫p·∆u"];
                    Val["t"] += Val["∆t"];
                    Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Asm.Fem, true, true) / Tables.SclFct["Length"];
                    if (Var.ContainsKey("∆u")) Var["∑∆u"] = Var["∑∆u"].Plus(Var["∆u"]);
                    if (Var.ContainsKey("∆Φᶜ")) Var["Φᶜ"] = Var["Φᶜ"].Plus(Var["∆Φᶜ"]);
                    if (!Analysis.Stochastic)
                        Analysis.Output.FormPlots(Analysis.Result, false, adapted);
                    if (progress["TimeStep"] != null)
                    {
                        progress["TimeStep"].UpdateProgressPlot(Ast_Reaction.Plt_AnalysisPlot, "DoC", Val["t"], Val["DoC"] * 100);
                        double percentComplete = (double)(phsStp + 1) / NumStp * 100;
                        progress["TimeStep"].SolverProgress = percentComplete;
                    }
                    Val["DoC n-1"] = Val["DoC"];
                    scheme = Info.GetValue("StepScheme");
                    stpScheme = scheme != null ? (EStepScheme)scheme : EStepScheme.ArcLength;
                    scheme = Info.GetValue("ConsolidationTarget");
                    // The consolidation target setting counts only under the MEPtarget step
                    // scheme; otherwise TotalStrain is used.
                    EConsolidationTarget csTarget = scheme != null && stpScheme == EStepScheme.MEPtarget ? (EConsolidationTarget)scheme
                        : EConsolidationTarget.TotalStrain;
                    KeyValuePair<double, bool> delt = G2Extensions.GetConsolidationTargetStep(this, csTarget);
                    Val["∆t"] = delt.Key;
                    // The phase stops when the next ∆t is below 1e-16, when the degree of
                    // consolidation reaches dMax within tolerance (DoC is a fraction and is
                    // compared in percent), or when t passes tMax.
                    if (Val["∆t"] < 1e-16) stop = true;
                    if (!Double.IsInfinity(Par["dMax"]))
                        stop = stop || (Val["DoC"] - Par["dMax"]) * 100 > -Par["ConvergeTol"];
                    if (!Double.IsInfinity(Par["tMax"]))
                        stop = stop || Val["t"] - Par["tMax"] > 0;
                    if (!stop)
                    {
                        // A continuing phase reopens the ∆t bracket to ±infinity for StepDone's
                        // time-step search and stores the state; εᶜ is saved only when present.
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆uᶦᵗʳ²"] = Double.MaxValue;
                        Val["∆t min"] = Double.NegativeInfinity;
                        Val["∆t max"] = Double.PositiveInfinity;
                        Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
                        Var["εₒ"] = Var["ε"].CopyTo(Var["εₒ"]);
                        Var["εᵖₒ"] = Var["εᵖ"].CopyTo(Var["εᵖₒ"]);
                        Var["εᵉₒ"] = Var["εᵉ"].CopyTo(Var["εᵉₒ"]);
                        Var["uₒ"] = Var["u"].CopyTo(Var["uₒ"]);
                        if (Var.ContainsKey("εᶜ")) Var["εᶜₒ"] = Var["εᶜ"].CopyTo(Var["εᶜₒ"]);
                        StepUpdate();
                    }
                    else if (anlPhs == Analysis.Analyses[anlTyp].Last())
                    {
                        // When the last phase of this analysis type stops, the stored initial
                        // values are mapped back and σ′ᵢ is restored from σ′ᵢ ST.
                        if (StoIni != null)
                            Analysis.Fem.MapFromFemAveraged(this.Analysis.Var, StoIni, null, null, null);
                        Var["σ′ᵢ"] = Var["σ′ᵢ ST"].CopyTo(Var["σ′ᵢ"]);
                    }
                    break;
                case EAnalysisPhase.Seepage:
                    break;
            }
            // Termination forces true even when the phase logic would continue.
            return stop || Progress.MustTerminate;
        }
        /// <summary>
        /// returns whether a step is taken to the next iteration
        /// </summary>
        /// <param name="stpItr">The current iteration number</param>
        /// <param name="maxItr">The maximum number of iterations</param>
        /// <param name="solved">Set to false if the step could not be solved</param>
        /// <returns></returns>
        private bool StepDone(ref int stpItr, ref int maxItr, ref bool solved)
        {
            // psiFct of the finished iteration is kept in psiFctOld before any test. The
            // Multiplier, Relaxation-type and Consolidation tests below accept on their first
            // criterion only when psiFct is 0.
            psiFctOld = psiFct;
            bool lastIter = false;
            bool flipFlop = true;
            double rltErr = double.MaxValue;
            // solved starts true; only the Stepping and Bishop-type tests and the failure reports
            // below can set it to false.
            solved = true;
            // Phases limited to one iteration skip the convergence tests: flipFlop stays true,
            // stpItr becomes 2 > 1, and the step is accepted.
            if (StpMaxItr[anlPhs] > 1)
            {
                switch (anlPhs)
                {
                    case EAnalysisPhase.Seepage:
                        // Seepage converges when the 1-norm of the objective vector, scaled to
                        // stress units and divided by ConeScale, is below SeepageTol times the
                        // 1-norm of pˢ clamped to [1e-8, 1].
                        double dualObj = Opt.c.Norm(1) * Tables.SclFct["Stress"] / OptCtr[EOptControl.ConeScale];
                        double pr = Math.Max(1e-8, Math.Min(1, Var["pˢ"].Norm(1)));
                        flipFlop = dualObj < Par["SeepageTol"] * pr;
                        lastIter = flipFlop;
                        break;

                    case EAnalysisPhase.K0:
                        // The new value is compared with the previous iteration, or, after FlipItr
                        // iterations, with the one before it, which accepts a solution alternating
                        // between two values. Relative change example: 1.000 then 1.002 gives
                        // 0.002/1.002 ≈ 0.002. The two-deep history is shifted afterwards.
                        flipFlop = (Math.Abs((Val["½∫∆σ′·C·∆σ′ᶦᵗʳ"] - Val["½∫∆σ′·C·∆σ′"]) / Math.Max(1e-16, Math.Abs(Val["½∫∆σ′·C·∆σ′"])))
                            < Par["ConvergeTol"]);
                        flipFlop = flipFlop || (Math.Abs((Val["½∫∆σ′·C·∆σ′ᶦᵗʳ²"] - Val["½∫∆σ′·C·∆σ′"]) / Math.Max(1e-16, Math.Abs(Val["½∫∆σ′·C·∆σ′"])))
                               < Par["ConvergeTol"] && stpItr > Par["FlipItr"]);
                        // An infeasible, unknown or not-converged status ends the K0 iterations at
                        // once without convergence.
                        lastIter = flipFlop || Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Unknown ||
                            Log["Solver Status"] == Ast_Reaction.Sol_NotConverged;
                        Val["½∫∆σ′·C·∆σ′ᶦᵗʳ²"] = Val["½∫∆σ′·C·∆σ′ᶦᵗʳ"];
                        Val["½∫∆σ′·C·∆σ′ᶦᵗʳ"] = Val["½∫∆σ′·C·∆σ′"];
                        break;

                    case EAnalysisPhase.Lower:
                    case EAnalysisPhase.Upper:
                        // Lower and Upper apply the same two-deep history test to α; an infinite α
                        // or an infeasible status also ends the step.
                        flipFlop = (Math.Abs((Val["αᶦᵗʳ"] - Val["α"]) / Math.Max(1e-16, Math.Abs(Val["α"]))) < Par["ConvergeTol"]);
                        flipFlop = flipFlop || ((Math.Abs((Val["αᶦᵗʳ²"] - Val["α"]) / Math.Max(1e-16, Math.Abs(Val["α"]))) < Par["ConvergeTol"])
                            && stpItr > Par["FlipItr"]);
                        lastIter = flipFlop || double.IsPositiveInfinity(Val["α"]) || Log["Solver Status"] == Ast_Reaction.Sol_Infeasible;
                        Val["αᶦᵗʳ²"] = Val["αᶦᵗʳ"];
                        Val["αᶦᵗʳ"] = Val["α"];
                        break;

                    case EAnalysisPhase.Multiplier:
                        // The first criterion applies only once psiFct has dropped to 0, so
                        // iterations with a nonzero ψ factor cannot converge through it.
                        flipFlop = (psiFct == 0 && Math.Abs((Val["αᶦᵗʳ"] - Val["α"]) / Math.Max(1e-16, Math.Abs(Val["α"]))) < Par["ConvergeTol"]);
                        flipFlop = flipFlop || ((Math.Abs((Val["αᶦᵗʳ²"] - Val["α"]) / Math.Max(1e-16, Math.Abs(Val["α"]))) < Par["ConvergeTol"])
                            && stpItr > Par["FlipItr"]);
                        lastIter = flipFlop || double.IsPositiveInfinity(Val["α"]);
                        Val["αᶦᵗʳ²"] = Val["αᶦᵗʳ"];
                        Val["αᶦᵗʳ"] = Val["α"];
                        // CheckStepSize may shrink or restore the step and reset stpItr, so it
                        // runs after the history shift.
                        CheckStepSize(ref stpItr, maxItr, lastIter);
                        break;

                    case EAnalysisPhase.Stepping:
                        // Stepping uses FixedConvergeTol, and a step whose work increment is not
                        // above 1e-12 never counts as converged. solved also requires that the
                        // iteration limit was not exceeded.
                        rltErr = Math.Abs((Val["∫p·∆uᶦᵗʳ"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])));
                        flipFlop = (Math.Abs(Val["½∫∆σ′·C·∆σ′"]) < 1e-12 || Math.Abs(Val["∫p·∆u"]) < 1e-12 || rltErr < Par["FixedConvergeTol"]);
                        flipFlop = flipFlop || ((Math.Abs((Val["∫p·∆uᶦᵗʳ²"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])))
                            < Par["FixedConvergeTol"]) && stpItr > Par["FlipItr"]);
                        flipFlop = flipFlop && Val["∫p·∆u"] > 1e-12;
                        lastIter = flipFlop;
                        Val["∫p·∆uᶦᵗʳ²"] = Val["∫p·∆uᶦᵗʳ"];
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆u"];
                        CheckStepSize(ref stpItr, maxItr, lastIter);
                        solved = flipFlop && !(stpItr > maxItr);
                        break;

                    case EAnalysisPhase.Bishop:
                    case EAnalysisPhase.DegradationSmoothing:
                    case EAnalysisPhase.ElasticLoad:
                        // Bishop-type and ElasticLoad phases use the work-increment test with
                        // ConvergeTol; infeasibility ends the step, and solved is false unless the
                        // test passed within the limit.
                        rltErr = Math.Abs((Val["∫p·∆uᶦᵗʳ"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])));
                        flipFlop = (Math.Abs(Val["½∫∆σ′·C·∆σ′"]) < 1e-12 || Math.Abs(Val["∫p·∆u"]) < 1e-12 || rltErr < Par["ConvergeTol"]);
                        flipFlop = flipFlop || ((Math.Abs((Val["∫p·∆uᶦᵗʳ²"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])))
                            < Par["ConvergeTol"]) && stpItr > Par["FlipItr"]);
                        lastIter = flipFlop || Log["Solver Status"] == Ast_Reaction.Sol_Infeasible;
                        Val["∫p·∆uᶦᵗʳ²"] = Val["∫p·∆uᶦᵗʳ"];
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆u"];

                        solved = flipFlop && !(stpItr > maxItr);
                        break;

                    case EAnalysisPhase.Relaxation:
                    case EAnalysisPhase.Relative:
                    case EAnalysisPhase.ShortTerm:
                    case EAnalysisPhase.LongTerm:
                        rltErr = Math.Abs((Val["∫p·∆uᶦᵗʳ"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])));
                        // Here the first criterion also needs psiFct 0. An infeasible or infinite
                        // status ends the step only while Reset is false; with Reset set, Validate
                        // has rolled back and the retry goes on.
                        flipFlop = (psiFct == 0 && (Math.Abs(Val["½∫∆σ′·C·∆σ′"]) < 1e-12 || Math.Abs(Val["∫p·∆u"]) < 1e-12 || rltErr < Par["ConvergeTol"]));
                        flipFlop = flipFlop || ((Math.Abs((Val["∫p·∆uᶦᵗʳ²"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])))
                            < Par["ConvergeTol"]) && stpItr > Par["FlipItr"]);
                        lastIter = flipFlop ||
                            (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite) && !Reset;
                        Val["∫p·∆uᶦᵗʳ²"] = Val["∫p·∆uᶦᵗʳ"];
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆u"];
                        break;

                    case EAnalysisPhase.Consolidation:
                        var scheme = Info.GetValue("StepScheme");
                        EStepScheme stpScheme = scheme != null ? (EStepScheme)scheme : EStepScheme.ArcLength;
                        scheme = Info.GetValue("ConsolidationTarget");
                        EConsolidationTarget csTarget = scheme != null && stpScheme == EStepScheme.MEPtarget ? (EConsolidationTarget)scheme
                            : EConsolidationTarget.TotalStrain;

                        // The candidate ∆t® is clamped into the bracket: above ∆t max it becomes
                        // the midpoint of ∆t max and ∆t, below ∆t min the midpoint of ∆t min and
                        // ∆t. The bracket then narrows: a smaller candidate lowers ∆t max to the
                        // current ∆t, a larger one raises ∆t min. With ∆t 10, a candidate of 6
                        // sets ∆t max to 10, and a later candidate of 12 becomes 0.5·(10 + ∆t).
                        KeyValuePair<double, bool> delt = G2Extensions.GetConsolidationTargetStep(this, csTarget); // D, line search criterion
                        Val["∆t®"] = delt.Key;
                        bool temporalSolution = delt.Value;
                        if (!Double.IsInfinity(Val["∆t max"]) && Val["∆t®"] > Val["∆t max"]) Val["∆t®"] = 0.5 * (Val["∆t max"] + Val["∆t"]);
                        if (!Double.IsInfinity(Val["∆t min"]) && Val["∆t®"] < Val["∆t min"]) Val["∆t®"] = 0.5 * (Val["∆t min"] + Val["∆t"]);
                        if (Val["∆t®"] < Val["∆t"]) Val["∆t max"] = Math.Min(Val["∆t max"], Val["∆t"]);
                        if (Val["∆t®"] > Val["∆t"]) Val["∆t min"] = Math.Max(Val["∆t min"], Val["∆t"]);
                        rltErr = Math.Abs((Val["∫p·∆uᶦᵗʳ"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])));
                        // Acceptance on the time criterion alone needs psiFct 0 and a linear
                        // elastic, linear plastic material with associated flow; otherwise the
                        // work-increment tests decide.
                        flipFlop = (psiFct == 0 && temporalSolution && Analysis.LinearElastic && Analysis.LinearPlastic && Analysis.FlowRule == EFlowRule.Associated);
                        flipFlop = flipFlop || (Math.Abs(Val["½∫∆σ′·C·∆σ′"]) < 1e-12 || Math.Abs(Val["∫p·∆u"]) < 1e-12 || rltErr < Par["ConvergeTol"]);
                        flipFlop = flipFlop || ((Math.Abs((Val["∫p·∆uᶦᵗʳ²"] - Val["∫p·∆u"]) / Math.Max(1e-16, Math.Abs(Val["∫p·∆u"])))
                            < Par["ConvergeTol"]) && stpItr > Par["FlipItr"]);
                        Val["∫p·∆uᶦᵗʳ²"] = Val["∫p·∆uᶦᵗʳ"];
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆u"];
                        // Without a temporal solution, the objective is re-formed with the
                        // step-length ratio and ∆t takes the candidate, so the next iteration
                        // solves with the adjusted time step.
                        if (!temporalSolution)
                        {
                            FormObjective(-OptCtr[EOptControl.StepLength] / OptCtr[EOptControl.OptCeiling],
                                OptCtr[EOptControl.OptMinimize]);
                            Val["∆t"] = Val["∆t®"];
                        }
                        lastIter = flipFlop || (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite) && !Reset;
                        break;
                }
            }
            // Every call counts one iteration, and reaching the limit forces the last iteration
            // even without convergence.
            lastIter = lastIter || ++stpItr > maxItr;
            // A last iteration without convergence is reported per phase. Seepage only warns;
            // ShortTerm and LongTerm fail only when the relative error exceeds 0.1; Stepping fails
            // on that or on near-zero work. Other phases warn when the limit was hit and fail when
            // a solver status ended the step early.
            if (!flipFlop && lastIter)
            {
                bool reported = true;
                switch (anlPhs)
                {
                    case EAnalysisPhase.Seepage:
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + ": Maximum number of iterations exceeded in phase " +
                            this.anlPhs.ToString() + " of analysis - check results", EProgressIcon.Warning);
                        break;
                    case EAnalysisPhase.ShortTerm:
                    case EAnalysisPhase.LongTerm:
                        if (rltErr > 1e-1)
                        {
                            Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + ": Phase " +
                            this.anlPhs.ToString() + " of analysis could not be solved. Computations stop.", EProgressIcon.Error);
                            solved = false;
                        }
                        break;
                    case EAnalysisPhase.Stepping:
                        if (rltErr > 1e-1 || Val["∫p·∆u"] < 1e-12)
                        {
                            Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + ": Phase " +
                            this.anlPhs.ToString() + " of analysis could not be solved. Computations stop.", EProgressIcon.Error);
                            solved = false;
                        }
                        break;
                    default:
                        reported = false;
                        break;
                }
                if (!reported)
                {
                    if (stpItr > maxItr)
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + ": Maximum number of iterations exceeded in phase " +
                            this.anlPhs.ToString() + " of analysis - check results", EProgressIcon.Warning);
                    }
                    else
                    {
                        Progress.WriteLine(EProgressPage.Progress, Analysis.Stage.Name + ": Phase " +
                            this.anlPhs.ToString() + " of analysis could not be solved", EProgressIcon.Error);
                        solved = false;
                    }
                }
            }
            // A continuing step calls IterateUpdate, which may itself end the step by returning
            // true; an ending step clears nodal damping.
            if (!lastIter)
            {
                lastIter = IterateUpdate(false);
            }
            else IterateClear();
            return lastIter;
        }

        /// <summary>
        /// Retries a failing step with a smaller load or step length, or a Stepping step that did
        /// no work with a larger load; otherwise it raises StepFactor back after easy convergence.
        /// The retry branch fires when the step is not done, either the iteration limit is reached
        /// or the solver reports infeasible or infinite, and StepFactor is still above 0.01. It
        /// also fires in Stepping when the work increment is below 1e-12, the status is neither of
        /// those two, and StepFactor is below 100.
        /// </summary>
        private void CheckStepSize(ref int stpItr, int maxItr, bool stepDone)
        {
            if (!stepDone && ((stpItr == maxItr || Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite) &&
                Par["StepFactor"] > 1e-2) || (anlPhs == EAnalysisPhase.Stepping && Val["∫p·∆u"] < 1e-12 &&
                Log["Solver Status"] != Ast_Reaction.Sol_Infeasible && Log["Solver Status"] != Ast_Reaction.Sol_Infinite &&
                Par["StepFactor"] < 100))
            {
                // stpItr is set to 0 so StepDone's increment restarts the iteration count at 1.
                stpItr = 0;
                // After an infeasible or infinite solve the state returns fully to the ₒ values.
                // Otherwise only ReductionFactor times the last increment is kept: with factor
                // 0.5, σ′ becomes σ′ₒ + 0.5·∆σ′.
                if (Log["Solver Status"] == Ast_Reaction.Sol_Infeasible || Log["Solver Status"] == Ast_Reaction.Sol_Infinite)
                {
                    Var["σ′"] = Var["σ′ₒ"].CopyTo(Var["σ′"]);
                    Var["u"] = Var["uₒ"].CopyTo(Var["u"]);
                    Var["ε"] = Var["εₒ"].CopyTo(Var["ε"]);
                    Var["εᵖ"] = Var["εᵖₒ"].CopyTo(Var["εᵖ"]);
                    Var["εᵉ"] = Var["εᵉₒ"].CopyTo(Var["εᵉ"]);
                }
                else
                {
                    Var["σ′"] = Var["σ′ₒ"].Plus(Var["∆σ′"].Multiply(Par["ReductionFactor"]), Var["σ′"]);
                    Var["u"] = Var["uₒ"].Plus(Var["∆u"].Multiply(Par["ReductionFactor"]), Var["u"]);
                    Var["ε"] = Var["εₒ"].Plus(Var["∆ε"].Multiply(Par["ReductionFactor"]), Var["ε"]);
                    Var["εᵖ"] = Var["εᵖₒ"].Plus(Var["∆εᵖ"].Multiply(Par["ReductionFactor"]), Var["εᵖ"]);
                    Var["εᵉ"] = Var["εᵉₒ"].Plus(Var["∆εᵉ"].Multiply(Par["ReductionFactor"]), Var["εᵉ"]);
                }
                IterateClear();
                switch (anlPhs)
                {
                    case EAnalysisPhase.Stepping:
                        // Zero work grows the step by 1/ReductionFactor; otherwise it shrinks by
                        // ReductionFactor. RBELoad receives RBEStep with LoadIncrement·(new
                        // StepFactor − 1) before LoadIncrement itself is scaled. With an increment
                        // of 1 and StepFactor going from 1 to 0.5, RBEStep is added with −0.5 and
                        // the increment then becomes 0.5.
                        Par["StepFactor"] *= (Val["∫p·∆u"] < 1e-12 ? 1 / Par["ReductionFactor"] : Par["ReductionFactor"]);
                        Val["∫p·∆uᶦᵗʳ"] = Val["∫p·∆uᶦᵗʳ²"] = Double.MaxValue;
                        RBELoad.Add(RBEStep, 0, 0, false, OptCtr[EOptControl.LoadIncrement] * (Par["StepFactor"] - 1));
                        OptCtr[EOptControl.LoadIncrement] *= (Val["∫p·∆u"] < 1e-12 ? 1 / Par["ReductionFactor"] : Par["ReductionFactor"]);
                        break;

                    case EAnalysisPhase.Multiplier:
                        // Multiplier shrinks StepFactor and the step length by the same factor and
                        // clears the α history.
                        Par["StepFactor"] *= Par["ReductionFactor"];

                        OptCtr[EOptControl.StepLength] *= Par["ReductionFactor"];

                        Val["αᶦᵗʳ"] = Val["αᶦᵗʳ²"] = Double.MaxValue;
                        break;
                }
                // Any retry restarts the count of easily converged steps.
                Val["ConvergedSteps"] = 0;
                return;
            }
            // if line search does not change α or w quickly enough, speed it up
            if (stepDone && stpItr <= maxItr / 2)
            {
                // A step that converged within half the limit counts as easy (integer division, so
                // 10 of 21). Two easy steps in a row undo one reduction: StepFactor 0.5 with
                // ReductionFactor 0.5 returns to 1.0, and StepLength is divided the same way.
                Val["ConvergedSteps"] = Val.ContainsKey("ConvergedSteps") ? Val["ConvergedSteps"] + 1 : 1;
                if (Par["StepFactor"] < 1 - 1e-8 && Val["ConvergedSteps"] >= 2) // if step is halved and is part of line search, return to 1
                {
                    Par["StepFactor"] /= Par["ReductionFactor"];
                    OptCtr[EOptControl.StepLength] /= Par["ReductionFactor"];
                    Val["ConvergedSteps"] = 0;
                }
            }
            else if (stpItr > maxItr / 2)
            {
                // A slow step restarts the easy-step count.
                Val["ConvergedSteps"] = 0;
            }
        }

        /// <summary>
        /// Rolls the solution state back to the stored ₒ values and clears damping; Validate uses
        /// it when it starts a retry with a reduced ψ factor.
        /// </summary>
        private void ResetVar()
        {
            Var["σ′"] = Var["σ′ₒ"].CopyTo(Var["σ′"]);
            Var["u"] = Var["uₒ"].CopyTo(Var["u"]);
            Var["ε"] = Var["εₒ"].CopyTo(Var["ε"]);
            Var["εᵖ"] = Var["εᵖₒ"].CopyTo(Var["εᵖ"]);
            Var["εᵉ"] = Var["εᵉₒ"].CopyTo(Var["εᵉ"]);
            IterateClear();
        }
   }
}
