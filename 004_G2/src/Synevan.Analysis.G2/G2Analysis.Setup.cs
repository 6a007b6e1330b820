/*
 * Prepares one G2 analysis stage. It reads settings from Info, fills the numeric table Par, tests
 * the stage's materials, and adds boundary and mesh features the user did not place. Each feature
 * type added automatically is logged per shape in AutoFeature, and each user feature it displaces
 * is kept per shape in OldFeature. RemoveAutoFeatures uses both maps to strip the additions and
 * put the originals back. SetAdaptivity reads the TimeScope that SetElement sets, so it belongs
 * after SetElement.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telmeza.Extensions;
using Sp.Agent;
using Synevan.Numeric;
using Synevan.Localize;
using Synevan.Data;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
  public partial class G2Analysis                           //1574
  {
    /// <summary>
    /// Fills Elements from the ElementCode setting and gives every key a null value. A missing
    /// setting adds only Default, Rotated_Standard expands to both Standard and Extended, and any
    /// other code is added as itself. SortedList.Add throws on a duplicate key, so Elements must
    /// not already hold these codes when this runs.
    /// </summary>
    private SortedList<EFECode,G2FEM> SetElements           //85
      (
      )
    {
      object anyVal = Info.GetValue("ElementCode");         //86
      if (anyVal == null)                                   //87
        Elements.Add(EFECode.Default, null);                //88
      else if ((EFECode)anyVal == EFECode.Rotated_Standard) //89
      {
        Elements.Add(EFECode.Standard, null);               //90
        Elements.Add(EFECode.Extended, null);               //91
      }
      else                                                  //92
        Elements.Add((EFECode)anyVal, null);                //93
      return Elements;                                      //95
    }/*SetElements*/
    
    private bool SetElement                                 //96
      (
        EFECode element
      )
    {
      // Element is set before FormAnalysesList so that the list is built for the chosen element.
      Element = element;                                    //97
      FormAnalysesList();                                   //98
      // TimeScope defaults to Static when the setting is absent. CheckTimeScope then overrides it
      // where the analysis type demands a particular scope.
      object anyVal = Info.GetValue("TimeScope");           //99
      TimeScope = anyVal != null ? 
        (ETimeScope)anyVal : ETimeScope.Static;             //100
      TimeScope = CheckTimeScope();                         //101
      // Always reports success; no path returns false.
      return true;                                          //102
    }/*SetElement*/
    
    private void SetAdaptivity                              //105
      (
      )
    {
      object anyVal = Info.GetValue("UseAdaptivity");       //106
      // Adaptivity is on whenever the setting exists and is anything other than No.
      Adapt = anyVal != null && (EYesNo)anyVal != EYesNo.No;//107
      // Adaptivity is turned off, with a warning, when no feature in the stage is of type Solid.
      if (Adapt && !Features.ContainsValue(typeof(Solid)))  //108
      {
        Progress.WriteLine(EProgressPage.Analysis,
          Stage.Name + ": " + Resources.Anl.Msg_54, 
          EProgressIcon.Warning);                           //110
        Adapt = false;                                      //111
      }
      // The time-dependent and consolidation types turn adaptivity off silently. This happens
      // after the Solid check, so those types can get both the warning and this override.
      switch (Type)                                         //112
      {
        case EAnalysisType.ArcLengthTimeDependent:          //113
        case EAnalysisType.PlasticTimeDependent:            //114
        case EAnalysisType.Consolidation:                   //115
          Adapt = false;                                    //117
          break;
      }
      anyVal = Info.GetValue("AdaptivitySteps");            //118
      // adpNum falls back to 1 whenever adaptivity is off or no step count is given. For example,
      // Adapt true with AdaptivitySteps 3 gives 3, while Adapt false gives 1 whatever the setting
      // holds.
      adpNum = Adapt && anyVal != null ? (int)anyVal : 1;   //119
      // Only these three types assign MapIni and MapState; for every other type the fields keep
      // their earlier values.
      switch (Type)                                         //120
      {
        case EAnalysisType.Staged:                          //121
        case EAnalysisType.ShearReduction:                  //122
        case EAnalysisType.PoreInitialization:              //123
          // Example: a Staged analysis with Adapt true, adpNum 3, a Dynamic TimeScope and a null
          // Start sets both MapIni and MapState to true. The same analysis with a Static TimeScope
          // sets only MapState.
          MapIni = Adapt && adpNum > 1 &&                   //124
            TimeScope == ETimeScope.Dynamic && Start == null;//125
          MapState = Adapt && adpNum > 1;                   //127
          break;
      }
    }/*SetAdaptivity*/
    
    /// <summary>
    /// Consolidation always runs in the Dynamic time scope; every other type keeps the TimeScope
    /// already set.
    /// </summary>
    private ETimeScope CheckTimeScope                       //140
      (
      )
    {
      switch(Type)                                          //141
      {
        case EAnalysisType.Consolidation:                   //142
          return ETimeScope.Dynamic;                        //143
      }
      return TimeScope;                                     //145
    }/*CheckTimeScope*/
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InitFlags                                  //163
      (
      )
    {
      // Takes no arguments, passes an empty argument array to the execution service and returns
      // its result cast to bool.
      object[] args = new object[0];
      return (bool)Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(
        this, "910f641421b646078ec12d9c641193e4", "PERMUTATION_ID", args, null, null);
    }/*InitFlags*/
    
    /// <summary>
    /// Initializes material parameters
    /// </summary>
    private void InitPar                                    //204
      (
      )
    {
      // The two tolerances come from Info when present and otherwise default to 1e-2 and 1e-4.
      object anyVal = Info.GetValue("ConvergeTol");         //206
      Par["ConvergeTol"] = anyVal != null ? (double)anyVal : 1e-2;//207
      anyVal = Info.GetValue("SeepageTol");                 //208
      Par["SeepageTol"] = anyVal != null ? (double)anyVal : 1e-4;//209
      Par["StepFactor"] = 1;                                //210
      Par["ReductionFactor"] = .5;                          //211
      // The factor is 1e-2 if any material reports ElasticFixedPhase, otherwise 1e-1; an empty
      // material set gives 1e-1.
      Par["FixedPhaseFactor"] = Materials.Keys.Any(mat =>   //215
        mat.ElasticFixedPhase()) ? 1e-2 : 1e-1;             //216
      // FixedConvergeTol is derived from the already set ConvergeTol, so this line must stay after
      // it. With the default 1e-2 it becomes 0.05.
      Par["FixedConvergeTol"] = 5 * Par["ConvergeTol"];     //217
      Par["FlipItr"] = 4;                                   //218
      // Stress-like minimums are multiplied by the stress scale factor. With a factor of 1000, "c
      // water" becomes 10 and "p min" becomes 0.1. Entries without the factor, such as the time
      // step limits and "μ min", stay unscaled.
      Par["c water"] = 1e-2 * Tables.SclFct["Stress"];      //219
      Par["E min"] = 1 * Tables.SclFct["Stress"];           //220
      Par["K min"] = 1 * Tables.SclFct["Stress"];           //221
      Par["H min"] = 1 * Tables.SclFct["Stress"];           //222
      Par["H rcv"] = 1 * Tables.SclFct["Stress"];           //223
      Par["HMC min"] = 1e-6 * Tables.SclFct["Stress"];      //224
      Par["p min"] = 1e-4 * Tables.SclFct["Stress"];        //225
      Par["κ min"] = 1e-4 * Tables.SclFct["Stress"];        //226
      Par["pc min"] = 1e-4 * Tables.SclFct["Stress"];       //227
      Par["μ min"] = 0;                                     //228
      Par["p suit"] = 1e-1 * Tables.SclFct["Stress"];       //229
      Par["pc suit"] = 1e-1 * Tables.SclFct["Stress"];      //230
      Par["∆t min"] = 1e-6;                                 //231
      Par["∆t max"] = 1e3;                                  //232
      Par["∆tₒ"] = 1e-1;                                    //233
      // set cohesion if exists in Info
      anyVal = Info.GetValue("cMin");                       //236
      // Cohesion read from Info is scaled the same way as the defaults above; when it is absent
      // the value is 0, which needs no scaling.
      Par["c min"] = anyVal != null ? 
        (double)anyVal * Tables.SclFct["Stress"] : 0;       //237
      // set cohesion for no tension cutoff if exists in Info
      anyVal = Info.GetValue("cMinNA");                     //239
      Par["c min, NA"] = anyVal != null ? 
        (double)anyVal * Tables.SclFct["Stress"] : 0;       //240
      // set friction angle
      Par["φ min"] = 1e-3;                                  //242
      // set degen. tension cutoff if exists in Info
      anyVal = Info.GetValue("ktMin");                      //246
      // The tension cutoff follows the same pattern: the Info value times the stress scale factor,
      // or 0 when absent.
      Par["kt min"] = anyVal != null ? 
        (double)anyVal * Tables.SclFct["Stress"] : 0;       //247
    }/*InitPar*/
    
    private EFlowRule CheckFlowRule                         //250
      (
      )
    {
      // The flow rule can only become non-associated for these three creeping types; any other
      // type returns Associated without checking materials.
      bool creeping = Type == EAnalysisType.ArcLengthTimeDependent || 
        Type == EAnalysisType.PlasticTimeDependent || 
        Type == EAnalysisType.Consolidation;                //253
      // The first material that is not associated decides the result for a creeping type. An empty
      // material set gives Associated.
      foreach (Material mat in Materials.Keys)              //254
        if (!mat.Associated() && creeping)                  //255
          return EFlowRule.NonAssociated;                   //256
      return EFlowRule.Associated;                          //257
    }/*CheckFlowRule*/
    
    /// <summary>
    /// The material checks below use LINQ Any or All over Materials.Keys. On an empty material set,
    /// Any-based checks return false and All-based checks return true.
    /// </summary>
    private bool CheckWeight                                //260
      (
      )
    {
      return Materials.Keys.Any(mat => mat.HasWeight());    //261
    }/*CheckWeight*/
    
    private bool CheckDrainedUndrained                      //265
      (
      )
    {
      return Materials.Keys.All(mat => mat.DrainedUndrained());//266
    }/*CheckDrainedUndrained*/
    
    private bool CheckDilation                              //270
      (
      )
    {
      return Materials.Keys.All(mat => mat.ConstantDilation());//271
    }/*CheckDilation*/
    
    private bool CheckLinearElastic                         //275
      (
      )
    {
      return Materials.Keys.All(mat => mat.LinearElastic());//276
    }/*CheckLinearElastic*/
    
    private bool CheckIsotropicElastic                      //280
      (
      )
    {
      return Materials.Keys.All(mat => mat.IsotropicElastic());//281
    }/*CheckIsotropicElastic*/
    
    private bool CheckSingleYield                           //285
      (
      )
    {
      return Materials.Keys.All(mat => mat.SingleYield());  //286
    }/*CheckSingleYield*/
    
    private bool CheckCavitationCutOff                      //290
      (
      )
    {
      return Materials.Keys.Any(mat => mat.PorePressureCut());//291
    }/*CheckCavitationCutOff*/
    
    private bool CheckZeroDilation                          //292
      (
      )
    {
      // check for zero dilation (non-linear with psi of not zero)
      if (!Materials.Keys.All(mat => mat.Category != EMaterialCategory.Solid))//293
        return !Materials.Keys.Any(mat => (mat.Category == EMaterialCategory.Solid &&//294
                  mat.GetParameterValue("Psi", null, true) == null && //295
                  mat.MaterialTypeName.Name != "Rigid" && 
                  mat.MaterialTypeName.Name != "Linear") || 
                (mat.GetParameterValue("Psi", null, true) != null && 
                  (double)mat.GetParameterValue("Psi", null, true) != 0));//298
      return true;                                          //299
    }/*CheckZeroDilation*/
    
    private bool CheckHardening                             //302
      (
      )
    {
      return Materials.Keys.Any(mat => mat.Hardens());      //303
    }/*CheckHardening*/
    
    private bool CheckCreep                                 //307
      (
      )
    {
      return Materials.Keys.Any(mat => mat.Creeps());       //308
    }/*CheckCreep*/
    
    private bool CheckLinearPlastic                         //312
      (
      )
    {
      return Materials.Keys.All(mat => mat.LinearPlastic());//313
    }/*CheckLinearPlastic*/
    
    private bool CheckStationaryLA                          //317
      (
        EDimensionality prbSts
      )
    {
      return Materials.Keys.All(mat => mat.StationaryLA(prbSts));//320
    }/*CheckStationaryLA*/
    
    private bool CheckStationaryEP                          //324
      (
        EDimensionality prbSts
      )
    {
      // Besides being stationary for the given dimensionality, every material must also not
      // harden, so a single hardening material fails the check.
      return Materials.Keys.All(mat => mat.StationaryEP(prbSts) && !mat.Hardens());//327
    }/*CheckStationaryEP*/
    
    private Dictionary<SynevanShape,List<Type>> FormMeshAutoFeatures//335
      (
      )
    {
      // Mesh size runs before the mesh fan. Both append to the shared AutoFeature map, which is
      // returned so callers can see what was added.
      FormMeshSize();                                       //336
      FormMeshFan();                                        //337
      return AutoFeature;                                   //338
    }/*FormMeshAutoFeatures*/
    
    private Dictionary<SynevanShape,List<Type>> FormAnalysisAutoFeatures//340
      (
      )
    {
      // Builder order matters. Axis supports are placed before FormFreeBC, which skips edges that
      // already hold a Support, so axis edges keep Roller or Encastre and are not marked Free.
      FormSeepageBC();                                      //341
      if (Stage.Dimensionality == EDimensionality.Axisymmetry)//342
        FormAxiSymmetryBC();                                //343
      FormFreeBC();                                         //344
      FormConsolidationBC();                                //345
      return AutoFeature;                                   //346
    }/*FormAnalysisAutoFeatures*/
    
    private Dictionary<SynevanShape,List<Type>> RemoveAutoFeatures//348
      (
      )
    {
      // Every auto-added type is removed first, so each restored user feature finds its type key
      // free again. Both maps are cleared so a second call does nothing; the return value is
      // AutoFeature, which is either cleared or null.
      if (AutoFeature != null)                              //349
      {
        foreach (SynevanShape shape in AutoFeature.Keys)      //350
          foreach (Type featType in AutoFeature[shape])     //351
            shape.Features.Remove(featType);                //352
        AutoFeature.Clear();                                //353
      }
      if (OldFeature != null)                               //354
      {
        foreach (SynevanShape shape in OldFeature.Keys)       //355
          foreach (SynevanFeature feat in OldFeature[shape])  //356
            shape.Features.Add(feat.GetType(), feat);       //357
        OldFeature.Clear();                                 //358
      }
      return AutoFeature;                                   //359
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal double EstimateStressLevel                     //361
      (
        bool checkWeight = true,
        bool checkLoad = true
      )
    {
      // Packs checkWeight and checkLoad into the argument array in that order and returns the
      // service's result cast to double.
      object[] args = new object[] { checkWeight, checkLoad };
      return (double)Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(
        this, "6aeb4fef58994abcbe03e498eca7244b", "PERMUTATION_ID", args, null, null);
    }/*EstimateStressLevel*/
    
    private void FormFreeBC                                 //475
      (
      )
    {
      // Analysis types not listed, such as a pure seepage run, fall into the default branch and
      // get no free supports.
      switch (Type)                                         //476
      {
        default:                                            //478
          return;
        case EAnalysisType.Static:                          //479
        case EAnalysisType.Staged:                          //480
        case EAnalysisType.ShearReduction:                  //481
        case EAnalysisType.PoreInitialization:              //482
        case EAnalysisType.ArcLengthTimeDependent:          //484
        case EAnalysisType.PlasticTimeDependent:            //485
        case EAnalysisType.Consolidation:
          // Selects boundary edges, meaning those with exactly one adjacent face, that carry no
          // plate, pile, nail, geogrid, connector or support and have no auto-added Support. Each
          // selected edge gets a Free support, which is logged in AutoFeature for later removal.
          foreach (Edge edge in Graph.Edges.Where(          //486
            edge => (!AutoFeature.ContainsKey(edge) || !AutoFeature[edge].Contains(typeof(Support))) &&//487
              !edge.ContainsFeature(typeof(Plate)) && !edge.ContainsFeature(typeof(Pile)) && //488
              !edge.ContainsFeature(typeof(Nail)) && !edge.ContainsFeature(typeof(GeoGrid)) && //489
              !edge.ContainsFeature(typeof(Support)) && 
              !edge.ContainsFeature(typeof(Connector)) && 
              edge.GetFaces().Count == 1))                  //490
          {
            Support supp = new Support(edge);               //491
            supp.Type = ESupportType.Free;                  //492
            edge.Features.Add(typeof(Support), supp);       //493
            if (!AutoFeature.ContainsKey(edge))             //494
              AutoFeature[edge] = new List<Type>();         //495
            AutoFeature[edge].Add(typeof(Support));         //496
          }/*foreach*/
          break;
      }/*switch*/
    }/*FormFreeBC*/
    
    private void FormAxiSymmetryBC                          //505
      (
      )
    {
      switch (Type)                                         //506
      {
        default:                                            //508
          return;
        case EAnalysisType.Static:                          //509
        case EAnalysisType.Staged:                          //510
        case EAnalysisType.ShearReduction:                  //511
        case EAnalysisType.PoreInitialization:              //512
        case EAnalysisType.ArcLengthTimeDependent:          //514
        case EAnalysisType.PlasticTimeDependent:            //515
        case EAnalysisType.Consolidation:
          // Selects nodes on the symmetry axis, taken as |X| below 1e-12, that have not yet been
          // given an automatic Support.
          foreach (Node node in Graph.Nodes.Where(          //516
            node => Math.Abs(node.Position.X) < 1e-12 &&    //517
              (!AutoFeature.ContainsKey(node) ||            //518
               !AutoFeature[node].Contains(typeof(Support)))))//519
          {
            // Collects the straight edges whose two end nodes both lie on the axis. Where such
            // edges exist the support goes on the edges; otherwise it goes on the node itself.
            List<EdgeKey> bndEdges = node.Edges.Where(      //521
              e => e.Edge.Type == EdgeType.Line &&          //522
                Math.Abs(e.Edge.NodBgn.Position.X) < 1e-12 &&//523
                Math.Abs(e.Edge.NodEnd.Position.X) < 1e-12).ToList();//524
            if (bndEdges != null && bndEdges.Count > 0)     //525
            {
              // An edge shared by two axis nodes is processed once: the second node's pass finds
              // it already listed in AutoFeature and skips it.
              foreach (EdgeKey ek in bndEdges.Where(        //526
                e => !AutoFeature.ContainsKey(e.Edge) ||    //527
                !AutoFeature[e.Edge].Contains(typeof(Support))))//528
              {
                Edge edge = ek.Edge;                        //529
                Support supp = null;                        //530
                ESupportType oldType = ESupportType.Free;   //531
                // An existing user support is taken off and stored in OldFeature, so
                // RemoveAutoFeatures can restore it.
                if (edge.ContainsFeature(typeof(Support)))  //533
                {
                  supp = edge.FeatureOfType<Support>();//534
                  edge.Features.Remove(typeof(Support));    //535
                  oldType = supp.Type;                      //536
                  if (!OldFeature.ContainsKey(edge))        //537
                    OldFeature[edge] = new List<SynevanFeature>();//538
                  OldFeature[edge].Add(supp);               //539
                }
                // Rigid or Roller becomes Roller; anything else, including Free or no previous
                // support (oldType stays Free), becomes Encastre.
                ESupportType newType = oldType == ESupportType.Rigid || 
                  oldType == ESupportType.Roller ? ESupportType.Roller : ESupportType.Encastre;//541
                supp = new Support(edge);                   //542
                supp.Type = newType;                        //543
                edge.Features.Add(typeof(Support), supp);   //544
                if (!AutoFeature.ContainsKey(edge))         //545
                  AutoFeature[edge] = new List<Type>();     //546
                AutoFeature[edge].Add(typeof(Support));     //547
              }/*foreach*/
            }
            else                                            //549
            {
              // A node with no axis edge gets an Encastre support, and any support it had is saved
              // in OldFeature first.
              if (node.ContainsFeature(typeof(Support)))
              {
                SynevanFeature oldSupp = node.FeatureOfType<Support>();
                node.Features.Remove(typeof(Support));
                if (!OldFeature.ContainsKey(node))
                  OldFeature[node] = new List<SynevanFeature>();
                OldFeature[node].Add(oldSupp);
              }
              Support supp = new Support(node);             //550
              supp.Type = ESupportType.Encastre;            //551
              node.Features.Add(typeof(Support), supp);     //552
              if (!AutoFeature.ContainsKey(node))           //553
                AutoFeature[node] = new List<Type>();       //554
              AutoFeature[node].Add(typeof(Support));       //555
            }
          }/*foreach*/
          // This pass tests no X position. Every node touching a plate, pile or nail edge gets a
          // PlateBC unless one was already auto-added.
          foreach (Node node in Graph.Nodes.Where(          //559
            node => node.Edges.Any(e => e.Edge.ContainsFeature(typeof(Plate)) || //560
                  e.Edge.ContainsFeature(typeof(Pile)) || 
                  e.Edge.ContainsFeature(typeof(Nail))) && 
              (!AutoFeature.ContainsKey(node) || //561
               !AutoFeature[node].Contains(typeof(PlateBC)))))//561
          {
            PlateBC plateY = null;                          //562
            ValueOrEnum<EBCDisplacement> yDisp = null;      //563
            if (node.ContainsFeature(typeof(PlateBC)))      //565
            {
              plateY = node.FeatureOfType<PlateBC>();//566
              node.Features.Remove(typeof(PlateBC));        //567
              // The Y displacement of a replaced PlateBC is carried over. X displacement and
              // rotation are always disabled, and Y defaults to Enabled when there was no previous
              // PlateBC.
              yDisp = plateY.YDisplacement;                 //568
              if (!OldFeature.ContainsKey(node))            //569
                OldFeature[node] = new List<SynevanFeature>();//570
              OldFeature[node].Add(plateY);                 //571
            }
            plateY = new PlateBC(node);                     //572
            plateY.XDisplacement.CurrentValue = EBCDisplacement.Disabled;//573
            plateY.YDisplacement.CurrentValue = yDisp != null ? 
              yDisp.CurrentValue : (object)EBCDisplacement.Enabled;//574
            plateY.Rotation.CurrentValue = EBCDisplacement.Disabled;//575
            node.Features.Add(typeof(PlateBC), plateY);     //576
            if (!AutoFeature.ContainsKey(node))             //577
              AutoFeature[node] = new List<Type>();         //578
            AutoFeature[node].Add(typeof(PlateBC));         //579
          }
          break;
      }/*switch*/
    }/*FormAxiSymmetryBC*/
    
    private void FormConsolidationBC                        //585
      (
      )
    {
      switch (Type)                                         //586
      {
        // Only Consolidation adds these. Every boundary edge that is not impermeable and has no
        // FixedExcessPressure, whether user-placed or automatic, gets one, and it is logged in
        // AutoFeature.
        case EAnalysisType.Consolidation:                   //587
          foreach (Edge edge in Graph.Edges.Where(          //588
            edge => edge.GetFaces().Count == 1 && 
              !edge.Impermeable() && 
              !edge.ContainsFeature(typeof(FixedExcessPressure)) && 
              (!AutoFeature.ContainsKey(edge) || 
               !AutoFeature[edge].Contains(typeof(FixedExcessPressure)))))//589
          {
            FixedExcessPressure bndExcPorePressRef =        //590
              new FixedExcessPressure(edge);                //591
            edge.Features.Add(typeof(FixedExcessPressure), bndExcPorePressRef);//592
            if (!AutoFeature.ContainsKey(edge))             //594
              AutoFeature[edge] = new List<Type>();         //595
            AutoFeature[edge].Add(typeof(FixedExcessPressure));//596
          }
          break;
      }
    }/*FormConsolidationBC*/
    
    private void FormSeepageBC                              //602
      (
      )
    {
      // Runs only when a Seepage analysis is part of the analyses list.
      if (Analyses.ContainsKey(EAnalysisType.Seepage))      //603
        foreach (Edge edge in Graph.Edges)                  //604
        {
          List<Face> faces = edge.GetFaces();               //605
          // The nested tests all have to pass before a flow condition is added. The edge must be a
          // boundary edge whose face is not a no-flow domain, with no automatic FlowBC yet. Any
          // plate or geogrid on it must use a Permeable material, and it must have no connector.
          // It must have no support, or only a Free one, and no existing FlowBC or water table.
          if (faces.Count == 1 && !NoFlowDomains.Contains(faces[0]))//606
            if (!AutoFeature.ContainsKey(edge) ||           //607
                  !AutoFeature[edge].Contains(typeof(FlowBC)))//608
              if (!edge.ContainsFeature(typeof(Plate)) ||   //609
                    (bool)edge.FeatureOfType<Plate>().Material.GetParameterValue("Permeable", null, true))//610
                if (!edge.ContainsFeature(typeof(GeoGrid)) ||//611
                      (bool)edge.FeatureOfType<GeoGrid>().Material.GetParameterValue("Permeable", null, true))//612
                  if (!edge.ContainsFeature(typeof(Connector)))//613
                    if (!edge.ContainsFeature(typeof(Support)) ||//614
                          edge.FeatureOfType<Support>().Type == ESupportType.Free)//615
                      if (!edge.ContainsFeature(typeof(FlowBC)) && 
                          !edge.ContainsFeature(typeof(WaterTable)))//616
                      {
                        // The new condition is a zero excess head FlowBC, logged in AutoFeature so
                        // it can be removed after the analysis.
                        FlowBC flowBC = new FlowBC(EFlowBCType.ZeroExcessHead, 
                          edge); flowBC.Type = EFlowBCType.ZeroExcessHead;//618
                        edge.Features.Add(typeof(FlowBC), flowBC);//619
                        if (!AutoFeature.ContainsKey(edge))      //620
                          AutoFeature[edge] = new List<Type>();  //622
                        AutoFeature[edge].Add(typeof(FlowBC));   //623
                      }
        }
    }/*FormSeepageBC*/
    
    private void FormMeshSize                               //635
      (
      )
    {
      // Features maps each feature to its type, and the switch matches on the type's Name, so only
      // features whose type is named "Pile" are handled.
      foreach (SynevanFeature feature in Features.Keys)       //636
      {
        string featureType = Features[feature].Name;        //637
        switch (featureType)                                //638
        {
          case "Pile":                                      //639
            Pile piRef = feature as Pile;                   //640
            Edge refEdge = feature.RelatedShape as Edge;    //641
            // A MeshSize is added only for a pile that is embedded or has a special base, has an
            // elastic zone, and whose edge has no MeshSize yet.
            if (piRef.IsEmbedded == EYesNo.Yes || 
                  piRef.BaseLocation != EPileBaseLocation.NoSpecialBase)//642
              if (piRef.ElasticZone != EElasticZone.NoElasticZone)//643
                if (refEdge.ContainsFeature(typeof(MeshSize)) == false)//645
                {//645
                  MeshSize meshSize = new MeshSize(refEdge);//646
                  // For a large plastic zone the size is the larger of 0.001 times the longer side
                  // of the stage bounds and the pile's elastic radius. For example, bounds of 200
                  // by 50 with a radius of 0.1 give max(0.2, 0.1) = 0.2. Any other elastic zone
                  // uses GetReqv.
                  meshSize.MaxSize = (piRef.ElasticZone == EElasticZone.LargePlasticZone) ? 
                    Math.Max(0.001 * Math.Max(Stage.Data.Bounds.Width, Stage.Data.Bounds.Height), 
                      piRef.ElasticRadius) : piRef.GetReqv();//647
                  refEdge.Features.Add(typeof(MeshSize), meshSize);//648
                  if (!AutoFeature.ContainsKey(refEdge))     //649
                    AutoFeature[refEdge] = new List<Type>(); //650
                  AutoFeature[refEdge].Add(typeof(MeshSize));//651
                }//652
            break;
        }/*switch*/
      }/*foreach*/
    }/*FormMeshSize*/
    
    private void FormMeshFan                                //668
      (
      )
    {
      foreach (SynevanFeature feature in Features.Keys)       //669
      {
        string featureType = Features[feature].Name;        //670
        switch (featureType)                                //671
        {
          case "Pile":                                      //672
            Pile piRef = feature as Pile;                   //673
            Edge refEdge = feature.RelatedShape as Edge;    //674
            // FanAtFirstEdge picks the edge's start node and FanAtLastEdge its end node; any other
            // base location picks no node, so no fan is added.
            Node refNode = piRef.BaseLocation == EPileBaseLocation.FanAtFirstEdge ? //675
              refEdge.NodBgn : (piRef.BaseLocation == EPileBaseLocation.FanAtLastEdge ? //676
                refEdge.NodEnd : null);                     //677
            // The fan copies the pile's FanAngle and is added only if the node has no MeshFan yet.
            // A user-placed fan is never replaced, so it never needs to be stored in OldFeature.
            if (refNode != null)                            //678
              if (refNode.ContainsFeature(typeof(MeshFan)) == false)//680
              {//680
                MeshFan meshFan = new MeshFan(refNode);     //681
                meshFan.FanAngle = piRef.FanAngle;          //682
                refNode.Features.Add(typeof(MeshFan), meshFan);//683
                if (!AutoFeature.ContainsKey(refNode))      //684
                  AutoFeature[refNode] = new List<Type>();  //685
                AutoFeature[refNode].Add(typeof(MeshFan));  //686
              }//687
            break;
        }/*switch*/
      }/*foreach*/
    }/*FormMeshFan*/
  }/*class*/                                               //691
}/*namespace*/                                              //692
