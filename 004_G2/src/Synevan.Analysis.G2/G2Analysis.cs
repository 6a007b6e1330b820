/*
 * Runs one or more finite element analysis stages from a queue. PerformAnalysis first creates a
 * G2Analysis per stage and validates it with PreRun. CheckProblemStochastic then works out how
 * many repeated runs each stage needs, and the static element and transform dictionaries are
 * reset. The shared run index k is then driven across all stages that are still flagged to run.
 * Each Run call initialises, meshes, builds the FEM, maps earlier results, and assembles and
 * solves each analysis type in turn, inside an adaptive loop. PostRun is called on every created
 * analysis even when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Localize;
using Synevan.Localize.Resources;
using Telmeza.Transform;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using System.Runtime.CompilerServices;
using Sp.Agent.Core.Execution;

namespace Synevan.Analysis.G2
{
    public partial class G2Analysis
    {
        // Stage related

        public Graph Graph; // reference to Stage.Data, not a copy
        public IAnalysisProgress Progress { get; private set; }
        /// <summary>
        /// Feature-to-type map handed to Mesh.FormResult together with Materials when the result
        /// headers are formed.
        /// </summary>
        public Dictionary<SynevanFeature, Type> Features;
        /// <summary>
        /// Maps each material to the shapes that use it; CheckProblemStochastic passes each shape
        /// set to the stochastic check of that material's parameters.
        /// </summary>
        public Dictionary<Synevan.Data.Material, HashSet<SynevanShape>> Materials;
        /// <summary>
        /// Set when any project parameter check reports more than one run; cleared again in
        /// CheckProblemStochastic if the resolved run count is 1.
        /// </summary>
        public bool Stochastic;

        internal Stage Stage;
        /// <summary>
        /// Stage whose results are mapped into this analysis before assembly; a non-null Start also
        /// switches assembly mapping to Auto.
        /// </summary>
        internal Stage Start;
        internal SimplexMesh Mesh;
        internal G2FEM Fem;

        internal G2Assemble Assemble;
        internal G2Solve Solve;
        internal G2Output Output;

        /// <summary>
        /// Result object returned by Run and attached to Stage.Result by CheckProblemStochastic, so
        /// repeated runs keep filling the same instance.
        /// </summary>
        internal StageResults Result;
        /// <summary>
        /// When not null, nodal results are averaged from this store into Var before the analysis
        /// of the own type is assembled.
        /// </summary>
        internal Store StoIni;

        public EAnalysisType Type { get; private set; }
        public Parameters.SynevanParameters Info { get; private set; }
        /// <summary>
        /// adpNum bounds the adaptive loop in Run and adpItr counts it from 1; run is the current
        /// run index k and runNum the total runs resolved for this analysis.
        /// </summary>
        internal int adpNum, adpItr = 1, run, runNum;
        /// <summary>
        /// Shape sets kept per analysis; they are created empty in the constructor.
        /// </summary>
        internal HashSet<SynevanShape> NoFlowDomains, PastFlowDomains;

        // Analysis tools

        public EFlowRule FlowRule { get; private set; }
        public ETimeScope TimeScope { get; set; }
        public EFECode Element { get; set; }

        internal SortedList<EAnalysisType, List<EAnalysisPhase>> AnalysesIni;
        /// <summary>
        /// Phases to run per analysis type; Run visits the keys in sorted order, assembles with the
        /// first phase and solves with the whole list.
        /// </summary>
        internal SortedList<EAnalysisType, List<EAnalysisPhase>> Analyses;
        /// <summary>
        /// Element formulations keyed by code; Run repeats meshing and solving once for each key
        /// after pushing it with SetElement.
        /// </summary>
        internal SortedList<EFECode, G2FEM> Elements;
        internal Dictionary<SynevanShape, List<Type>> AutoFeature;
        internal Dictionary<SynevanShape, List<SynevanFeature>> OldFeature;
        internal Dictionary<EFEDofType, Dictionary<string, int>> MapLstIni;
        internal Dictionary<EFEDofType, Dictionary<string, int>> MapLstVar;
        /// <summary>
        /// Current variables; Run saves the previous reference so FEM mapping can read the values
        /// of the prior adaptive iteration.
        /// </summary>
        internal Dictionary<string, double[]> Var;
        internal Dictionary<string, double> Val;
        internal Dictionary<object, double> Par;
        /// <summary>
        /// Keyed text log; SetStageFail copies the "Solver Status" entry from a failed start stage
        /// into the follower's log.
        /// </summary>
        internal Dictionary<string, string> Log;
        private string LogMainSeparator, LogSolverSeparator;
        internal StreamWriter streamFem, streamAsm, streamSol;
        internal double StressLevel;
        internal bool IsValid = true, LinearK0 = true;

        internal EStrainOption StrainOption;
        /// <summary>
        /// MapState together with a non-null MapLstVar makes Run rebuild the mesh from the previous
        /// one and map variables from the previous FEM.
        /// </summary>
        internal bool UnDrained, Drained, Adapt, MapIni, MapState;
        internal bool LinearPlastic, StationaryLA, StationaryEP, ZeroDilation, ConstantDilation;
        internal bool IsotropicElastic, LinearElastic, SingleYield, CavitationCutOff, Hardening, Creep;
        /// <summary>
        /// FirstRun and HasResults decide whether result headers are formed again; LastRun lets
        /// Output.Build run on the final stochastic pass.
        /// </summary>
        internal bool HasResults, HasWeight, HasRandom, HasLinked, FirstRun, LastRun, AutoInit, MaterialChange;
        internal string LogInnerSeparator;
        private Dictionary<EAnalysisType, Dictionary<EResType, Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>>> MapDic;
        private Dictionary<EResType, List<Type>> MapTyp;



        // Constructor

        public G2Analysis(EAnalysisType type)
        {
            // Only the collections shown here are created; Materials, Info, Progress, Stage and
            // Analyses are left null until set elsewhere, so Run and CheckProblemStochastic depend
            // on PreRun or Init having set them.
            Type = type;
            AnalysesIni = new SortedList<EAnalysisType, List<EAnalysisPhase>>();
            Elements = new SortedList<EFECode, G2FEM>();
            AutoFeature = new Dictionary<SynevanShape, List<Type>>();
            OldFeature = new Dictionary<SynevanShape, List<SynevanFeature>>();
            NoFlowDomains = new HashSet<SynevanShape>();
            PastFlowDomains = new HashSet<SynevanShape>();

            Val = new Dictionary<string, double>();
            Par = new Dictionary<object, double>();
            Var = new Dictionary<string, double[]>();
            Log = new Dictionary<string, string>();
        }



        // Static functions

        public static Stage PerformAnalysis(IEnumerable<Stage> analysisQueue, Parameters.SynevanParameters projectParams, IAnalysisProgress progress)
        {
            // One G2Analysis per accepted stage, keyed by the stage object itself, so StartFrom
            // references can be looked up directly.
            var analyses = new Dictionary<Stage, G2Analysis>();
            var runs = analysisQueue.ToArray();
            // Returned to the caller; it holds the last stage visited that succeeded, was
            // terminated, was stochastic, or was marked failed because its start stage had failed.
            Stage lastConvergedRun = null;

            try
            {
                // Prepare analyses

                foreach (var stage in runs)
                {
                    // Check app compatibility

                    var attrs = typeof(Data.EAnalysisType).GetField(stage.AnalysisType.ToString()).GetCustomAttributes(typeof(ApplicationAttribute), false);
                    // A stage type that carries application attributes is skipped when none of
                    // them names the required application; a type with no attributes is always
                    // accepted.
                    if (attrs.Length > 0 && attrs.All(app => !(app as ApplicationAttribute).AppName.Contains("WelviRel")))
                    {
                        progress.WriteLine(EProgressPage.Log1, string.Format(Anl.Msg_1 + " '{0}'. " + Anl.Msg_2 + " {1}", stage.Name, string.Join(", ", attrs.Select(a => string.Join(", ", (a as ApplicationAttribute).AppName)))), EProgressIcon.FatalError);
                        continue;
                    }

                    // Bounds are computed before PreRun, so the analysis sees the current extents
                    // of the stage graph.
                    stage.Data.Bounds = stage.Data.FindBounds(true, true);
                    analyses[stage] = new G2Analysis(stage.AnalysisType);

                    // IsValid stores the PreRun outcome; invalid analyses stay in the dictionary
                    // and still get PostRun, but they are excluded from stochastic checks and from
                    // the run loop.
                    if (!(analyses[stage].IsValid = analyses[stage].PreRun(stage, projectParams, progress)))
                        progress.WriteLine(EProgressPage.Log1, stage.Name + ": " +Anl.Msg_3, EProgressIcon.FatalError);
                }

                // Check for random parameters and decide the total number of runs required for each analysis stage

                var runNum = CheckProblemStochastic(analyses, projectParams, progress);

                // A termination raised during preparation or the stochastic check skips every run
                // but still reaches the termination block.
                if (!progress.MustTerminate)
                {
                    // The lambda ignores its stage, so the total equals the number of queued
                    // stages times the run count; for example, 3 stages and 5 runs give 15 steps.
                    progress.TotalSteps = runs.Sum(s => runNum);

                    // The dictionaries are static and therefore shared by every analysis; they are
                    // cleared once per call, before the first Run.
                    InitStaticDic();

                    // Perform analysis

                    for (int k=1; k <=runNum; k++)
                    {
                        // Stages are picked again on each pass, so a stage drops out once its flag
                        // is no longer ToRun; a stage with fewer runs than the overall count stops
                        // early.
                        runs = analyses.Keys.Where(s => s.RunFlag == ERunFlag.ToRun && analyses[s].IsValid).ToArray();
                        progress.ClearPage(EProgressPage.Log2);
                        foreach (var stage in runs)
                        {
                            progress.CurrentStep = progress.CurrentStep;
                            progress.AnalysisName = typeof(EAnalysisType).GetField(stage.AnalysisType.ToString()).FirstAttribute<DescriptionAttribute>().Description;
                            progress.StageName = stage.Name;
                            // Termination is cleared per stage, so a termination request only
                            // stops the loop through the break that checks it before the next
                            // stage starts.
                            progress.MustTerminate = false;

                            // From a stage that failed. Mark as failed.

                            if (stage.StartFrom != null && stage.StartFrom.Result.Status != EAnalysisStatus.Succeeded)
                            {
                                // The assignment records k as the current run, and the comparison
                                // passes true only on the stage's own last run, so FailedToRun is
                                // set only then.
                                SetStageFail(stage, analyses, progress, (analyses[stage].run = k) == analyses[stage].runNum);
                                lastConvergedRun = stage;
                                continue;
                            }

                            try
                            {
                                // Perform it

                                stage.Result = analyses[stage].Run(k);

                                // Update run flag

                                var flag = k < analyses[stage].runNum && analyses[stage].Stochastic && !progress.MustTerminate
                                        ? ERunFlag.ToRun : Stage.DetermineRunFlag(stage.Result.Status);
                                // A stochastic stage with runs left stays ToRun so the next k
                                // picks it up. For example, with runNum 3 the flag is ToRun after
                                // k = 1 and k = 2, and only after k = 3 is it derived from the
                                // status.
                                stage.RunFlag = flag;
                                progress.UpdateRunFlag(stage.GUID.ToString(), flag);

                                // Stochastic results count as reached even when a single run
                                // failed, because later runs still add to them.
                                if (stage.Result.Status == EAnalysisStatus.Succeeded || stage.Result.Status == EAnalysisStatus.Terminated || stage.Result.IsStochastic)
                                    lastConvergedRun = stage;

                                progress.LastStageName = stage.Name;

                                if (progress.MustTerminate)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                // An exception during Run marks only this stage as failed; the
                                // loop carries on with the next stage.
                                stage.Result.Status = EAnalysisStatus.Failed;
                                stage.RunFlag = ERunFlag.FailedToRun;
                                progress.WriteLine(EProgressPage.Log1, string.Format(Anl.Msg_4 + " '{0}': {1}", stage.Name, ex.Message), EProgressIcon.FatalError);
                                progress.ShowPage(EProgressPage.Log1);
                            }

                            // Advanced once per stage visit, whether that visit succeeded or
                            // threw.
                            progress.CurrentStep++;
                        }

                        if (progress.MustTerminate)
                            break;
                    }
                }

                // Termination

                progress.Terminate();
                // Final labels that the progress display shows after the loop ends.
                progress.StageName = "Analysis";
                progress.AnalysisName = progress.MustTerminate ? "Terminated" : "Done";
                if (!progress.MustTerminate) progress.CurrentStep++;
            }
            catch (Exception ex)
            {
                progress.WriteLine(EProgressPage.Log1, string.Format(Anl.Msg_5, ex.Message), EProgressIcon.FatalError);
                progress.ShowPage(EProgressPage.Log1);
            }
            finally
            {
                // Runs even when preparation or the loop throws, and also for analyses whose
                // PreRun failed.
                foreach (var a in analyses.Values)
                    a.PostRun();
            }

            return lastConvergedRun;
        }

        private static void InitStaticDic()
        {
            // Dof tables keyed by element type and dof type, plus per-material dof tables,
            // dof-to-variable names and element families.
            FENode.Dof = new SortedDictionary<EFEType, Dictionary<EFEDofType, Dictionary<EFEDof, int>>>(); // Defines, stores dof by element and dof type
            FENode.MatDof = new Dictionary<Data.Material, Dictionary<EFEDofType, Dictionary<EFEDof, int>>>(); // Defines, stores dof by element and dof type
            FENode.MatVar = new Dictionary<EFEDof, string>(); // Mapping Dof-Var
            FENode.Family = new Dictionary<EFEType, Dictionary<EFEDofType, EElementFamily>>(); // Dof>Variables

            // Per-material transformation data keyed by cone and dof, plus the dof lists used for
            // transformation, consideration and compression.
            Transforms.D = new Dictionary<Data.Material, Dictionary<Telmeza.Conic.ECone, Dictionary<EFEDof, Dictionary<int, double>>>>(); // Transformation matrix [T]
            Transforms.R = new Dictionary<Data.Material, Dictionary<Telmeza.Conic.ECone, Dictionary<EFEDof, double>>>();
            Transforms.I = new Dictionary<Data.Material, Dictionary<Telmeza.Conic.ECone, Dictionary<EFEDof, double>>>();
            Transforms.DofTrf = new Dictionary<Data.Material, List<EFEDof>>(); // Dof for transformation
            Transforms.DofCon = new Dictionary<Data.Material, List<EFEDof>>(); // Dof consider
            Transforms.DofCmp = new Dictionary<Data.Material, List<EFEDof>>(); // DOF to be compressed (different cones)
            Transforms.DirCos = new Dictionary<Data.Material, Dictionary<EFEDof, double>>();
        }

        private static void SetStageFail(Stage stage, Dictionary<Stage, G2Analysis> analyses, IAnalysisProgress progress, bool lastRun)
        {
            progress.WriteLine(EProgressPage.Log1, string.Format(stage.Name + Anl.Msg_6 + " '{0}' " + Anl.Msg_7, stage.StartFrom.Name), EProgressIcon.FatalError);
            progress.ShowPage(EProgressPage.Log1);
            // The solver status of the start stage is copied only when that stage was analysed in
            // this call and logged one.
            if (analyses.ContainsKey(stage.StartFrom) && analyses[stage.StartFrom].Log.ContainsKey("Solver Status"))
                analyses[stage].Log["Solver Status"] = analyses[stage.StartFrom].Log["Solver Status"];
            stage.Result.Status = EAnalysisStatus.Failed;
            // On earlier runs the flag stays ToRun, so a stochastic follower is visited again and
            // keeps failing consistently on each k.
            if (lastRun) stage.RunFlag = ERunFlag.FailedToRun;
            // Stochastic failures still refresh the general plot from the "Global" XY series, so
            // the summary covers every run.
            if (analyses[stage].Stochastic)
                analyses[stage].Output.FormPlotGeneral(analyses[stage].Output.XYplots["Global"]);
        }

        /// <summary>
        /// Returns the largest run count resolved for any valid analysis, with a minimum of 1;
        /// PerformAnalysis uses it as the bound of its run loop.
        /// </summary>
        private static int CheckProblemStochastic(Dictionary<Stage, G2Analysis> analyses, Parameters.SynevanParameters projectPars, IAnalysisProgress progress)
        {
            // find the project inducted number of runs and default to 1 if none were found
            var temp = projectPars.GetValue("RFruns");
            // The project parameter is unboxed directly to int, so it must hold an int when
            // present; when it is missing, every parameter check receives 1.
            var projectRuns = temp != null ? (int)temp : 1;
            int fromProject = 1;

            // shapes and parameters having a result field (e.g. Tunnel, Footing, etc.)
            PropertyDescriptorCollection properties = null;

            // cache to handle shapes in different regions (material parameters) at the same time
            Dictionary<MaterialParameter, HashSet<SynevanShape>> shapesCache = new Dictionary<MaterialParameter, HashSet<SynevanShape>>();

            //####################### 1. decide runNumn for each run based on material parameters and randon project parameters
            foreach (var analysis in analyses.Values.Where(a => a.IsValid))
            {
                // nothing stochastic is detected, set to default
                analysis.runNum = int.MaxValue;

                // identify the material parameters
                foreach (var material in analysis.Materials.Keys)
                {
                    // The return value of each material parameter check is ignored; only its side
                    // effects on the analysis and shapesCache count here.
                    if (material.Parameters != null)
                    {
                        properties = ((SynevanParameters)material.Parameters).GetProperties();
                        for (int i = 0; i < properties.Count; i++)
                            properties[i].CheckStochastic(material, analysis, progress, shapesCache, analysis.Materials[material], projectRuns);
                    }
                }

                // identify the project parameters (include Result, but don't include shapes)
                properties = analysis.Info.GetProperties();
                // The project parameters receive the soil faces as their shapes, and any check
                // that returns more than 1 marks the analysis stochastic.
                for (int i = 0; i < properties.Count; i++)
                    analysis.Stochastic |= properties[i].CheckStochastic(null, analysis, progress, shapesCache, analysis.Stage.Data.Faces.Where(f => f.Type == FaceType.Soil).ToList(), projectRuns) > 1;

                // int.MaxValue means no check lowered the count, so the analysis runs once.
                if (analysis.runNum == int.MaxValue)
                    analysis.runNum = 1;
            }

            // adjust random range for material parameters
            foreach (var p in shapesCache.Keys)
            {
                // The random field box of each cached parameter grows to cover the bounds of every
                // shape that uses it.
                foreach (var shape in shapesCache[p])
                    p.Data[EMaterialParameterDependency.Project].Random.Box.Union(((BaseShape)shape).Bounds.ToBox());

                // The box is enlarged by the smaller of 1e-6 and its own diagonal, so a box
                // smaller than 1e-6 grows only by its own diagonal.
                p.Data[EMaterialParameterDependency.Project].Random.Box.Enlarge(Math.Min(1e-6, p.Data[EMaterialParameterDependency.Project].Random.Box.DiagLength));
            }

            //####################### 2. Resolve runNums. Some runs are followers, therefore need to follow the leader

            var analysisGraph = new Dictionary<Stage, List<Stage>>();

            // group the analyses by the attached definition stage (the defintion Group members are the same objects as analyses.Keys)
            foreach (var start in analyses.Keys.Where(s => !s.IsFollowed))
            {
                // Each group starts at a stage that nothing follows and walks StartFrom back up
                // the chain, keeping only the stages analysed in this call.
                analysisGraph[start] = new List<Stage>() { start };
                var follower = start.StartFrom;
                while (follower != null)
                {
                    if (analyses.ContainsKey(follower))
                        analysisGraph[start].Add(follower);
                    follower = follower.StartFrom;
                }
            }

            // adjust total number of runs based on leaders and their followers

            foreach (var gr in analysisGraph.Values)
            {
                // The smallest count above 1 in a group sets the cap. For example, counts 1, 5 and
                // 3 give 3, and clamping turns them into 1, 3 and 3.
                int minDefinedRuns = int.MaxValue;
                foreach (var analysis in gr)
                    if (analyses[analysis].runNum > 1)
                        minDefinedRuns = Math.Min(minDefinedRuns, analyses[analysis].runNum);

                // A group with no repeated stage keeps a cap of 1, which leaves single runs as
                // they are.
                if (minDefinedRuns == int.MaxValue)
                    minDefinedRuns = 1;

                // A stage can sit in more than one chain, so it ends with the smallest cap of
                // every group it belongs to.
                foreach (var analysis in gr)
                    analyses[analysis].runNum = Math.Min(analyses[analysis].runNum, minDefinedRuns);
            }

            foreach (var analysis in analyses.Values.Where(a => a.IsValid))
            {
                // A single run clears Stochastic even if a parameter check set it earlier.
                if (analysis.runNum == 1)
                {
                    analysis.Stochastic = false;
                    // opened stochastic result and then set to nonstochastic
                    if (analysis.Stage.IsFollowed)
                    {
                        // A stage that others start from is queued again unless it is held with an
                        // existing result.
                        if (analysis.Stage.RunFlag != ERunFlag.Hold || analysis.Stage.Result == null)
                            analysis.Stage.RunFlag = ERunFlag.ToRun;
                    }
                    if (analysis.Stage.RunFlag != ERunFlag.Hold)
                        analysis.Stage.Result = analysis.Result;
                }
                else
                {
                    // Repeated runs always start from this analysis's own result and are queued.
                    analysis.Stage.Result = analysis.Result;
                    analysis.Stage.RunFlag = ERunFlag.ToRun;
                }
                // Plot dictionaries are initialised for every valid analysis before any run
                // starts.
                analysis.Output.InitPlotGeneralDic();

                if (analysis.Stochastic)
                {
                    analysis.InitProgressSummary();
                    analysis.Result.IsStochastic = true;
                }

                // The loop bound for PerformAnalysis is the maximum over valid analyses, so
                // shorter stages drop out through their run flags.
                fromProject = Math.Max(fromProject, analysis.runNum);
            }

            // just to be safe
            if (fromProject == int.MaxValue)
                return 1;

            // With no valid analysis this stays 1.
            return fromProject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PreRun(Stage stage, Parameters.SynevanParameters projectPars, IAnalysisProgress progress)
        {
            // Delegates to the execution service, passing this analysis, the stage, the project
            // parameters and progress, and returns its result as the validity flag.
            return (bool)PermutedExecutionServices2.ExecuteMethod(this, "beda5ab463c54dc082efd444e97685cd", "BCA060F10E9BD15045AF1E7DBA8999EA", stage, projectPars, progress);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostRun()
        {
            // Delegates cleanup to the execution service for this analysis; PerformAnalysis calls
            // it for every created analysis.
            PermutedExecutionServices2.ExecuteMethod(this, "6266ed9950cb4da194b3b2f14301ec7c", "BCA060F10E9BD15045AF1E7DBA8999EA");
        }

        private void DisposeLinkedData()
        {
            // Releases external data linked to material parameters, such as profiles and maps,
            // reading only the Null dependency entry of each parameter.
            foreach (var material in Materials.Keys)
                // profiles and maps beloning to GS parameters in layers etc
                if (material.Parameters != null)
                {
                    var props = ((SynevanParameters)material.Parameters).GetProperties();
                    for (int i = 0; i < props.Count; i++)
                        if (props[i].PropertyType == typeof(MaterialParameter))
                        {
                            var prop = props[i].GetValue(props[i].Name) as MaterialParameter;
                            if (prop != null)
                            {
                                var data = prop.Data[EMaterialParameterDependency.Null];
                                // Profile parameters are released only when linked with a profile
                                // present, and permeability parameters only when linked with a map
                                // present.
                                if (data.Type == EMaterialParameterType.Profile && data.IsLinked)
                                {
                                    if (data.Profile != null)
                                        data.ReleaseLinkedData();
                                }
                                else
                                    if (data.Type == EMaterialParameterType.Permeability && data.IsLinked && data.Map != null)
                                        data.ReleaseLinkedData();
                            }
                        }
                }
        }
        // Public functions

        public StageResults Run(int run)
        {
            // Stored so that helpers can tell which stochastic run is active.
            this.run = run;
            Stopwatch sw = new Stopwatch();
            // Names the current step; the catch block reports it so the failing phase shows in the
            // log.
            string label = "Init";
            bool solveSuccess = false;
            try
            {
                // Init the G2 structures

                sw.Reset();
                sw.Start();

                // An invalid or terminated Init skips all meshing, but the finally block still
                // sets the status and calls Finalise.
                IsValid = Init();

                sw.Stop();
                Progress.WriteLine(EProgressPage.Log2, string.Format("INIT TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));
                if (!Progress.MustTerminate && IsValid)
                    foreach (var e in Elements.Keys)
                    {
                        // push the e-th element into structure

                        SetElement(e);
                        // A new mesh is made for each element code, so the element codes do not
                        // share a mesh.
                        Mesh = new SimplexMesh(Graph, Info);

                        // Resets the adaptive loop for each element; it runs adpNum times unless a
                        // solve fails or termination is requested.
                        adpItr = 1;
                        while (adpItr <= adpNum)
                        {
                            // if FEM fails retriev older results. back up ones are cleared now to release the memory for Mesh and FEM
                            var femBack = Fem;
                            // Keeps the FEM and variables of the previous adaptive iteration,
                            // because the rebuild below replaces Fem.
                            var varBack = Var;

                            FormMeshAutoFeatures();

                            switch (Type)
                            {
                                case EAnalysisType.None:

                                    label = "Mesh";
                                    Mesh = Mesh.Build(null);
                                    Result = Mesh.FormResult(Stage, Result, Features, Materials);

                                    if (!Progress.MustTerminate && Mesh.OK)
                                    {
                                        // Mesh-only analyses count as successful once the mesh is
                                        // built and no termination is requested.
                                        Result.Status = Status(solveSuccess = true);
                                    }

                                    break;

                                default:

                                    solveSuccess = false;
                                    sw.Reset();
                                    sw.Start();

                                    label = "Mesh";
                                    // callibration requires the same mesh throughout all its iterations. There results do not keep mapping order
                                    if (MapState && MapLstVar != null)
                                        Mesh = new SimplexMesh(Graph, Info).Build(Mesh);
                                    else
                                        Mesh = Mesh.Build(null);

                                    // when more then one results exist, do not save headers history again
                                    if (!HasResults && FirstRun)
                                        Result = Mesh.FormResult(Stage, Result, Features, Materials);

                                    // A failed mesh leaves solveSuccess false, which ends the
                                    // adaptive loop below and gives the Failed status.
                                    if (!Progress.MustTerminate && Mesh.OK)
                                    {
                                        sw.Stop();
                                        Progress.WriteLine(EProgressPage.Log2, string.Format("MESH TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));
                                        sw.Reset();
                                        sw.Start();
                                        FormAnalysisAutoFeatures();

                                        label = "FEM";
                                        // The FEM is built for every analysis type at once;
                                        // assembly and solving then go type by type in sorted key
                                        // order.
                                        Fem = new G2FEM(this).Build(Analyses);

                                        if (!Progress.MustTerminate)
                                        {
                                            sw.Stop();
                                            Progress.WriteLine(EProgressPage.Log2, string.Format("FEM TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));
                                            foreach (var ep in Analyses.Keys)
                                            {
                                                // Clearing the previous type's assembler and solver
                                                // before the forced collection lets their memory be
                                                // reclaimed before new ones are built.
                                                Assemble = null;
                                                Solve = null;

                                                GC.Collect(2);

                                                sw.Reset();
                                                sw.Start();

                                                label = "Mapping";

                                                // Map from results
                                                if (Start != null && Start.Result != null)
                                                    MapFromResult(Start, ep);

                                                // Map from variables
                                                if (ep == Type)
                                                {
                                                    // If stochastics, avrage nodal results first
                                                    if (StoIni != null)
                                                        Fem.MapFromFemAveraged(Var, StoIni);

                                                    // Maps variables from the previous adaptive
                                                    // iteration through MapLstVar, using the FEM and
                                                    // variables kept before the rebuild.
                                                    if (MapState && MapLstVar != null)
                                                        Fem.MapFromFem(Var, femBack, varBack, MapLstVar);

                                                    // The backups are dropped after the analysis's own
                                                    // type is mapped, so older FEM data is not held
                                                    // through solving.
                                                    femBack = null;
                                                    varBack = null;
                                                }

                                                if (Progress.MustTerminate)
                                                    break;

                                                sw.Stop();
                                                Progress.WriteLine(EProgressPage.Log2, string.Format("MATCH TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));

                                                // A type with no phases is mapped but not assembled
                                                // or solved, so solveSuccess stays at its last
                                                // value.
                                                if (Analyses[ep].Count > 0)
                                                {
                                                    sw.Reset();
                                                    sw.Start();

                                                    label = "Assemble";
                                                    // Assembly uses only the first phase of the type and
                                                    // maps automatically only when a start stage exists.
                                                    Assemble = new G2Assemble(this, ep).Build(Analyses[ep].First(), Start != null ? EMappingOption.Auto : EMappingOption.None);

                                                    if (Progress.MustTerminate)
                                                        break;

                                                    sw.Stop();
                                                    Progress.WriteLine(EProgressPage.Log2, string.Format("ASSEMBLE TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));
                                                    sw.Reset();
                                                    sw.Start();

                                                    label = "Solve";
                                                    Solve = new G2Solve(this, ep);
                                                    // The first failed or terminated type stops the
                                                    // remaining types, and the adaptive loop then ends
                                                    // too.
                                                    solveSuccess = Solve.Execute(Analyses[ep]);

                                                    sw.Stop();
                                                    Progress.WriteLine(EProgressPage.Log2, string.Format("SOLVE TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));

                                                    if (Progress.MustTerminate || !solveSuccess)
                                                        break;
                                                }
                                            }

                                            // Auto features added for meshing and analysis are
                                            // removed before output, whatever the solve outcome.
                                            RemoveAutoFeatures();

                                            sw.Reset();
                                            sw.Start();

                                            label = "Output";

                                            // Do not call Output.Build() when solver was not called
                                            if (Solve != null && Solve.HasResults)
                                            {
                                                // In stochastic series, output is built only on the
                                                // last run or for stages that others start from, on
                                                // termination or in mapping mode.
                                                if (Progress.MustTerminate || LastRun || Stage.IsFollowed || MapState)
                                                    Result = Output.Build(Start, Result);
                                            }

                                            sw.Stop();

                                            Progress.WriteLine(EProgressPage.Log2, string.Format("RESULTS TIME = {0,9:mm\\.ss\\.ff}", sw.Elapsed));

                                            Progress.WriteLine(EProgressPage.Log2, LogSolverSeparator);
                                            Progress.WriteLine(EProgressPage.Log2, "");
                                        }
                                    }

                                    break;
                            }
                            // Ends adaptive iteration on failure or termination, so the last
                            // successful state is not refined further.
                            if (Progress.MustTerminate || !solveSuccess)
                                break;

                            adpItr++;
                        }
                    }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole analysis by setting MustTerminate, which also stops
                // PerformAnalysis after this stage.
                Result.Status = EAnalysisStatus.Failed;
                Progress.WriteLine(EProgressPage.Log1, string.Format(Anl.Msg_8 + " {0}: {1}", label, ex.Message), EProgressIcon.FatalError);
                Progress.ShowPage(EProgressPage.Log1);
                Progress.MustTerminate = true;
            }
            finally
            {
                // An explicit Failed status is kept; otherwise termination gives Terminated, and
                // success needs both a valid Init and a successful solve.
                if (Result.Status != EAnalysisStatus.Failed)
                    Result.Status = Status(IsValid && solveSuccess);
                Finalise(Result);
            }
            return Result;
        }

        private EAnalysisStatus Status(bool solveSuccess)
        {
            // Termination overrides the outcome, so a run stopped after a successful solve still
            // reports Terminated.
            if (Progress.MustTerminate) return EAnalysisStatus.Terminated;
            return solveSuccess ? EAnalysisStatus.Succeeded : EAnalysisStatus.Failed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Init()
        {
            // Delegates initialisation to the execution service and returns its result as the
            // validity flag that Run checks before meshing.
            return (bool)PermutedExecutionServices2.ExecuteMethod(this, "b0aa8fb1cf504d08a9cc315b6c683654", "BCA060F10E9BD15045AF1E7DBA8999EA");
        }
    }
}
