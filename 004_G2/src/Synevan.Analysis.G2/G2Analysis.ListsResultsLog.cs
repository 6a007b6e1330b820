/*
 * Builds the ordered phase lists for a stage's analysis types from its features and settings,
 * turns solver output into the stage's critical results and stochastic plot sets, and writes the
 * start and finish banners to the analysis progress page. InitAnalysesList fills AnalysesIni and
 * sets AutoInit, and FormAnalysesList then copies AnalysesIni into Analyses, which
 * FormDeterministicCriticalResults needs to be non-null. Results come from the shared Output, Val
 * and Var stores. LogStart sets the separator strings that LogFinish prints, so it must run first.
 */
using Telmeza;
using Telmeza.Extensions;
using Telmeza.Mesh.D2;
using Synevan.Localize;
using Synevan.Localize.Resources;
using Synevan.Numeric;
using Synevan.Shapes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Synevan.Data;
namespace Synevan.Analysis.G2
{
	public partial class G2Analysis
	{
		/// <summary>
		/// Only the entries for Type and, when pore pressure is found, SeepageAnalysis are
		/// replaced; other keys of AnalysesIni keep what they held. Returns true when any list in
		/// AnalysesIni has at least one phase.
		/// </summary>
		private bool InitAnalysesList() // Uses "Features", "Start", "Info".
		{
			AnalysesIni[Type] = new List<EAnalysisPhase>();
			var hasPorePressure = false;
			switch (Type)
			{
				case EAnalysisType.SeepageAnalysis:
				case EAnalysisType.Drained:
				case EAnalysisType.GroundwaterHeatTransfer:
				case EAnalysisType.SRM2D:
				case EAnalysisType.SRM3D:
				case EAnalysisType.DynamicAnalysis2D:
				case EAnalysisType.MultiplierAnalysis2D:
				case EAnalysisType.MohrCoulombMST:
					var pwpScheme = Info.GetValue("PWPscheme");
					// Pore pressure counts as present when PWPscheme is set to User, or when there
					// is a WaterTable or a FlowBC of Charge or SeepageFace type. A missing
					// PWPscheme falls through to the feature test.
					hasPorePressure = (pwpScheme != null && (EAutoUser)pwpScheme == EAutoUser.User) || Features.Keys.Any(f => f is WaterTable || (f is FlowBC && ((f as FlowBC).Type == EFlowBCType.ChargeBC || (f as FlowBC).Type == EFlowBCType.SeepageFaceBC)));
					if (hasPorePressure)
					{
						AnalysesIni[EAnalysisType.SeepageAnalysis] = new List<EAnalysisPhase>();
						AnalysesIni[EAnalysisType.SeepageAnalysis].Add(EAnalysisPhase.TranSeepage);
					}
					break;
			}
			// Fixed body, distributed and concentrated loads count only outside the heat transfer,
			// dynamic and Mohr-Coulomb types. A Connector with prestress counts for every type,
			// since the || binds after the &&.
			var hasForces = Features.Keys.Any(f => (f is FixedBodyLoad || f is FixedDistributedLoad || f is FixedConcentratedLoad) && (Type != EAnalysisType.GroundwaterHeatTransfer && Type != EAnalysisType.DynamicAnalysis2D && Type != EAnalysisType.MohrCoulombMST) ||
														(f is Connector && (f as Connector).UsePrestress == EYesNo.Yes)); // Connector with prestress
			var sqzeFlow = HasWeight || hasPorePressure || hasForces;
			// AutoInit is true only when there is no weight, no pore pressure and no forces.
			AutoInit = !sqzeFlow;
			switch (Type)
			{
				case EAnalysisType.Undrained:
					AnalysesIni[Type].Add(EAnalysisPhase.Undrained);
					break;
				case EAnalysisType.Drained:
					AnalysesIni[Type].Add(EAnalysisPhase.Drained);
					break;
				case EAnalysisType.GroundwaterHeatTransfer:
					// With no Start stage a Drained phase runs before Temper, giving [Drained,
					// Temper]. With a Start it is [Temper] alone.
					if (Start == null)
					{
						AnalysesIni[Type].Add(EAnalysisPhase.Drained);
					}
					AnalysesIni[Type].Add(EAnalysisPhase.Temper);
					break;
				case EAnalysisType.SRM3D:
				case EAnalysisType.SRM2D:
					// A Drained phase is added only when there is no Start and some Solid or
					// ShearJoint material needs initial stress for TimeScope. The type then picks
					// SRM2d or SRStab.
					if (Start == null && Features.Keys.Any(s => (s is Solid && (s as Solid).Material.NeedInitialStress(TimeScope)) || ((s is ShearJoint && ((Structural)(s as ShearJoint)).Material.NeedInitialStress(TimeScope))) ))
					{
						AnalysesIni[Type].Add(EAnalysisPhase.Drained);
					}
					AnalysesIni[Type].Add(Type == EAnalysisType.SRM2D ? EAnalysisPhase.SRM2d : EAnalysisPhase.SRStab);
					break;
                case EAnalysisType.DynamicAnalysis2D:
                    if(Start == null)
                    {
                        AnalysesIni[Type].Add(EAnalysisPhase.Drained);
                    }
                    AnalysesIni[Type].Add(EAnalysisPhase.Dynamic2d);

                    // Drained2d follows Dynamic2d when any Support uses relaxation. For example,
                    // no Start plus one relaxing support gives [Drained, Dynamic2d, Drained2d].
                    if (Features.Keys.Any(f => f is Support && ((f as Support).UseRelaxation == EYesNo.Yes)))
                    {
                        AnalysesIni[Type].Add(EAnalysisPhase.Drained2d);
                    }
                    break;
                case EAnalysisType.MultiplierAnalysis2D:
                    // Features values hold feature types. Without any multiplier load type
                    // present, no phase is added and this type's list stays empty.
                    if ((Features.Values.Contains(typeof(MultiplierConcentratedLoad)) || Features.Values.Contains(typeof(MultiplierDistributedLoad)) || Features.Values.Contains(typeof(MultiplierBodyLoad))) )
                    {
                        if (Start == null)
                        {
                            // The update option picks the single preparatory phase. For example,
                            // UpdateFlow gives [Seepage, MultiplierMesh, Multiplier,
                            // MultiplierAnalysis2D]. An option matching no case adds nothing
                            // before the three multiplier phases.
                            switch ((EUpdateOption)Info.GetValue("UpdateOption"))
                            {
                                case EUpdateOption.WriteAgain:
                                    if (Start == null) AnalysesIni[Type].Add(EAnalysisPhase.Drained);
                                    break;
                                case EUpdateOption.UpdateFlow:
                                    AnalysesIni[Type].Add(EAnalysisPhase.Seepage);
                                    break;
                                case EUpdateOption.UpdateStress:
                                    AnalysesIni[Type].Add(EAnalysisPhase.InitialStress);
                                    break;
                            }
                        }
                        AnalysesIni[Type].Add(EAnalysisPhase.MultiplierMesh);
                        AnalysesIni[Type].Add(EAnalysisPhase.Multiplier);
                        AnalysesIni[Type].Add(EAnalysisPhase.MultiplierAnalysis2D);
                    }
                    break;

                case EAnalysisType.MohrCoulombMST:
                    // Without a Start the Mohr-Coulomb chain is [Drained, Mohrstaedt,
                    // MohrInterpolation, MohrPostprocess].
                    if (Start == null) AnalysesIni[Type].Add(EAnalysisPhase.Drained);

                    AnalysesIni[Type].Add(EAnalysisPhase.Mohrstaedt);
                    AnalysesIni[Type].Add(EAnalysisPhase.MohrInterpolation);
                    AnalysesIni[Type].Add(EAnalysisPhase.MohrPostprocess);

                    break;
            }
            return AnalysesIni.Values.Any(v => v.Count > 0);
        }

        private void FormAnalysesList()
        {
            // A fresh SortedList orders analyses by the enum's underlying values, not by insertion
            // order in AnalysesIni.
            Analyses = new SortedList<EAnalysisType, List<EAnalysisPhase>>();

            foreach (EAnalysisType analySis in AnalysesIni.Keys)
            {
                // Each phase list is copied element by element, so changes to Analyses lists do
                // not reach AnalysesIni.
                Analyses[analySis] = new List<EAnalysisPhase>();
                foreach (var phase in AnalysesIni[analySis])
                {
                    Analyses[analySis].Add(phase);
                }
            }
        }

        /// <summary>
        /// Packs the stage result into an argument array and hands it, with this instance and two
        /// fixed identifiers, to ExecuteMethod. NoInlining keeps this method as its own call frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Finalise(Synevan.Data.StageResults result)
        {
            // Stub method for payload
            object[] args = new object[] { result };
            Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(
	            this, "d10ad670089c42718ff3c69c9128d544", "BC636E6FAD494EA486793279EA392B80", args,
	            null, null);
        }

        /// <summary>
        /// Leaves result untouched unless both Output.CrtVal and Analyses exist. Otherwise it
        /// rebuilds CriticalResults as formatted value plus unit text, then adds or removes entries
        /// per analysis type.
        /// </summary>
        private void FormDeterministicCriticalResults(Synevan.Data.StageResults result)
        {
            if (Output.CrtVal != null && Analyses != null)
            {
	            // The existing dictionary is reused and emptied, so callers holding it see the new
	            // contents.
	            if (result.CriticalResults == null) result.CriticalResults = new Dictionary<string, string>();
	            else result.CriticalResults.Clear();
	            // A value of Double.MinValue marks a cancelled entry and is left out.
	            foreach (string key in Output.CrtVal.Keys.Where(k => !(Output.CrtVal[k].Value == Double.MinValue))) // Skip Cancelled case
	            {
		            result.CriticalResults.Add(key, Output.CrtVal[key].Value.CriticalValueFormat() + Output.CrtVal[key].Units);
	            }
				foreach (EAnalysisType analysis in Analyses.Keys)
				{
					switch (analysis)
					{
						case EAnalysisType.SeepageAnalysis:
							// Total discharge is half the sum of absolute normal-flow integrals
							// over all edges carrying one. For example, edges with 3 and -5 give
							// 0.5 × 8 = 4.
							if (result.ContainsKey(EResType.Shape) && result[EResType.Shape].ResultSets.ContainsKey(Anl.Out_PorePressures))
							{
								var max = 0d;
								foreach (var edge in result[EResType.Shape].ShapeResults.Keys.Where(s => s is Edge && result[EResType.Shape].ShapeResults[s].Integrals.ContainsKey("Qn (" + Anl.Unt_DFlow + ")")))
								{
									max = max + Math.Abs(result[EResType.Shape].ShapeResults[edge].Integrals["Qn (" + Anl.Unt_DFlow + ")"]);
								}
								// Writing the value back into Output.CrtVal lets LogFinish print
								// it in the deterministic SeepageAnalysis case.
								Output.CrtVal[Anl.Out_TotalDischarge] = new CriticalValue(0.5 * max, " " + Anl.Unt_DFlow);
								result.CriticalResults.Add(Anl.Out_TotalDischarge, (0.5 * max).CriticalValueFormat() + " " + Anl.Unt_DFlow);
							}
							break;
						case EAnalysisType.SRM2D:
							if (Val.ContainsKey(@"α"))
							{
								// The α label depends on the load category: ForceShare gives the
								// load multiplier, anything else the gravity multiplier.
								result.CriticalResults.Add((ELoadCategory)Info.GetValue("LoadCategory") == ELoadCategory.ForceShare ? Anl.Out_LoadMultiplier : Anl.Out_GravityMultiplier, Val[@"α"].CriticalValueFormat());
							}
							// Strength-reduction results drop the displacement and strain entries
							// copied from CrtVal above.
							result.CriticalResults.Remove(Anl.Out_MaxDisplacement);
							result.CriticalResults.Remove(Anl.Out_MaxStrain);
							break;
						case EAnalysisType.MultiplierAnalysis2D:
							if (Val.ContainsKey(@"α"))
							{
								result.CriticalResults.Add(Anl.Out_LoadMultiplier, Val[@"α"].CriticalValueFormat());
							}
							break;
						case EAnalysisType.SRM3D:
							if (Val.ContainsKey("Best RF"))
							{
								result.CriticalResults.Add(Anl.Out_SRFactor, Val["Best RF"].CriticalValueFormat());
							}
							else
							{
								// Without a best reduction factor, the entry still appears, as NaN
								// in invariant culture.
								result.CriticalResults.Add(Anl.Out_SRFactor, Double.NaN.ToString(CultureInfo.InvariantCulture));
							}
							result.CriticalResults.Remove(Anl.Out_MaxDisplacement);
							result.CriticalResults.Remove(Anl.Out_MaxStrain);
							break;
						case EAnalysisType.MohrCoulombMST:
							if (Val.ContainsKey("t"))
							{
								result.CriticalResults.Add(Anl.Plt_Time, Val["t"].CriticalValueFormat());
							}
							break;
					}
				}
			}
		}

        /// <summary>
        /// Runs only the stochastic part when XYplots exists. The final pass that strips location
        /// variables runs on every call.
        /// </summary>
        private void FormStochasticCriticalResults(Synevan.Data.StageResults result)
        {
            if (Output.XYplots != null) // Form Stochastic plots
            {
                #region X-Y variables
                // Any existing Stochastic block in the result is replaced by one built from
                // XYplots.
                Synevan.Data.ResultBlock res = result[EResType.Stochastic] = new Synevan.Data.ResultBlock();
                foreach (var key in Output.XYplots.Keys)
                {
                    Synevan.Data.ResultSet resSet = new ResultSet(key);
                    resSet.Averaged = false;
                    res.ResultSets[key] = resSet;
                    List<string> keys = Output.XYplots[key].Keys.ToList();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        // Each inner key must have the form "name;unit", since element 1 is read
                        // unconditionally. For example, "Displacement;m" gives name Displacement
                        // and unit m.
                        String[] units = keys[i].Split(';');
                        String varName = units[0];
                        String unitName = units[1];
                        resSet.Variables[i] = new ResultVariable(varName, Synevan.Data.EResVarType.ScalarData, unitName);
                        resSet.Variables[i].Values = Output.XYplots[key][ keys[i] ].ToArray();
                    }
                }
                // Clearing XYplots means a repeat call skips this block.
                Output.XYplots = null; // Release XYPlot memory allocation
                #endregion
                List<string> keysRes = res.ResultSets.Keys.ToList();
                // In stochastic mode each raw set is replaced by its PDF/CDF plot set. Otherwise
                // the raw series stay as built above.
                if (Stochastic)
                {
                    if (result.CriticalResults == null) result.CriticalResults = new Dictionary<string, string>();
                    else result.CriticalResults.Clear();

                    foreach (string rs in keysRes)  // Form PDF and CDF
                    {
                        int varNum = 0;
                        ResultSet resSet = result[EResType.Stochastic].ResultSets[rs];
                        ResultSet plotSet = new ResultSet(rs);

                        // In the Global set, message, step and sample-count series are skipped.
                        // Run-outcome counts use FormPlotFailed; every other series gets a PDF and
                        // CDF.
                        if (rs == "Global")
                            foreach (var variable in resSet.Variables.Values.Where(varr => varr.Name != Anl.Out_StochasticMessages && varr.Name != "Step" &&
                                                                                            varr.Name != "Samples" & varr.Name != "Samples in Failure"))
                            {
                                switch (variable.Name)
                                {
                                    case "Infinite runs":
                                    case "Infeasible runs":
                                    case "Unknown runs":
                                    case "Not Converged runs":
                                    case "Failed runs":
                                        G2Extensions.FormPlotFailed(variable.Values, plotSet.Variables, ref varNum, variable.Name);
                                        break;
                                    default:
                                        G2Extensions.FormPDFandCDF(variable.Values, plotSet.Variables, ref varNum, variable.Name);
                                        // The comparison is against the first variable of the
                                        // unfiltered set, so summary statistics appear only when
                                        // that first variable passes the filter.
                                        if (variable == resSet.Variables.Values.First())
                                        {
                                            var steps = new Synevan.Numeric.Stochastic(variable.Values.ToArray(), 1d, 1d);
                                            // A new dictionary is assigned here, which drops
                                            // anything put into CriticalResults earlier.
                                            result.CriticalResults = new Dictionary<string, string>();
                                            result.CriticalResults.Add("Min " + variable.Name, steps.Min.CriticalValueFormat());
                                            result.CriticalResults.Add("Max " + variable.Name, steps.Max.CriticalValueFormat());
                                            result.CriticalResults.Add("Mean " + variable.Name, steps.Mean.CriticalValueFormat());
                                            // This key carries no variable name, unlike Min, Max
                                            // and Mean.
                                            result.CriticalResults.Add("Standard Deviation ", steps.Deviation.CriticalValueFormat());
                                        }
                                        break;
                                }
                            }
                        else foreach (var variable in resSet.Variables.Values.Where(varr => varr.Name != "All"))
                            {
                                G2Extensions.FormPDFandCDF(variable.Values, plotSet.Variables, ref varNum, variable.Name);
                            }
                        // A set that yields no plot variables is removed rather than kept empty.
                        if (plotSet.Variables.Count > 0)
                        {
                            result[EResType.Stochastic].ResultSets[rs] = plotSet;
                        }
                        else
                        {
                            result[EResType.Stochastic].ResultSets.Remove(rs);
                        }
                    }
                }
            }
            // Key lists are copied before each loop so entries can be removed while iterating.
            // Location variables are stripped from every set, and a set left empty is removed
            // unless it is the material parameters set. A block left with no sets is removed from
            // the result.
            var keysResults = result.Keys.ToList(); // Stochastic locations
            foreach (EResType eType in keysResults)
            {
                Synevan.Data.ResultBlock resBlock = result[eType];
                var keys = resBlock.ResultSets.Keys.ToList();
                foreach (var key in keys)
                {
                    var resSet = resBlock.ResultSets[key];
                    var vars = resSet.Variables.Keys.Where(vr => resSet.Variables[vr].Name == Anl.Out_Locations).ToList();
                    foreach (var variable in vars)
                    {
                        resSet.Variables.Remove(variable);
                    }
                    if (resSet.Variables.Count == 0 && resSet.Name != Anl.Out_MaterialParameters)
                        resBlock.ResultSets.Remove(key);
                }
                if (resBlock.ResultSets.Count == 0) result.Remove(eType);
            }
        }

        /// <summary>
        /// Labels are padded to 24 characters and texts to max(24, 74 − 24) = 50, so a
        /// label-plus-text line matches the 74-character main separator.
        /// </summary>
        private void LogStart(string stageName)
        {
            int logLength = 74;
            int logLengthSolver = 96; // Without "Cycle". With "Cycle" = 108
            int maxLabLength = 24;
            int maxTextLength = Math.Max(maxLabLength, logLength - maxLabLength);
            LogMainSeparator = new string('=', logLength);
            LogInnerSeparator = new string('-', logLength);
            LogSolverSeparator = new string('=', logLengthSolver);

            Progress.WriteLine(EProgressPage.Analysis, LogMainSeparator);
            Progress.WriteLine(EProgressPage.Analysis,
                Anl.Log_1.PaddRight(maxLabLength) + // Stage:
                stageName +
                (Stochastic ? " (" + Anl.Log_2 + run + ")" : "")); // Run:
            Progress.WriteLine(EProgressPage.Analysis,
                Anl.Log_3.PaddRight(maxLabLength) + // Analysis type:
                    typeof(EAnalysisType).GetField(Type.ToString()).FirstAttribute<DescriptionAttribute>().Description
                        .PaddRight(maxTextLength));
	        switch (Type)
	        {
		        case EAnalysisType.Drained:
		        case EAnalysisType.GroundwaterHeatTransfer:
		        case EAnalysisType.SRM3D:
		        case EAnalysisType.SRM2D:
		        case EAnalysisType.DynamicAnalysis2D:
		        case EAnalysisType.MultiplierAnalysis2D:
		        case EAnalysisType.MohrCoulombMST:
			   		// Element code, time scope and start stage are printed only for the listed
			   		// types, and each only when its value is set. Undrained and SeepageAnalysis
			   		// stages print none of them.
			   		if (Info.GetValue("ElementCode") != null)
					{
						Progress.WriteLine(EProgressPage.Analysis,
							Anl.Log_4.PaddRight(maxLabLength) + // Element code:\t
							typeof(EFECode).GetField(Info.GetValue("ElementCode").ToString()).FirstAttribute<DescriptionAttribute>().Description
								.PaddRight(maxTextLength));
					}
					if (Info.GetValue("TimeScope") != null)
					{
						Progress.WriteLine(EProgressPage.Analysis,
							Anl.Log_5.PaddRight(maxLabLength) + Convert.ToString(typeof(ETimeScope).GetField(Info.GetValue("TimeScope").ToString()).FirstAttribute<DescriptionAttribute>().Description)
								.PaddRight(maxTextLength)); // "Time scope:\t"
					}
					if (Start != null)
					{
						Progress.WriteLine(EProgressPage.Analysis,
							Anl.Log_6.PaddRight(maxLabLength) +
							Start.ToString().PaddRight(maxTextLength)); // "Starting from previous stage:\t"
					}
					break;
	        }
        }

        /// <summary>
        /// Prints the separators that LogStart built, mesh counts when a background mesh exists,
        /// and one summary per type.
        /// </summary>
        private void LogFinish()
        {
	        var culture = CultureInfo.InvariantCulture;
			Progress.WriteLine(EProgressPage.Analysis, LogInnerSeparator);
	        if ( (Mesh != null) && (Mesh.Bck != null) )
	        {
		        if (Mesh.Bck.Smp != null)
			        Progress.WriteLine(EProgressPage.Analysis, Anl.Log_7 + Mesh.Bck.Smp[2].Count);
		        if (Mesh.Bck.Smp != null)
			        Progress.WriteLine(EProgressPage.Analysis, Anl.Log_8 + Mesh.Bck.Smp[1].Count);
		        if (Mesh.Bck.NodSze != null)
			        Progress.WriteLine(EProgressPage.Analysis, Anl.Log_9 + Mesh.Bck.NodSze.Count);
		        Progress.WriteLine(EProgressPage.Analysis, "");
	        }
			
			// Stochastic runs read the current run's values from Val and Var, with maximum
			// displacement found from Var["u"]. Deterministic runs read mostly from Output.CrtVal,
			// as filled by FormDeterministicCriticalResults.
			if (Stochastic)
			{
				switch (Type)
				{
					case EAnalysisType.SRM2D:
						if (Val.ContainsKey("α"))
						{
							// Fixed three decimals in invariant culture, so 1.23456 prints as
							// 1.235 whatever the user's locale.
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_10 + Val["α"].ToString("0.000", culture));
						}
						break;
					case EAnalysisType.SRM3D:
						if (Val.ContainsKey("Best RF"))
						{
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_11 + Val["Best RF"].ToString("0.000", culture));
						}
						break;
					case EAnalysisType.GroundwaterHeatTransfer:
					case EAnalysisType.DynamicAnalysis2D:
					case EAnalysisType.MohrCoulombMST:
						if (Var.ContainsKey("u"))
						{
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_12 + G2Extensions.FindMaxDisplacement(Var["u"], Fem, true, true).VelFormat());
						}
						break;
					case EAnalysisType.MultiplierAnalysis2D:
						if (Val.ContainsKey("α min"))
						{
							// Multiplier bounds use scientific form, so 12345.6 prints as
							// 1.235E+04.
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_13 + Val["α min"].ToString("0.000E+00", culture));
						}
						if (Val.ContainsKey("α max"))
						{
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_14 + Val["α max"].ToString("0.000E+00", culture));
						}
						if (Val.ContainsKey("α"))
						{
							Progress.WriteLine(EProgressPage.Analysis, Anl.Log_15 + Val["α"].ToString("0.000E+00", culture));
						}
						break;
				}
			}
			else
			switch (Type)
			{
				case EAnalysisType.SeepageAnalysis:
					// Total discharge appears only when FormDeterministicCriticalResults has
					// stored it.
					if (Output != null && Output.CrtVal.ContainsKey(Anl.Out_TotalDischarge))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_16 + Output.CrtVal[Anl.Out_TotalDischarge].Value.CriticalValueFormat() + Output.CrtVal[Anl.Out_TotalDischarge].Units);
					}
					break;
				case EAnalysisType.SRM2D:
					if (Val.ContainsKey("α"))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_10 + Val["α"].ToString("0.000", culture));
					}
					break;
				case EAnalysisType.SRM3D:
					if (Val.ContainsKey("Best RF"))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_11 + Val["Best RF"].ToString("0.000", culture));
					}
					break;
				case EAnalysisType.GroundwaterHeatTransfer:
				case EAnalysisType.DynamicAnalysis2D:
				case EAnalysisType.MohrCoulombMST:
					if (Output != null && Output.CrtVal.ContainsKey(Anl.Out_MaxDisplacement))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_12 + Output.CrtVal[Anl.Out_MaxDisplacement].Value.VelFormat());
					}
					break;
				case EAnalysisType.MultiplierAnalysis2D:
					if (Val.ContainsKey("α min"))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_13 + Val["α min"].ToString("0.000E+00", culture));
					}
					if (Val.ContainsKey("α max"))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_14 + Val["α max"].ToString("0.000E+00", culture));
					}
					if (Val.ContainsKey("α"))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_15 + Val["α"].ToString("0.000E+00", culture));
					}
					// Deterministic multiplier runs also report maximum displacement, which
					// stochastic runs of this type do not.
					if (Output != null && Output.CrtVal.ContainsKey(Anl.Out_MaxDisplacement))
					{
						Progress.WriteLine(EProgressPage.Analysis, Anl.Log_12 + Output.CrtVal[Anl.Out_MaxDisplacement].Value.VelFormat());
					}
					break;
			}
			// The closing main separator ends every finish block, whichever branch ran.
			Progress.WriteLine(EProgressPage.Analysis, LogMainSeparator);
        } // end LogFinish
	} // end class
} // end namespace
