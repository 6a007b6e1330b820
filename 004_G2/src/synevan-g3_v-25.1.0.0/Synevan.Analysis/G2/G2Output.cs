/*
 * Sets up and fills the numeric series behind the result charts. Series are dictionaries from a
 * "name;group" key to a list of doubles. InitPlotPointDic decides, from the analysis mode, the
 * analysis type and the finite-element type, which empty series a tracked result point gets. It
 * stores them in XYplots under a per-point key and records each series' position in VarIdx.
 * FormPlotGeneral is called once per run or step and appends that step's scalar results from
 * Analysis.Val to a general series set. It only appends to keys that already exist, except the
 * failed-run series, which it creates itself.
 */
using System;
using System.Collections.Generic;
using Synevan;
using Telmeza.Extensions;
using Synevan.Localize;
using Synevan.Analysis;
using Telmeza.Fem;
using Synevan.Parameters;
using Synevan.Data;
using Synevan.Shapes;
using System.Linq;
using Synevan.Numeric;
using Tab = Synevan.Localize.Resources;

namespace Synevan.Analysis.G2
{
    public partial class G2Output
    {
        /// <summary>
        /// Builds the empty series set for one result point and registers it in XYplots, replacing
        /// any set already stored under the same point key. Which series exist depends on whether
        /// the analysis is stochastic, on anlTyp, on the element type, and on which variable names
        /// are present in Analysis.Var. No values are filled here.
        /// </summary>
        public void InitPlotPointDic(ResultPoint resPnt, EFEType femTyp)
        {
            // Creates the outer dictionary lazily, so the first call for any point allocates it
            // and later calls add to it.
            if (XYplots == null)
            {
                XYplots = new Dictionary<string, Dictionary<string, List<double>>>();
            }

            // The keys of Analysis.Var, such as "u", "σ′", "pˢ", "εᵖ", act here only as flags for
            // which result fields the analysis produces; the arrays themselves are not read.
            Dictionary<string, double[]> timList = Analysis.Var;
            // The point key combines the localized point label, the control number and the element
            // type. The same control number under two element types therefore gives two separate
            // entries.
            string ptKey = Tab.Anl.Out_Point + " " + resPnt.ControlNumber.ToString() + " (" + femTyp.ToString() + ")";          

            // Every key added below has the form "<variable>;<group>", with exactly one semicolon.
            // The split near the end of the method relies on that.
            Dictionary<string, List<double>> resSet = new Dictionary<string, List<double>>();
            List<string> ks;
            // The stochastic branch offers a shorter list of point series than the deterministic
            // one (no stress invariants or strains for solids), but it also accepts the Static
            // analysis type.
            if (Analysis.Stochastic)
            {

                // Analysis types not listed here, such as K0 or Footing, fall through and leave
                // resSet empty. The point is still registered with no series.
                switch (anlTyp)
                {
                    case EAnalysisType.Static:
                    case EAnalysisType.SetActiveElas:
                    case EAnalysisType.MEP:
                    case EAnalysisType.Phased:
                        switch (femTyp)
                        {
                            case EFEType.TriangleQ10NP:
                                // For solid elements, there is one magnitude series "|u|" plus one
                                // "u[<dof>]" series for each active DOF of the element type's
                                // assembly.
                                if (timList.ContainsKey("u"))
                                {
                                    // The active DOFs come from the shared FENode.Dof table,
                                    // looked up through the assembly type that FElement.TypAsm
                                    // maps this element type to. The count and the key array are
                                    // read from the same collection, so the loop index stays in
                                    // range.
                                    int nDof = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Count;
                                    EFEDof[] dofLst = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Keys.ToArray();
                                    resSet["|u|;" + Tab.Anl.Out_Solids] = new List<double>();
                                    for (int ix_Dof = 0; ix_Dof < nDof; ix_Dof++)
                                    {
                                        resSet["u[" + dofLst[ix_Dof].ToString() + "];" + Tab.Anl.Out_Solids] = new List<double>();
                                    }
                                }
                                // The stochastic solid series for "p[s]" depends on "pˢ" being
                                // computed. "p[e]" below depends instead on the time scope being
                                // Effective, and the two can be added independently.
                                if (timList.ContainsKey("pˢ"))
                                {
                                    resSet["p[s];" + Tab.Anl.Out_Solids] = new List<double>();
                                }
                                if (Analysis.TimeScope == ETimeScope.Effective)
                                {
                                    resSet["p[e];" + Tab.Anl.Out_Solids] = new List<double>();
                                }
                                break;
                            // All structural line element variants share one layout: displacement
                            // per DOF plus the section forces N, V and M.
                            case EFEType.LinePL4N:
                            case EFEType.LinePL5N:
                            case EFEType.LinePL6N:
                            case EFEType.LinePL7N:
                            case EFEType.LinePL8N:
                                if (timList.ContainsKey("u"))
                                {
                                    resSet["|u|;" + Tab.Anl.Out_Structs] = new List<double>();
                                    int nDof = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Count;
                                    EFEDof[] dofLst = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Keys.ToArray();
                                    for (int ix_Dof = 0; ix_Dof < nDof; ix_Dof++)
                                    {
                                        string dofText = dofLst[ix_Dof].ToString();
                                        // A DOF whose text is "θ" is used bare, giving key "θ;"
                                        // plus the structures group. Any other DOF text T is
                                        // wrapped as "u[T]". For example, a DOF printed as "x"
                                        // becomes "u[x];" plus the group.
                                        string dofHead = (dofText == "θ" ? "" : "u[");
                                        string dofFoot = (dofText == "θ" ? "" : "]");
                                        resSet[dofHead + dofText + dofFoot + ";" + Tab.Anl.Out_Structs] = new List<double>();
                                    }
                                }
                                // Section forces are offered only when effective stresses are
                                // produced, keyed by the presence of "σ′" in Analysis.Var.
                                if (timList.ContainsKey("σ′"))
                                {
                                    resSet["N;" + Tab.Anl.Out_Structs] = new List<double>();
                                    resSet["V;" + Tab.Anl.Out_Structs] = new List<double>();
                                    resSet["M;" + Tab.Anl.Out_Structs] = new List<double>();
                                }
                                break;
                            // Point reactions are added unconditionally, without checking
                            // Analysis.Var. "M" here lives in the nodal-reactions group, so it
                            // does not collide with the structural "M" series.
                            case EFEType.PointF:
                                resSet["R[x];" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["R[y];" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["M;" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["|R|;" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                break;
                            // Anchor elements get a single axial-force series, also without any
                            // Analysis.Var check.
                            case EFEType.LineAR3N:
                                resSet["N;" + Tab.Anl.Out_AnchorForce] = new List<double>();
                                break;
                        }
                        break;
                }

            }
            else
            {
                // Static is not listed in the deterministic branch, so a deterministic Static run
                // registers the point with an empty series set.
                switch (anlTyp)
                {
                    case EAnalysisType.SetActiveElas:
                    case EAnalysisType.MEP:
                    case EAnalysisType.Phased:
                        switch (femTyp)
                        {
                            case EFEType.TriangleQ10NP:
                                // Same displacement layout as the stochastic branch: "|u|" first,
                                // then one "u[<dof>]" per active DOF.
                                if (timList.ContainsKey("u"))
                                {
                                    int nDof = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Count;
                                    EFEDof[] dofLst = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Keys.ToArray();
                                    resSet["|u|;" + Tab.Anl.Out_Solids] = new List<double>();
                                    for (int ix_Dof = 0; ix_Dof < nDof; ix_Dof++)
                                    {
                                        resSet["u[" + dofLst[ix_Dof].ToString() + "];" + Tab.Anl.Out_Solids] = new List<double>();
                                    }
                                }
                                // All stress and strain series for solids depend on "σ′". If it is
                                // missing, none of them are added, including the optional plastic,
                                // elastic, effective and hardening ones nested inside.
                                if (timList.ContainsKey("σ′"))
                                {
                                    resSet["σ[1];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["σ[3];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["σ[1]+σ[3];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["|σ[1]-σ[3]|;" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["p;" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["q;" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["ε[1];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["ε[3];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["ε[v];" + Tab.Anl.Out_Solids] = new List<double>();
                                    resSet["f(σ);" + Tab.Anl.Out_Solids] = new List<double>();
                                    // The volumetric plastic and elastic strain series appear only
                                    // when their strain fields ("εᵖ", "εᵉ") are produced.
                                    if (timList.ContainsKey("εᵖ"))
                                    {
                                        resSet["ε[v,p];" + Tab.Anl.Out_Solids] = new List<double>();
                                    }
                                    if (timList.ContainsKey("εᵉ"))
                                    {
                                        resSet["ε[v,e];" + Tab.Anl.Out_Solids] = new List<double>();
                                    }
                                    if (anlTyp != EAnalysisType.SetActive && anlTyp != EAnalysisType.SetActiveNoConv)
                                    {
                                        // The effective-stress and "p[e]" series need either "pˢ"
                                        // in Analysis.Var or the Effective time scope.
                                        // "p[e]/p[e0]" additionally needs "pₑₒ".
                                        if (Analysis.Var.ContainsKey("pˢ") || Analysis.TimeScope == ETimeScope.Effective)
                                        {
                                            resSet["σ′[1];" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["σ′[3];" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["σ′[1]+σ′[3];" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["|σ′[1]-σ′[3]|;" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["p′;" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["q′;" + Tab.Anl.Out_Solids] = new List<double>();
                                            resSet["p[e];" + Tab.Anl.Out_Solids] = new List<double>();
                                            if (timList.ContainsKey("pₑₒ"))
                                            {
                                                resSet["p[e]/p[e0];" + Tab.Anl.Out_Solids] = new List<double>();
                                            }
                                        }
                                    }
                                    // With hardening on, "H" and "Lode" are added, plus one series
                                    // for each material variable in FENode.MatVar. Each of those
                                    // is named by the DOF's description text.
                                    if (Analysis.Hardening)
                                    {
                                        resSet["H;" + Tab.Anl.Out_Solids] = new List<double>();
                                        resSet["Lode;" + Tab.Anl.Out_Solids] = new List<double>();
                                        foreach (EFEDof dof in FENode.MatVar.Keys)
                                        {
                                            resSet[dof.GetDescription() + ";" + Tab.Anl.Out_Solids] = new List<double>();
                                        }
                                    }
                                }
                                break;
                            // Deterministic structural series match the stochastic ones: "|u|",
                            // per-DOF displacement or bare "θ", and N, V, M when "σ′" is present.
                            case EFEType.LinePL4N:
                            case EFEType.LinePL5N:
                            case EFEType.LinePL6N:
                            case EFEType.LinePL7N:
                            case EFEType.LinePL8N:
                                if (timList.ContainsKey("u"))
                                {
                                    resSet["|u|;" + Tab.Anl.Out_Structs] = new List<double>();
                                    int nDof = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Count;
                                    EFEDof[] dofLst = FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.Active].Keys.ToArray();
                                    for (int ix_Dof = 0; ix_Dof < nDof; ix_Dof++)
                                    {
                                        string dofText = dofLst[ix_Dof].ToString();
                                        string dofHead = (dofText == "θ" ? "" : "u[");
                                        string dofFoot = (dofText == "θ" ? "" : "]");
                                        resSet[dofHead + dofText + dofFoot + ";" + Tab.Anl.Out_Structs] = new List<double>();
                                    }
                                }
                                if (timList.ContainsKey("σ′"))
                                {
                                    resSet["N;" + Tab.Anl.Out_Structs] = new List<double>();
                                    resSet["V;" + Tab.Anl.Out_Structs] = new List<double>();
                                    resSet["M;" + Tab.Anl.Out_Structs] = new List<double>();
                                }
                                break;
                            // Reaction and anchor series are identical to the stochastic branch
                            // and are likewise added without variable checks.
                            case EFEType.PointF:
                                resSet["R[x];" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["R[y];" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["M;" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                resSet["|R|;" + Tab.Anl.Out_NodalReactions] = new List<double>();
                                break;
                            case EFEType.LineAR3N:
                                resSet["N;" + Tab.Anl.Out_AnchorForce] = new List<double>();
                                break;
                        }
                        break;
                }
            }

            // The keys are snapshotted into a list so that each series gets a stable integer
            // position.
            ks = resSet.Keys.ToList<string>();
            for (int ix = 0; ix < ks.Count; ix++)
            {
                // Element 0 is the variable name and element 1 is the group. The key "|u|;" plus
                // the solids group yields name "|u|" and group set to the solids label.
                string[] splt = ks[ix].Split(new char[] { ';' });
                string varName = splt[0];
                string varGroup = splt[1];
                // The VarIdx lookup key joins variable name, group, point key and the literal
                // "XYplots" with no separator. Its value is the series' position in the key list
                // at registration time. Callers that index XYplots by position depend on this
                // order.
                VarIdx[varName + varGroup + ptKey + "XYplots"] = ix;
            }
            
            // Storing under ptKey overwrites any earlier series set for the same point and element
            // type, discarding its collected values.
            XYplots[ptKey] = resSet;
        }



        /// <summary>
        /// Appends one sample per call to the general (not per-point) series in resSet, using
        /// values from Analysis.Val for the current run or step. Except for the failed-run series,
        /// every key it writes must already exist in resSet. Dictionary's indexer throws
        /// KeyNotFoundException otherwise. General series keys repeat the same label on both sides
        /// of the semicolon, e.g. "U (%);U (%)".
        /// </summary>
        public void FormPlotGeneral(Dictionary<string, List<double>> resSet)
        {
            // Analysis.Val is checked key by key before each read, so an absent result skips its
            // series for this call instead of throwing. Each guard protects only the read from
            // valLst, not the resSet lookup.
            Dictionary<string, double> valLst = Analysis.Val;
            Dictionary<object, double> parLst = Analysis.Par;
            object valObj = null;

            // In stochastic mode each call represents one sampled run.
            if (Analysis.Stochastic)
            {
                // A missing "Solver Status" log entry counts as Sol_Unknown, which is then treated
                // as a failed run.
                string slvStat = Analysis.Log.ContainsKey("Solver Status") ? Analysis.Log["Solver Status"] : Tab.Anl.Sol_Unknown;
                // Infeasible, unknown, not-converged and infinite runs are diverted, except for
                // SetActiveNoConv. For that type, such statuses fall through and its values are
                // recorded like any other run.
                if ((slvStat == Tab.Anl.Sol_Infeasible
                    || slvStat == Tab.Anl.Sol_Unknown
                    || slvStat == Tab.Anl.Sol_NotConverged
                    || slvStat == Tab.Anl.Sol_Infinite) && anlTyp != EAnalysisType.SetActiveNoConv)
                {
                    // The failure series key is the status text plus " runs", used as both name
                    // and group. A new series is created for the first run with that status.
                    string fgrStat = slvStat + " runs" + ";" + slvStat + " runs";
                    if (!resSet.ContainsKey(fgrStat))
                    {
                        resSet[fgrStat] = new List<double>();
                    }
                    // A failed run only records its run number. The early return means no result
                    // values are appended for it, so the other series hold successful runs only.
                    resSet[fgrStat].Add(Analysis.run);
                    return;
                }

                // Selects which headline scalar each analysis type reports per run. Types without
                // a case append nothing here but still reach the shared series after the switch.
                switch (anlTyp)
                {
                    case EAnalysisType.K0:
                        // The K0 energy value is divided by the "Work" scale factor from
                        // Tables.SclFct before storing.
                        if (valLst.ContainsKey("½∫∆σ′·C·∆σ′"))
                        {
                            resSet[Tab.Anl.Out_K0Energy + ";" + Tab.Anl.Out_K0Energy].Add(valLst["½∫∆σ′·C·∆σ′"] / Tables.SclFct["Work"]);
                        }
                        break;
                    case EAnalysisType.SetActive:
                        if (valLst.ContainsKey("α"))
                        {
                            // SetActive reports "α" as the load multiplier.
                            resSet[Tab.Anl.Out_LoadMultiplier + ";" + Tab.Anl.Out_LoadMultiplier].Add(valLst["α"]);
                        }
                        break;
                    case EAnalysisType.SetActiveNoConv:
                        // SetActiveNoConv reports "Best RF" under the reduction-factor series.
                        if (valLst.ContainsKey("Best RF"))
                        {
                            resSet[Tab.Anl.Out_ReductionFactor + ";" + Tab.Anl.Out_ReductionFactor].Add(valLst["Best RF"]);
                        }
                        break;
                    case EAnalysisType.Static:
                        // Static and SetActiveElas both report the total displacement "uᵗᵒᵗ" as
                        // maximum displacement.
                        if (valLst.ContainsKey("uᵗᵒᵗ"))
                        {
                            resSet[Tab.Anl.Out_MaxDisplacement + ";" + Tab.Anl.Out_MaxDisplacement].Add(valLst["uᵗᵒᵗ"]);
                        }
                        break;
                    case EAnalysisType.SetActiveElas:
                        if (valLst.ContainsKey("uᵗᵒᵗ"))
                        {
                            resSet[Tab.Anl.Out_MaxDisplacement + ";" + Tab.Anl.Out_MaxDisplacement].Add(valLst["uᵗᵒᵗ"]);
                        }
                        break;
                    case EAnalysisType.MEP:
                        // A step scheme absent from Info defaults to Load.
                        valObj = Info.GetValue("StepScheme");
                        // Under the Load scheme, MEP records both "α" and "uᵗᵒᵗ". Under Limit, it
                        // records only the one that matches the target.
                        EStepScheme stepSch = valObj == null ? EStepScheme.Load : (EStepScheme)valObj;
                        switch (stepSch)
                        {
                            case EStepScheme.Load:
                                if (valLst.ContainsKey("α"))
                                {
                                    resSet[Tab.Anl.Out_LoadMultiplier + ";" + Tab.Anl.Out_LoadMultiplier].Add(valLst["α"]);
                                }
                                if (valLst.ContainsKey("uᵗᵒᵗ"))
                                {
                                    resSet[Tab.Anl.Out_MaxDisplacement + ";" + Tab.Anl.Out_MaxDisplacement].Add(valLst["uᵗᵒᵗ"]);
                                }
                                break;
                            // Under the Limit scheme, the target read from Info decides the
                            // series, defaulting to Load when unset.
                            case EStepScheme.Limit:
                                valObj = Info.GetValue("MEPtarget");
                                // The Load and Reduction targets both store "α" in the
                                // load-multiplier series.
                                EMEPtarget mepTar = valObj == null ? EMEPtarget.Load : (EMEPtarget)valObj;
                                switch (mepTar)
                                {
                                    case EMEPtarget.Load:
                                    case EMEPtarget.Reduction:
                                        if (valLst.ContainsKey("α"))
                                        {
                                            resSet[Tab.Anl.Out_LoadMultiplier + ";" + Tab.Anl.Out_LoadMultiplier].Add(valLst["α"]);
                                        }
                                        break;
                                    // The Displacement target stores "uᵗᵒᵗ" in the
                                    // maximum-displacement series instead.
                                    case EMEPtarget.Displacement:
                                        if (valLst.ContainsKey("uᵗᵒᵗ"))
                                        {
                                            resSet[Tab.Anl.Out_MaxDisplacement + ";" + Tab.Anl.Out_MaxDisplacement].Add(valLst["uᵗᵒᵗ"]);
                                        }
                                        break;
                                }
                                break;
                        }
                        break;
                    // Phased runs always try to record "uᵗᵒᵗ" first, whatever the step scheme.
                    case EAnalysisType.Phased:
                        if (valLst.ContainsKey("uᵗᵒᵗ"))
                        {
                            resSet[Tab.Anl.Out_MaxDisplacement + ";" + Tab.Anl.Out_MaxDisplacement].Add(valLst["uᵗᵒᵗ"]);
                        }
                        // The step scheme is read again here, since valObj and stepSch are shared
                        // across cases and this case does not go through the MEP assignment.
                        valObj = Info.GetValue("StepScheme");
                        stepSch = valObj == null ? EStepScheme.Load : (EStepScheme)valObj;
                        switch (stepSch)
                        {
                            // Under the Load scheme, both time and consolidation are recorded when
                            // present.
                            case EStepScheme.Load:
                                if (valLst.ContainsKey("t"))
                                {
                                    resSet[Tab.Anl.Out_Time + ";" + Tab.Anl.Out_Time].Add(valLst["t"]);
                                }
                                if (valLst.ContainsKey("DoC"))
                                {
                                    // "DoC" is stored as a percentage. For example, 0.42 becomes
                                    // 42.0 in "U (%)".
                                    resSet["U (%);U (%)"].Add(valLst["DoC"] * 100.0);
                                }
                                break;
                            // Under the Limit scheme, only the series matching the consolidation
                            // target is filled, defaulting to Time when Info has no value.
                            case EStepScheme.Limit:
                                valObj = Info.GetValue("ConsolidationTarget");
                                EConsolidationTarget cnsTar = (valObj != null && stepSch == EStepScheme.Limit) ? (EConsolidationTarget)valObj : EConsolidationTarget.Time;
                                switch (cnsTar)
                                {
                                    case EConsolidationTarget.Consolidation:
                                        if (valLst.ContainsKey("DoC"))
                                        {
                                            resSet["U (%);U (%)"].Add(valLst["DoC"] * 100.0);
                                        }
                                        break;
                                    case EConsolidationTarget.Time:
                                        if (valLst.ContainsKey("t"))
                                        {
                                            resSet[Tab.Anl.Out_Time + ";" + Tab.Anl.Out_Time].Add(valLst["t"]);
                                        }
                                        break;
                                }
                                break;
                        }
                        break;
                    // Footing records no headline scalar, and it is also excluded from the
                    // mobilized-mass series below.
                    case EAnalysisType.Footing:
                        break;
                }

            
                // Mobilized mass "Vm" is recorded for every type except K0 and Footing, whenever
                // Analysis.Val provides it.
                if (anlTyp != EAnalysisType.K0 && anlTyp != EAnalysisType.Footing)
                {
                    if (valLst.ContainsKey("Vm"))
                    {
                        resSet[Tab.Anl.Out_MobilizedMass + ";" + Tab.Anl.Out_MobilizedMass].Add(valLst["Vm"]);
                    }
                }

                // Maximum moment and normal force are recorded for every analysis type, K0 and
                // Footing included, when present.
                if (valLst.ContainsKey("M max"))
                {
                    resSet[Tab.Anl.Out_MaxMoment + ";" + Tab.Anl.Out_MaxMoment].Add(valLst["M max"]);
                }

                if (valLst.ContainsKey("N max"))
                {
                    resSet[Tab.Anl.Out_MaxNormalForce + ";" + Tab.Anl.Out_MaxNormalForce].Add(valLst["N max"]);
                }
            }
            else
            {
                // In deterministic mode each call represents one increment of a single analysis.
                // Types other than the three listed below append nothing.
                switch (anlTyp)
                {
                    case EAnalysisType.SetActiveElas:
                        if (valLst.ContainsKey("αᵗᵒᵗ"))
                        {
                            resSet[Tab.Anl.Out_LoadMultiplier + ";" + Tab.Anl.Out_LoadMultiplier].Add(valLst["αᵗᵒᵗ"]);
                        }
                        if (valLst.ContainsKey("∫p·u"))
                        {
                            // External work "∫p·u" is scaled by the "Work" factor, matching the K0
                            // energy scaling above.
                            resSet[Tab.Anl.Out_ExternalWork + ";" + Tab.Anl.Out_ExternalWork].Add(valLst["∫p·u"] / Tables.SclFct["Work"]);
                        }
                        // The increment series appends its own current length, so successive calls
                        // store 0, 1, 2 and so on. This gives a step counter for the x-axis.
                        resSet[Tab.Anl.Out_LoadIncrements + ";" + Tab.Anl.Out_LoadIncrements].Add(resSet[Tab.Anl.Out_LoadIncrements + ";" + Tab.Anl.Out_LoadIncrements].Count);
                        break;
                    case EAnalysisType.MEP:
                        if (valLst.ContainsKey("α"))
                        {
                            resSet[Tab.Anl.Out_LoadMultiplier + ";" + Tab.Anl.Out_LoadMultiplier].Add(valLst["α"]);
                        }
                        if (valLst.ContainsKey("∫p·u"))
                        {
                            resSet[Tab.Anl.Out_ExternalWork + ";" + Tab.Anl.Out_ExternalWork].Add(valLst["∫p·u"] / Tables.SclFct["Work"]);
                        }
                        resSet[Tab.Anl.Out_LoadIncrements + ";" + Tab.Anl.Out_LoadIncrements].Add(resSet[Tab.Anl.Out_LoadIncrements + ";" + Tab.Anl.Out_LoadIncrements].Count);
                        break;
                    // Phased increments record time, DoC and two further percentages. The
                    // percentages come from the solver rather than from Analysis.Val.
                    case EAnalysisType.Phased:
                        if (valLst.ContainsKey("t"))
                        {
                            resSet[Tab.Anl.Out_Time + ";" + Tab.Anl.Out_Time].Add(valLst["t"]);
                        }
                        if (valLst.ContainsKey("DoC"))
                        {
                            resSet["U (%);U (%)"].Add(valLst["DoC"] * 100.0);
                        }
                        if (valLst.ContainsKey("∫p·u"))
                        {
                            // "∫p·u" in Analysis.Val gates the work-based percentage, but the
                            // value comes from Analysis.Solve.GetDoC_W() and is multiplied by 100.
                            resSet["U[W] (%);U[W] (%)"].Add(Analysis.Solve.GetDoC_W() * 100.0);
                        }
                        if (valLst.ContainsKey("pₑₒ avr"))
                        {
                            // Likewise, "pₑₒ avr" gates the pressure-based percentage, which comes
                            // from Analysis.Solve.GetDoC_P() and is multiplied by 100.
                            resSet["U[P] (%);U[P] (%)"].Add(Analysis.Solve.GetDoC_P() * 100.0);
                        }
                        if (valLst.ContainsKey("∫p·u"))
                        {
                            resSet[Tab.Anl.Out_ExternalWork + ";" + Tab.Anl.Out_ExternalWork].Add(valLst["∫p·u"] / Tables.SclFct["Work"]);
                        }
                        // This works like the load-increment counter above. Each call appends the
                        // current count of time increments, starting at 0.
                        resSet[Tab.Anl.Out_TimeIncrements + ";" + Tab.Anl.Out_TimeIncrements].Add(resSet[Tab.Anl.Out_TimeIncrements + ";" + Tab.Anl.Out_TimeIncrements].Count);
                        break;
                    // Footing appends nothing in deterministic mode.
                    case EAnalysisType.Footing:
                        break;
                }
            }
        }
    }
}
