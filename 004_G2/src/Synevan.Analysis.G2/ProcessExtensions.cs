/*
 * Builds the yield descriptions a finite-element node uses for one material, analysis type and
 * analysis phase. GetYieldPara takes material-wide options from GetParameterValue and Info, node
 * values from nodPar and global minimums from Par. It then branches on the material type name to
 * fill a Yield's Par dictionary with strength, dilation, tension-cutoff, compression-cap, fissure
 * and blow-out entries. Strengths are multiplied by redFct and divided by factors from
 * Tables.SafFct. nodPar and nodDmp are also written: transform calls cache the Lode angle and mean
 * stress under "θₒ" and "pₒ", which later calls reuse, and a dilation-cap latch is kept in
 * nodDmp["eps"][0].
 */
using System;
using System.Collections.Generic;

using System.Linq;

using Synevan.Data;
using Telmeza.Fem;
using Telmeza.Extensions;
using Synevan.Parameters;
using Synevan.Numeric;

using SafTable = System.Collections.Generic.Dictionary<Synevan.Data.EDAType, System.Collections.Generic.Dictionary<object, System.Collections.Generic.Dictionary<object, double>>>;

namespace Synevan.Analysis.G2
{
    public static partial class G2Extensions
    {
        /// <summary>
        /// Returns the yields for a single node, in order: the material yield, if one is built, and
        /// then an "EPWP" yield when the node has a pore-pressure stress DOF and the
        /// effective-stress flag holds outside elastoplastic phases. redFct multiplies strengths,
        /// or tan φ for angles, so 0.8 weakens every reducible strength by a fifth. psiFct blends
        /// dilation toward friction, with 1 giving associated flow. transform selects the
        /// parameter-transforming path, which caches values in nodPar and applies floors. scaled
        /// says whether inputs are already in solver units, and nodDmp holds per-node damping
        /// history and may be null.
        /// </summary>
        public static List<Yield> GetYieldPara(this Material material, G2FENode nod, IAnalysisProgress progress, SynevanParameters Info, Dictionary<object, double> Par, EAnalysisType anlTyp, EAnalysisPhase anlPhs, Dictionary<EFEDof, int> dofSts, Dictionary<string, object> nodPar, EDimensionality prbSts, ETimeScope timeScope, Dictionary<string, double> SclFct, double redFct = 1, double psiFct = 1, bool transform = true, Dictionary<string, double[]> nodDmp = null, bool scaled = true)
        {
            
            #region Parameter preliminaries

            //get DOF indices-stress
            Dictionary<EFEDof, int> dofSts2 = FENode.MatDof[material][EFEDofType.Stress];

            //get drainage
            EDrainage drn = material.Drainage();

            //effective stress in undrained conditions
            bool EST = (nodPar.ContainsKey("Sˢe") ? ((double[])nodPar["Sˢe"])[0] : 0) > 0 && drn == EDrainage.Drained && timeScope == ETimeScope.Transient;
            
            //get effective plastic flow
            bool pff = false;

            //object
            object obj = null;

            //max external general
            double rmx = double.MaxValue;

            //get cavitation limit
            double pCut = nodPar.ContainsKey("pᶠ") ? ((double[])nodPar["pᶠ"])[0] : 0;

            //set general yield
            Yield yld = new Yield(mat: material, typ: "");

            //general yield collection
            List<Yield> yldSet = new List<Yield>();

            #endregion

            // Before this switch, dofSts2 is taken from FENode.MatDof for the material's stress
            // DOFs and is later used to read the pc, ns, σp3 and p entries. EST holds only when
            // nodPar has a positive first "Sˢe" value, the material is Drained and the time scope
            // is Transient. pCut is the first "pᶠ" value, or 0 when that key is missing. Analysis
            // types not listed in this switch build nothing here.
            switch (anlTyp)
            {
                // Gravity gets only a material-less "Free" yield and skips all shared setup, so
                // pff stays false and only the EPWP test after the switch can add a second entry.
                case EAnalysisType.Gravity: yldSet.Add(new Yield(mat: null, typ: "Free"));
                    break;

                // These six analysis types share one path: derive flags and stress invariants,
                // fill yld through the material-type switch, then append yld to the list.
                case EAnalysisType.Initial:
                case EAnalysisType.Limit:
                case EAnalysisType.Elastoplastic:
                case EAnalysisType.Safety:
                case EAnalysisType.Quick:
                // The setup below reads two stress vectors, the current "σ′" and the initial
                // "σ′ᵢ". sgg prefers the current one, falls back to the initial one, and is null
                // when neither exists. utscFct is 1 for scaled input and otherwise
                // 1/SclFct["Stress"], and it multiplies every stress-dimension input: with a
                // stress scale of 1000, a cohesion of 10 becomes 0.01. eps selects total "ε" or
                // plastic "εᵖ" strain by DilationStrainOption, which defaults to Total. It is null
                // when the chosen key is missing, and that switches off every strain-based
                // dilation cap below.
                case EAnalysisType.Dynamics:

                    #region Shared Parameter preliminaries

                    //bulk modulus
                    double blk = 0;

                    //shear modulus
                    double shr = 0;

                    //elastic modulus
                    double ela = 0;

                    //Poisson ratio
                    double nu = 0;

                    //cohesion
                    double pRmx = 0;

                    //friction angle
                    double pRmp = 0;

                    //dilation angle
                    double pRma = 0;

                    //DP cohesion
                    double dpk = 0;

                    //DP friction slope
                    double dpM = 0;

                    //DP dilation slope
                    double dpN = 0;

                    //DP tensile meridian slope
                    double dpMt = 0;

                    //DP compression cap meridian slope
                    double dpMc = 0;

                    //tensile cutoff pressure
                    double ptc = 0;

                    //tensile meridian angle 
                    double pta = 0;

                    //compression cap
                    double pxc = 0;

                    //compression cap meridian angle 
                    double pca = 0;

                    //hardening modulus compression cap
                    double phc = 0;

                    //sine of tensile meridian angle
                    double ap1 = 0;

                    //sine of compression cap meridian angle
                    double ap2 = 0;

                    //sine of friction angle
                    double ap3 = 0;

                    //cosine of friction angle
                    double ap4 = 0;

                    //lode angle
                    double tht = 0;

                    //volumetric strain
                    double evl = 0;

                    //dilation cap strain limit
                    double pxl = 0;

                    //distortional strain norm
                    double esn = 0;

                    //dilation cap factor
                    double vp1 = 1;

                    //factor for compressive stress in reducing material strength
                    double pfc = 1;

                    //factor for tensile stress in reducing material strength
                    double pft = 1;

                    //transition width of dilation cap
                    double pfm = 0.001;

                    //limit tensile apex
                    double pMn = double.MaxValue;

                    //limit compressive apex
                    double pMx = double.MinValue;

                    //limit compressive apex, Drucker-Prager
                    double pAb = double.MinValue;

                    //temporary value
                    double pTmp = 0;

                    //stress invariants
                    double sI1 = 0, sJ2 = 0, sP = 0, sQ = 0;

                    //principal stresses
                    double sig1 = 0, sig2 = 0, sig3 = 0;

                    //initial stress invariants
                    double I1i = 0, pIni = 0;

                    //material stress unit conversion factor
                    double utscFct = scaled ? 1 : 1 / SclFct["Stress"];

                    //get origin
                    double[] xyz = (double[])nodPar["X"];

                    //get initial stress
                    double[] sig_i = nodPar.ContainsKey("σ′ᵢ") ? (double[])nodPar["σ′ᵢ"] : null;

                    //get stress
                    double[] sig = nodPar.ContainsKey("σ′") ? (double[])nodPar["σ′"] : null;

                    //get dilation strain option
                    obj = Info.GetValue("DilationStrainOption"); EDilationStrain dilStsOpt = obj != null ? (EDilationStrain)obj : EDilationStrain.Total;

                    //get strain for dilation reset
                    double[] eps = dilStsOpt == EDilationStrain.Total && nodPar.ContainsKey("ε") ? (double[])nodPar["ε"] : 
                                   dilStsOpt == EDilationStrain.Plastic && nodPar.ContainsKey("εᵖ") ? (double[])nodPar["εᵖ"] : null;

                    //initialize strain
                    double[] epc = null;

                    //intersection points
                    double[] pint;

                    //material guard
                    string gmat = material.MaterialTypeName.Name;

                    //flow rule option
                    EFlowRule flwOpt = EFlowRule.Associated;

                    // flwOpt stays Associated unless the phase is one of the listed corrector,
                    // scaling or limit phases, where material.Associated() decides. It then drives
                    // isPld (non-associated, or EST with pff) and isBlw (non-associated, a
                    // non-Elastic blow-out option and no EST). It also sets psiFct, which becomes
                    // 0 under EST, 1 under associated flow, and keeps the caller's value only for
                    // non-associated flow without EST.
                    switch (anlPhs)
                    {

                        case EAnalysisPhase.RBFlowCorrectorMesh:
                        case EAnalysisPhase.RBFlowCorrectorField:
                        case EAnalysisPhase.EffectiveStressScaling:
                        case EAnalysisPhase.RBFlowCorrectorSpace:
                        case EAnalysisPhase.LimitUpper:
                        case EAnalysisPhase.LimitLower:

                            // After this switch, blow-out is forced to Elastic whenever transform
                            // is false, and pff is set for the ShiftEP, Safety and DeformationEP
                            // phases. isDPC is EST with pff on axisymmetric problems. redFct
                            // resets to 1 only when ReducibleStrength is explicitly No, since a
                            // missing value counts as Yes. The tension cutoff is enabled only for
                            // UseTensionCutOff Yes without isDPC.
                            flwOpt = material.Associated() ? EFlowRule.Associated : EFlowRule.Nonassociated;

                            break;
                    }

                    //check limit pressure
                    double pLmt = double.MaxValue;

                    //blow out option
                    EEPBlowOut blwOpt = Info.GetValue("BlowOut") != null && transform ? (EEPBlowOut)Info.GetValue("BlowOut") : EEPBlowOut.Elastic;

                    //get effective plastic flow using elastic plasticity
                    pff = anlPhs == EAnalysisPhase.ShiftEP || anlPhs == EAnalysisPhase.Safety || anlPhs == EAnalysisPhase.DeformationEP;

                    //should be plastically damped
                    bool isPld = flwOpt == EFlowRule.Nonassociated || EST && pff;

                    //apply tensile cutoff
                    bool useTns = false;

                    //use hardening for compression cap
                    bool useHrd = false;

                    //apply compressive cap
                    bool useCmp = false;

                    //apply out of plane guard
                    bool useGrd = false;

                    //apply blow out
                    bool isBlw = blwOpt != EEPBlowOut.Elastic && flwOpt == EFlowRule.Nonassociated && !EST;

                    //rb flow correct DP
                    bool isDPC = EST && pff && prbSts == EDimensionality.Axi;

                    //set default reduction factor for effectiv stress
                    psiFct = EST ? 0 : flwOpt == EFlowRule.Associated ? 1 : psiFct;

                    //get stress and strain
                    double[] sgg = sig ?? sig_i;

                    //effective material condition
                    if (sig_i != null) { Stress.GetStressIniInvariants(sig_i, prbSts, ref I1i, ref pIni); }
                        
                    //apply tensile strength reduction
                    obj = GetParameterValue(material, "ReducibleStrength", null); if(!(obj != null ? (EYesNo)obj == EYesNo.Yes : true)) { redFct = 1; }

                    //get tensile cutoff
                    obj = GetParameterValue(material, "UseTensionCutOff", null); useTns = (obj != null ? (EYesNo)obj == EYesNo.Yes : false) && !isDPC;

                    //get compression cap
                    if (GetParameterValue(material, "UseCompressionCap", null) != null) {

                        // The cast runs only after the null test above, so a material without
                        // UseCompressionCap keeps useCmp false. Later useCmp is also cleared under
                        // isDPC. The out-of-plane guard is enabled only for FPS problems whose
                        // Info has UseOutOfPlaneGuard set to Yes.
                        useCmp = (EYesNo)GetParameterValue(material, "UseCompressionCap", null) == EYesNo.Yes;

                        // Nodes of G2FEJoint elements never get a compression cap, whatever the
                        // material option says.
                        useCmp &= !(nod.Elt is G2FEJoint);

                        if (useCmp) {

                            // UseHardening is unboxed without a null check, so a material with the
                            // cap enabled must define it.
                            useHrd = (EYesNo)GetParameterValue(material, "UseHardening", null) == EYesNo.Yes;

                            // phc is read from nodPar "Hc" in stress units, and useHrd first
                            // requires phc above 1E-16. The phase switch that follows, still
                            // inside this block, can overwrite both flags.
                            if (useHrd) { phc = (double)nodPar["Hc"] * utscFct; useHrd = phc > 1E-16; 

                                // In the listed phases the first test no longer counts: useCmp
                                // becomes EST || phc <= 0 and useHrd becomes EST. Example: phc = 5
                                // without EST drops the cap entirely, and with EST both flags are
                                // true. Other phases keep useCmp true and useHrd equal to phc >
                                // 1E-16.
                                switch (anlPhs) {

                                    case EAnalysisPhase.Characteristic:
                                    case EAnalysisPhase.Deformation:
                                    case EAnalysisPhase.Elastic:
                                    case EAnalysisPhase.ShiftEP:
                                    case EAnalysisPhase.Safety:
                                    case EAnalysisPhase.DeformationEP:

                                        useCmp = (EST || phc <= 0);
                                        useHrd = EST;

                                        break;
                                }
                            }
                        }
                    }

                    //rb fixed DP
                    useCmp &= !isDPC;

                    //get guard
                    obj = Info.GetValue("UseOutOfPlaneGuard"); useGrd = obj != null && prbSts == EDimensionality.FPS ? (EYesNo)obj == EYesNo.Yes : false;

                    #endregion

                    // The branch is chosen by material.MaterialTypeName.Name. A name not listed
                    // leaves yld without parameters, but yld is still appended after the switch.
                    // Pile and Nail may replace yld with a new material-less spring yield.
                    switch (gmat)
                    {
                        #region Mohr-Coulomb Yield

                        // Order in this case: reduce c and φ, add dilation through GetCeffMC for
                        // plastically damped points, then the tension cutoff, compression cap,
                        // fissure planes and blow-out. When transform is set, cohesion is floored
                        // at "c min" at the end.
                        case "Mohr-Coulomb":

                            // Without any stress the invariants stay 0, so any damping and
                            // GetCeffMC call below start from the origin.
                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // I1 is passed through Damp with the node's "I1" history only for
                            // plastically damped points during transform with nodDmp supplied.
                            if (isPld && transform && nodDmp != null) { sI1 = Damp(sI1, nodDmp["I1"]); }

                            //get safety factors
                            pfc = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["c"]; pft = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["Phi"];

                            //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                            if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                            //add guard near σ1 - σ3 = 0
                            if (useGrd) { yld.Par["σ1-σ3 guard"] = 1; }

                            #region Parameters

                            //retrieve yield parameters
                            pRmx = (double)nodPar["c"] * utscFct;

                            // φ goes straight into Math.Tan, so nodPar holds it in radians. The
                            // pfc and pft factors from the constant table divide c and tan φ
                            // respectively.
                            pRmp = (double)nodPar["φ"];

                            // Dilation starts equal to the unreduced friction angle, which gives
                            // associated flow. It is zero for elastoplastic phases under the
                            // effective-stress flag.
                            pRma = EST && pff ? 0 : pRmp;

                            //update for safety factor
                            yld.Par["c"] = pRmx = (pRmx * redFct) / pfc; 
                            
                            // Reduction acts on tan φ, not on φ: φr = atan(redFct·tan φ / pft).
                            // Example: φ = 0.5236 rad (30°), redFct = 0.8 and pft = 1 give
                            // atan(0.4619) ≈ 0.433 rad (24.8°), while cohesion 10 becomes 8. ap3
                            // and ap4 then hold sin and cos of this reduced angle for the apex and
                            // cap formulas below.
                            yld.Par["φ"] = System.Math.Atan((redFct * System.Math.Tan(pRmp)) / pft);

                            //for safety analysis
                            ap3 = System.Math.Sin(yld.Par["φ"]); ap4 = System.Math.Cos(yld.Par["φ"]);

                            #endregion

                            #region Use plastic dilation

                            // Only plastically damped points get a "ψ" entry and a GetCeffMC call.
                            // In the non-associated branch, ψv = ψ·vp1 is blended toward the
                            // unreduced φ as ψv + psiFct·(φ − ψv) and then reduced like φ.
                            // Example: ψ = 0.2, vp1 = 1, φ = 0.5 and psiFct = 0.5 give 0.35 before
                            // reduction, and psiFct = 1 gives φ. GetCeffMC gets the initial
                            // invariants and "c min" when pff holds, else the current invariants
                            // and "c min, NA".
                            if (isPld)
                            {
                                //no dilation in elastoplastic effective stress phases
                                if (EST && pff) { yld.Par["ψ"] = 0; }

                                //non-associated flow
                                else
                                {
                                    //after dilation cap
                                    obj = GetParameterValue(material, "UseDilationCap", null);

                                    #region update dilation angle based on strains

                                    // The strain-based dilation cap runs only in Safety, Quick and
                                    // Dynamics analyses and only with strain present. Otherwise
                                    // vp1 keeps its value 1 and ψ is used in full. UseDilationCap
                                    // is unboxed to EDilationCap, so it must be defined whenever
                                    // eps exists.
                                    if (anlTyp == EAnalysisType.Safety || anlTyp == EAnalysisType.Quick || anlTyp == EAnalysisType.Dynamics)
                                    {
                                        //from strains
                                        if (eps != null)
                                        {
                                            //according to dilation cap type
                                            switch ((EDilationCap)obj)
                                            {

                                                // The volumetric cap compares ε11 + ε22, plus ε33
                                                // when that DOF exists, with εvmax and ramps vp1
                                                // linearly to 0 over a width of 0.001. Example:
                                                // εvmax = 0.01 and evl = 0.0105 give vp1 = 1 −
                                                // 0.0005/0.001 = 0.5, and evl ≥ 0.011 gives 0.
                                                case EDilationCap.Volumetric:

                                                    #region volumetric strain
                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εvmax"];

                                                    //calculate volumetric strain
                                                    evl = eps[dofSts[EFEDof.ε11]] + eps[dofSts[EFEDof.ε22]] + (dofSts.ContainsKey(EFEDof.ε33) ? eps[dofSts[EFEDof.ε33]] : 0);

                                                    //calculate cap
                                                    vp1 = evl < pxl ? 1 : evl < pxl + pfm ? 1 - ((evl - pxl) / pfm) : 0;

                                                    break;

                                                #endregion

                                                // Stress.I1 writes a strain vector into epc, and its
                                                // norm is compared with εsmax using the same ramp as
                                                // the volumetric case.
                                                case EDilationCap.Distortional:

                                                    #region distortional
                                                    
                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εsmax"];

                                                    //calculate invariants
                                                    Telmeza.Fem.Stress.I1(eps, ref epc, prbSts, false);

                                                    //updated strains
                                                    esn = Numeric.Vec.Norm(epc);

                                                    //calculate cap, this fully suppress dilation after reaching dilation cap
                                                    vp1 = esn < pxl ? 1 : esn < pxl + pfm ? 1 - ((esn - pxl) / pfm) : 0;

                                                    break; 
                                                    #endregion
                                            }

                                            //set to zero once the cap has been reached
                                            if (nodDmp != null && nodDmp.ContainsKey("eps")) { if (vp1 == 0) { nodDmp["eps"][0] = double.PositiveInfinity; }
                                                // The node history acts as a latch. The first time
                                                // vp1 hits 0, nodDmp["eps"][0] becomes +∞, and any
                                                // later call that finds infinity forces vp1 to 0, so
                                                // dilation stays off even if strain falls back below
                                                // the cap. Without an "eps" entry nothing is
                                                // latched.
                                                if (double.IsInfinity(nodDmp["eps"][0])) { vp1 = 0; }
                                            }
                                        }
                                    }

                                    #endregion

                                    //apply cap	
                                    pRma = (double)nodPar["ψ"] * vp1; 

                                    //apply reduction factor for effective stress
                                    pRma += (EST ? 0 : psiFct) * (pRmp - pRma);

                                    //update for safety factor
                                    yld.Par["ψ"] = System.Math.Atan((redFct * System.Math.Tan(pRma)) / pft);
                                }

                                //apply effective MC
                                yld.GetCeffMC(prbSts, pff ? I1i : sI1, pff ? pIni : sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], EST && pff, transform, (pff ? Par["c min"] : Par["c min, NA"]) * utscFct);
                            }

                            #endregion

                            #region Tension cutoff

                            // kᵗ is floored at Par["kt min"]. pLmt otherwise stays double.MaxValue
                            // and here becomes the apex tensile pressure of the reduced surface.
                            // The compression-cap and blow-out blocks below read pLmt, so this
                            // block has to run before them.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian angle
                                pta = (double)nodPar["φᵗ"];

                                // Apex = c·cos φ / sin φ, using the reduced values. It is skipped
                                // when sin φ ≤ 0.01, where the apex grows without bound. Example:
                                // c = 8 and φ = 24.8° give 8·0.908/0.419 ≈ 17.3.
                                if (ap3 > .01) { pLmt = pRmx * ap4 / ap3; } //sin 1 degree

                                // The cutoff is used only when it is finite, lies inside the apex,
                                // and its meridian angle is steeper than the unreduced friction
                                // angle.
                                if (!double.IsInfinity(ptc) && ptc < pLmt && pta > pRmp)
                                {
                                    // For elastoplastic effective-stress phases with |φ| above "φ
                                    // min", no separate cutoff entry is written. Instead, the apex
                                    // pressure pMn from GetI1_MCxCap raises cohesion to c·cos φ −
                                    // pMn·sin φ when I1i lies beyond pMn. Other cases store kᵗ and
                                    // φᵗ. pMn stays double.MaxValue unless this branch runs, and
                                    // the cap branch choice below depends on that.
                                    if (EST && pff && System.Math.Abs(pRmp) > Par["φ min"])
                                    {
                                        //effective tension
                                        ap1 = System.Math.Sin(pta); 
                                        
                                        //get limit apex pressure
                                        pMn = yld.GetI1_MCxCap(pRmx * ap4, ap3, ptc, -ap1);

                                        //limit of reduction
                                        if (transform && I1i > pMn) { yld.Par["c"] = System.Math.Max(yld.Par["c"], pRmx * ap4 - pMn * ap3); }
                                    }
                                    else { yld.Par["kᵗ"] = ptc; yld.Par["φᵗ"] = pta; }
                                }
                            }
                            #endregion

                            #region Compression cap

                            // The cap is stored as kᶜ and φᶜ, or, in elastoplastic
                            // effective-stress phases, folded into cohesion. Outside pff with
                            // hardening, Hᶜ = phc is added and kᶜ is replaced by the stress's σp3
                            // component, or by pxc when no stress exists.
                            if (useCmp)
                            {
                                //compression cap
                                pxc = (double)nodPar["kᶜ"] * utscFct;

                                //compression cap meridian angle
                                pca = (double)nodPar["φᶜ"];

                                // When the tension block left pLmt at double.MaxValue, this test
                                // only rejects an infinite cap.
                                if (!double.IsInfinity(pxc) && pxc > -pLmt)
                                {
                                    // pMx is the cap apex from GetI1_MCxCap with +sin φᶜ,
                                    // mirroring the −sin φᵗ used for the tension cutoff. Cohesion
                                    // changes only with transform set and I1i below pMx.
                                    if (EST && pff)
                                    {
                                         //effective compression
                                        ap2 = System.Math.Sin(pca); 
                                        
                                        //get limit apex pressure
                                        pMx = yld.GetI1_MCxCap(pRmx * ap4, ap3, pxc, ap2);

                                        //limit of reduction
                                        if (transform && I1i < pMx)
                                        {
                                            //get modulus parameters
                                            switch ((EParSet)GetParameterValue(material, "ParSet", xyz, scaled))
                                            {

                                                // Elastic constants are read at the node position
                                                // xyz, either directly as E and ν or, in the next
                                                // case, from K and G.
                                                case EParSet.Poisson:

                                                    //get elastic parameters
                                                    ela = (double)GetParameterValue(material, "E", xyz, scaled);

                                                    nu = (double)GetParameterValue(material, "Nu", xyz, scaled);

                                                    break;

                                                // E = 9KG/(3K + G) and ν = (3K − 2G)/(2(3K + G)).
                                                // Example: K = 10 and G = 6 give E = 15 and ν =
                                                // 0.25.
                                                case EParSet.Shear:

                                                    //get bulk modulus
                                                    blk = (double)GetParameterValue(material, "K", xyz, scaled);

                                                    //get shear modulus
                                                    shr = (double)GetParameterValue(material, "G", xyz, scaled);

                                                    //calculate elastic modulus
                                                    ela = 9 * blk * shr / (3 * blk + shr);

                                                    //calculate Poisson ratio
                                                    nu = (3 * blk - 2 * shr) / 2 / (3 * blk + shr);

                                                    break;
                                            }

                                            //calculate oedometric modulus
                                            blk = ela / 2 / (1 - nu - 2 * nu * nu);

                                            // blk has just been replaced by E/(2(1 − ν − 2ν²)), so
                                            // E = 15 and ν = 0.25 give 12. This branch covers
                                            // every case where pMn kept double.MaxValue. The else
                                            // branch can only be reached after the tension branch
                                            // set pMn, so ap1 and ptc are populated there.
                                            if (pMx < pMn)
                                            {
                                                //apply cap hardening
                                                if (useHrd) { pMx = yld.GetI1_MCxCap(pRmx * ap4, ap3, pxc, ap2, blk, phc, I1i); }

                                                // Without hardening, pMx is still above I1i, so Min
                                                // applies and cohesion falls to c·cos φ − pMx·sin φ.
                                                // If the hardened pMx drops below I1i, Max applies
                                                // and cohesion can only rise.
                                                yld.Par["c"] = pMx < I1i ? System.Math.Max(yld.Par["c"], pRmx * ap4 - pMx * ap3) : System.Math.Min(yld.Par["c"], pRmx * ap4 - pMx * ap3);
                                            }
                                            else
                                            {
                                                //apply cap hardening
                                                if (useHrd) { pMx = yld.GetI1_MCxCap(ptc * ap1, ap1, pxc, ap2, blk, phc, I1i); }

                                                // When the cap apex lies past the tension apex, the
                                                // cap is measured against the tension meridian.
                                                // Cohesion is limited to (ptc − pMx)·sin φᵗ, with
                                                // any hardened pMx recomputed from that meridian.
                                                yld.Par["c"] = System.Math.Min(yld.Par["c"], ptc * ap1 - pMx * ap1);
                                            }
                                        }
                                    }
                                    else { yld.Par["kᶜ"] = pxc; yld.Par["φᶜ"] = pca; }

                                    //outside elastoplastic phases, add hardening modulus to tangent matrix
                                    if (useHrd && !pff)
                                    {
                                        //add modulus to tangent
                                        yld.Par["Hᶜ"] = phc;

                                        //add initial cap location, if not available then set to cap at origin
                                        yld.Par["kᶜ"] = sgg != null ? sgg[dofSts2[EFEDof.σp3]] : pxc;
                                    }
                                }
                            }
                            #endregion

                            #region Fissures

                            // Fissures are skipped under EST and isDPC. && short-circuits after
                            // the null test, so the unboxing that follows never sees a missing
                            // option.
                            if (GetParameterValue(material, "UseFissures", null) != null && !EST && !isDPC && (EYesNo)GetParameterValue(material, "UseFissures", null) == EYesNo.Yes)
                            {
                                #region  Plane one

                                // For plane one, φ is reduced by redFct alone, without pft. c is
                                // scaled by redFct and utscFct, kᵗ by redFct only, and α is copied
                                // unchanged.
                                if ((EYesNo)GetParameterValue(material, "UsePlaneOne", null) == EYesNo.Yes) {

                                    //retrieve yield parameters
                                    double phiF1 = (double)nodPar["φ (F1)"];

                                    //update for safety factor
                                    yld.Par["φ (F1)"] = System.Math.Atan((redFct * System.Math.Tan(phiF1)));

                                    //retrieve yield parameters
                                    yld.Par["c (F1)"] = (double)nodPar["c (F1)"] * redFct * utscFct;

                                    //update for safety factor
                                    yld.Par["kᵗ(F1)"] = (double)nodPar["kᵗ(F1)"] * redFct;

                                    //retrieve yield parameters
                                    yld.Par["α (F1)"] = (double)nodPar["α (F1)"];
                                }

                                #endregion

                                #region Plane two

                                // Plane two follows the same rules under the "(F2)" keys.
                                // UsePlaneOne and UsePlaneTwo are unboxed directly, so both must
                                // be defined when fissures are on.
                                if ((EYesNo)GetParameterValue(material, "UsePlaneTwo", null) == EYesNo.Yes) {

                                    //retrieve yield parameters
                                    double phiF2 = (double)nodPar["φ (F2)"];

                                    //update for safety factor
                                    yld.Par["φ (F2)"] = System.Math.Atan((redFct * System.Math.Tan(phiF2)));

                                    //retrieve yield parameters
                                    yld.Par["c (F2)"] = (double)nodPar["c (F2)"] * redFct * utscFct;

                                    //update for safety factor
                                    yld.Par["kᵗ(F2)"] = (double)nodPar["kᵗ(F2)"] * redFct;

                                    //retrieve yield parameters
                                    yld.Par["α (F2)"] = (double)nodPar["α (F2)"];
                                }

                                #endregion
                            }

                            #endregion

                            #region Blow out, section G2_5_9_4_3_2_2 

                            // In this case pLmt is either double.MaxValue or exactly c·cos φ / sin
                            // φ, so the test passes only when the tension cutoff did not set it.
                            // Blow-out also needs sin φ > 0.01 and isBlw.
                            if (isBlw && pLmt > pRmx * ap4 / Math.Max(1E-6, ap3) + 1E-6 && ap3 > .01) { //sin 1 degree

                                switch (blwOpt)
                                {

                                    // Borrow puts kᵇ at the apex computed with cohesion raised by
                                    // 1E-6. Example: c = 8 and φ = 24.8° give about 17.3.
                                    case EEPBlowOut.Borrow: //Initial ductile compression

                                        //unrestricted compression capacity at apex
                                        yld.Par["kᵇ"] = (pRmx + 1E-6) * ap4 / ap3;

                                        break;

                                    // Unbounded instead places a tension cutoff at that apex with
                                    // a vertical meridian of π/2.
                                    case EEPBlowOut.Unbounded: //Initial brittle tension

                                        //unrestricted tension capacity at apex
                                        yld.Par["kᵗ"] = (pRmx + 1E-6) * ap4 / ap3;
                                        yld.Par["φᵗ"] = System.Math.PI / 2;

                                        break;
                                }
                            }
                            #endregion

                            //lower limit on cohesion
                            if (transform) { yld.Par["c"] = System.Math.Max(Par["c min"] * utscFct, yld.Par["c"]); }

                            break;

                        #endregion

                        #region Drucker-Prager Yield

                        // Drucker-Prager uses the cone constant k and slope M directly. Both are
                        // multiplied linearly by redFct, with no atan form and no table factor,
                        // and k is also multiplied by utscFct.
                        case "Drucker-Prager":

                            // With transform and plastic damping, the mean stress sP, not I1, is
                            // damped just below using the "p" history.
                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            //effective modulus parameters
                            if (isPld && transform && nodDmp != null) { sP = Damp(sP, nodDmp["p"]); }

                            //get yield parameters
                            dpk = (double)nodPar["k"] * redFct * utscFct; dpM = (double)nodPar["M"] * redFct;

                            // The dilation slope N starts equal to M, which gives associated flow.
                            // It is zero for elastoplastic effective-stress phases.
                            dpN = EST && pff ? 0 : dpM;

                            // Non-associated flow gives N = N_input·vp1 blended toward M by
                            // psiFct. Example: N = 0.3, vp1 = 0.5, M = 1 and psiFct = 0.2 give
                            // 0.15 + 0.2·0.85 = 0.32.
                            if (flwOpt == EFlowRule.Nonassociated)
                            {
                                //after dilation cap
                                obj = GetParameterValue(material, "UseDilationCap", null);

                                #region update dilation angle based on strains

                                // As for Mohr-Coulomb, the strain cap applies only to Safety,
                                // Quick and Dynamics analyses with strain present.
                                if (anlTyp == EAnalysisType.Safety || anlTyp == EAnalysisType.Quick || anlTyp == EAnalysisType.Dynamics)
                                {
                                    //from strains
                                    if (eps != null)
                                    {
                                        //according to dilation cap type
                                        switch ((EDilationCap)obj)
                                        {

                                            // Volumetric strain against εvmax with the 0.001-wide
                                            // linear ramp.
                                            case EDilationCap.Volumetric:

                                                #region volumetric strain
                                                //access to cap parameters
                                                pxl = (double)nodPar["εvmax"];

                                                //calculate volumetric strain
                                                evl = eps[dofSts[EFEDof.ε11]] + eps[dofSts[EFEDof.ε22]] + (dofSts.ContainsKey(EFEDof.ε33) ? eps[dofSts[EFEDof.ε33]] : 0);

                                                //calculate cap		                                                
                                                vp1 = evl < pxl ? 1 : evl < pxl + pfm ? 1 - ((evl - pxl) / pfm) : 0;

                                                break;

                                            #endregion

                                            // Norm of the strain vector from Stress.I1 against
                                            // εsmax, with the same ramp.
                                            case EDilationCap.Distortional:

                                                #region distortional
                                                //access to cap parameters
                                                pxl = (double)nodPar["εsmax"];

                                                //calculate invariants
                                                Telmeza.Fem.Stress.I1(eps, ref epc, prbSts, false);

                                                //updated strains
                                                esn = Numeric.Vec.Norm(epc);

                                                //calculate cap, this fully suppress dilation after reaching dilation cap
                                                vp1 = esn < pxl ? 1 : esn < pxl + pfm ? 1 - ((esn - pxl) / pfm) : 0;

                                                break; 
                                                #endregion
                                        }

                                        //set to zero once the cap has been reached
                                        if (nodDmp != null && nodDmp.ContainsKey("eps")) { if (vp1 == 0) { nodDmp["eps"][0] = double.PositiveInfinity; }
                                            // The +∞ latch in nodDmp["eps"][0] keeps vp1 at 0 once
                                            // the cap has been reached.
                                            if (double.IsInfinity(nodDmp["eps"][0])) { vp1 = 0; }
                                        }
                                    }
                                }

                                #endregion

                                //apply cap	
                                dpN = (double)nodPar["N"] * vp1; 
                                
                                //apply reduction factor for effective stress
                                dpN += (EST ? 0 : psiFct) * (dpM - dpN);
                            }

                            //get yield parameters
                            yld.Par["k"] = dpk;
                            // The unadjusted k, M and N are stored first so that the
                            // plastic-damping block below can overwrite them.
                            yld.Par["M"] = dpM;
                            yld.Par["N"] = dpN;

                            // Plastic damping switches the slope to N and shifts k so both lines
                            // give equal strength at the reference mean stress p: k' = k − p·(M −
                            // N). p is pIni under EST with pff and sP otherwise. Example: k = 10,
                            // M = 1, N = 0.4 and p = −5 give k' = 13, and k − M·p = 15 = k' − N·p.
                            // The result is floored at "c min, NA".
                            if (isPld) {

                                yld.Par["k"] = System.Math.Max(Par["c min, NA"], dpk - (EST && pff ? pIni : sP) * (dpM - dpN));
                                yld.Par["M"] = yld.Par["N"];
                            }

                            #region Tension cutoff

                            // kᵗ is floored at "kt min", and the tensile slope Mᵗ is read from the
                            // node.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian slope
                                dpMt = (double)nodPar["Mᵗ"];

                                // pLmt becomes the cone apex k/M when M > 0.01. Example: k = 10
                                // and M = 1 give 10.
                                if (dpM > .01) { pLmt = dpk / dpM; }

                                // The cutoff is used only when it is finite, inside the apex, and
                                // steeper than the cone.
                                if (!double.IsInfinity(ptc) && ptc < pLmt && dpMt > dpM)
                                {
                                    // rmx is where the tension line meets the cone: (Mᵗ·ptc −
                                    // k)/(Mᵗ − M). Example: k = 10, M = 1, ptc = 2 and Mᵗ = 3 give
                                    // −2, and with pIni above that k rises to k − M·rmx = 12.
                                    // Otherwise rmx stays double.MaxValue.
                                    if (EST && pff)
                                    {
                                        //get limit apex pressure
                                        rmx = (dpMt * ptc - dpk) / (dpMt - dpM);

                                        //limit of reduction
                                        if (transform && pIni > rmx) { yld.Par["k"] = System.Math.Max(yld.Par["k"], dpk - dpM * rmx); }
                                    }
                                    else { yld.Par["kᵗ"] = ptc; yld.Par["Mᵗ"] = dpMt; }
                                }
                            }

                            #endregion

                            #region Compression cap

                            // The Drucker-Prager cap follows the Mohr-Coulomb layout, with slopes
                            // in place of angles.
                            if (useCmp)
                            {
                                //compression cap
                                pxc = (double)nodPar["kᶜ"] * utscFct;

                                //compression cap meridian slope
                                dpMc = (double)nodPar["Mᶜ"];

                                // When pLmt is double.MaxValue, this only rejects an infinite cap.
                                if (!double.IsInfinity(pxc) && pxc > -pLmt)
                                {
                                    // pAb = (k − Mᶜ·pxc)/(Mᶜ + M) is where the cap meets the cone.
                                    // k is adjusted only with transform set and pIni below pAb.
                                    if (EST && pff)
                                    {

                                        //get limit apex pressure
                                        pAb = (dpk - dpMc * pxc) / (dpMc + dpM);

                                        //limit of reduction
                                        if (transform && pIni < pAb)
                                        {

                                            // Here blk is the true bulk modulus: read as K, or
                                            // computed as E/(3(1 − 2ν)). Example: E = 15 and ν =
                                            // 0.25 give 10. The shear modulus is not needed.
                                            switch ((EParSet)GetParameterValue(material, "ParSet", xyz, scaled))
                                            {

                                                case EParSet.Poisson:

                                                    //get elastic parameters
                                                    ela = (double)GetParameterValue(material, "E", xyz, scaled);

                                                    nu = (double)GetParameterValue(material, "Nu", xyz, scaled);

                                                    //get bulk modulus
                                                    blk = ela / 3 / (1 - 2 * nu);

                                                    break;

                                                case EParSet.Shear:

                                                    //get bulk modulus
                                                    blk = (double)GetParameterValue(material, "K", xyz, scaled);

                                                    break;
                                            }

                                            //limit of reduction
                                            if (pAb < rmx) { 
                                                
                                                //apply cap hardening
                                                if (useHrd) { pAb = ((phc * pIni - blk * pxc) * dpMc + dpk * blk) / ((blk + phc) * dpMc + dpM * blk); }

                                                // pAb < rmx holds whenever the tension intersection
                                                // was not computed, because rmx is then
                                                // double.MaxValue. Hardening shifts pAb using phc,
                                                // blk and pIni. As for Mohr-Coulomb, Max applies
                                                // once the point passes pIni and Min otherwise.
                                                yld.Par["k"] = pAb < pIni ? System.Math.Max(yld.Par["k"], dpk - dpM * pAb) : System.Math.Min(yld.Par["k"], dpk - dpM * pAb);
                                            }

                                            else { 
                                                
                                                //apply cap hardening
                                                if (useHrd) { pAb = ((phc * pIni - blk * pxc) * dpMc + ptc * dpMt * blk) / ((blk + phc) * dpMc + dpMt * blk); }

                                                // Past the tension intersection, k is limited by the
                                                // tension line as Mᵗ·(ptc − pAb). This branch needs
                                                // rmx from the tension block, so ptc and Mᵗ are set
                                                // by then.
                                                yld.Par["k"] = System.Math.Min(yld.Par["k"], dpMt * ptc - dpMt * pAb); 
                                            }

                                        }
                                    }
                                    else { yld.Par["kᶜ"] = pxc; yld.Par["Mᶜ"] = dpMc; }

                                    //outside elastoplastic phases, add hardening modulus to tangent matrix
                                    if (useHrd && !pff)
                                    {
                                        //add modulus to tangent
                                        yld.Par["Hᶜ"] = phc;

                                        //add initial cap location, if not available then set to cap at origin
                                        yld.Par["kᶜ"] = sgg != null ? sgg[dofSts2[EFEDof.σp3]] : pxc;
                                    }
                                }
                            }
                            #endregion

                            #region Blow out, section G2_5_9_4_3_2_2 

                            // pLmt is double.MaxValue or exactly k/M here, so blow-out applies
                            // only when the tension cutoff did not set it and M > 0.01.
                            if (isBlw && pLmt > dpk / Math.Max(1E-6, dpM) + 1E-6 && dpM > .01) {

                                switch (blwOpt)
                                {

                                    // Borrow sets kᵇ = (k + 1E-6)/M. Example: k = 10 and M = 1
                                    // give 10.000001.
                                    case EEPBlowOut.Borrow: //Initial ductile compression

                                        //unrestricted compression capacity at apex
                                        yld.Par["kᵇ"] = (dpk + 1E-6) / dpM;

                                        break;

                                    // Unbounded puts a tension cutoff at the same apex with a
                                    // fixed slope Mᵗ of 1.5.
                                    case EEPBlowOut.Unbounded: //Initial brittle tension

                                        //unrestricted tension capacity at apex
                                        yld.Par["kᵗ"] = (dpk + 1E-6) / dpM;
                                        yld.Par["Mᵗ"] = 1.5;

                                        break;
                                }
                            }
                            #endregion

                            //lower limit on cohesion
                            if (transform) { yld.Par["k"] = System.Math.Max(Par["c min"] * utscFct, yld.Par["k"]); }

                            break;

                        #endregion

                        #region Tresca Yield

                        // Tresca has no friction, so only the "cu" factor from the constant table
                        // divides the strength.
                        case "Tresca":

                            //get safety factors
                            pfc = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["cu"];

                            #region Undrained Strength

                            //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                            if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                            //add guard near σ1 - σ3 = 0
                            if (useGrd) { yld.Par["σ1-σ3 guard"] = 1; }

                            //Tresca yield
                            obj = GetParameterValue(material, "TSOption", null); ETSOption tso = obj != null ? (ETSOption)obj : ETSOption.Tresca;

                            // TSOption defaults to Tresca when unset. Any other option stores
                            // neither su nor k in this block.
                            switch (tso)
                            {

                                // With UseShearLimits Yes, su is clamped to [sumin, sumax].
                                // Otherwise the bounds are −∞ and +∞ and su passes through.
                                // Example: su = 50, sumin = 20, sumax = 40, redFct = 0.8 and pfc =
                                // 1 give 32, which is then floored at "c min".
                                case ETSOption.Tresca:

                                    //get shear limits
                                    obj = GetParameterValue(material, "UseShearLimits", null); bool pSL = obj != null ? (EYesNo)GetParameterValue(material, "UseShearLimits", null) == EYesNo.Yes : false;

                                    pRmx = (double)nodPar["su"] * utscFct;

                                    pMx = pSL ? (double)nodPar["sumin"] * utscFct : double.NegativeInfinity;

                                    pMn = pSL ? (double)nodPar["sumax"] * utscFct : double.PositiveInfinity;

                                    //limited undrained shear strength with factor of safety
                                    pRmx = System.Math.Max(System.Math.Min(pRmx, pMn), pMx) * redFct / pfc;

                                    //update for safety factor
                                    yld.Par["su"] = System.Math.Max(Par["c min"], pRmx);

                                    break;

                                // RankineTrimmed reads separate compressive (suc, kept in pTmp)
                                // and extension (sue, kept in pRmx) strengths.
                                case ETSOption.RankineTrimmed:

                                    //update for safety factor
                                    pTmp = (double)nodPar["suc"] * utscFct; pRmx = (double)nodPar["sue"] * utscFct;

                                    switch (prbSts)
                                    {

                                        // TPS stores their harmonic mean, 2·suc·sue/(suc + sue).
                                        // Example: suc = 60 and sue = 40 give 48 before redFct and
                                        // pfc.
                                        case EDimensionality.TPS:

                                            yld.Par["su"] = System.Math.Max(Par["c min"], 2 * pTmp * pRmx * redFct / (pTmp + pRmx) / pfc);

                                            break;

                                        // FPS stores k = 2·suc·redFct/pfc and α = suc/sue − 1
                                        // (60/40 − 1 = 0.5). It also forces SigZZ and drops the
                                        // σ1−σ3 guard set above.
                                        case EDimensionality.FPS:

                                            yld.Par["k"] = System.Math.Max(Par["c min"] * utscFct, 2 * pTmp * redFct / pfc);

                                            yld.Par["α"] = pTmp / pRmx - 1;

                                            yld.Par["SigZZ"] = 1;

                                            yld.Par.Remove("σ1-σ3 guard");

                                            break;

                                        // Axi uses the same k and α without forcing SigZZ. Other
                                        // dimensionalities store no strength here.
                                        case EDimensionality.Axi:

                                            yld.Par["k"] = System.Math.Max(Par["c min"] * utscFct, 2 * pTmp * redFct / pfc);

                                            yld.Par["α"] = pTmp / pRmx - 1;

                                            yld.Par.Remove("σ1-σ3 guard");

                                            break;
                                    }

                                    break;
                            }
                            
                            #endregion

                            #region Tension cutoff

                            // pLmt is never set for Tresca, so finiteness, a positive meridian
                            // angle and the absence of EST with pff decide.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian angle
                                pta = (double)nodPar["φᵗ"];

                                if (!double.IsInfinity(ptc) && ptc < pLmt && pta > 0 && !(pff && EST))
                                {
                                    yld.Par["kᵗ"] = ptc;  yld.Par["φᵗ"] = pta;
                                }
                            }
                            #endregion

                            break;

                        #endregion

                        #region AUS Yield

                        // AUS strengths su, suc and sue are all multiplied by redFct and divided
                        // by the "cu" factor. a and ρ are copied unchanged.
                        case "AUS":

                            pfc = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["cu"];

                            //update for safety factor
                            yld.Par["su"] = (double)nodPar["su"] * redFct / pfc;

                            yld.Par["suc"] = (double)nodPar["suc"] * redFct / pfc;

                            yld.Par["sue"] = (double)nodPar["sue"] * redFct / pfc;

                            //retrieve yield parameters
                            yld.Par["a"] = (double)nodPar["a"];          

                            yld.Par["ρ"] = (double)nodPar["ρ"];

                            //save residual
                            epc = new double[6];

                            //structural
                            pTmp = 0.5 * yld.Par["a"] * yld.Par["su"];

                            // epc holds a residual stress with diagonal (h, −2h, h), where h =
                            // 0.5·a·su, so its trace is zero. Example: a = 0.2 and su = 50 give
                            // (5, −10, 5). GetStressInvariants receives it so that θ and q are
                            // measured after it is removed.
                            epc[0] = pTmp;

                            epc[1] = -2 * pTmp;

                            epc[2] = pTmp;

                            //get stress invariants and lode angle after removing residual
                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3, epc); }

                            // During transform, θ comes from nodPar "θ" if present, else from the
                            // damped angle, else from the current one, and it is cached in "θₒ".
                            // Non-transform calls reuse the cached angle when it exists.
                            if (transform) { nodPar["θₒ"] = tht = nodPar.ContainsKey("θ") ? (double)nodPar["θ"] : nodDmp != null ? Damp(tht, nodDmp["θ"]) : tht; }
                            else { tht = nodPar.ContainsKey("θₒ") ? (double)nodPar["θₒ"] : tht; }

                            // k = base·6/(√3(1 + 1/ρ)cos θ − 3(1 − 1/ρ)sin θ). Example: ρ = 1 and
                            // θ = 0 give 6/(2√3) ≈ 1.732 times the base. Phases not listed store
                            // no k.
                            switch (anlPhs)
                            {
                                case EAnalysisPhase.Characteristic:
                                case EAnalysisPhase.Deformation:
                                case EAnalysisPhase.Elastic:

                                    // The base is su during transform and the current deviatoric
                                    // sQ otherwise.
                                    yld.Par["k"] = (transform ? yld.Par["su"] : sQ) * (6 / ((Math.Sqrt(3) * (1 + 1 / yld.Par["ρ"]) * Math.Cos(tht) - 3 * (1 - 1 / yld.Par["ρ"]) * Math.Sin(tht))));

                                    //set dilation angle
                                    yld.Par["M"] = 0;
                                    break;
                                case EAnalysisPhase.ShiftEP:
                                case EAnalysisPhase.Safety:
                                case EAnalysisPhase.DeformationEP:

                                    // Elastoplastic phases always use su as the base.
                                    yld.Par["k"] = yld.Par["su"] * (6 / ((Math.Sqrt(3) * (1 + 1 / yld.Par["ρ"]) * Math.Cos(tht) - 3 * (1 - 1 / yld.Par["ρ"]) * Math.Sin(tht))));

                                    //set dilation angle
                                    yld.Par["M"] = 0;
                                    break;
                                case EAnalysisPhase.RBFlowCorrectorMesh:
                                case EAnalysisPhase.RBFlowCorrectorField:
                                case EAnalysisPhase.EffectiveStressParameter:
                                case EAnalysisPhase.EffectiveStressScaling:
                                case EAnalysisPhase.RBFlowCorrectorSpace:
                                case EAnalysisPhase.LimitUpper:
                                case EAnalysisPhase.LimitLower:

                                    // Corrector and limit phases use a unit base during transform
                                    // and the stress's σp3 component otherwise. They also set Hᶜ =
                                    // 1 as a flag.
                                    yld.Par["k"] = (transform ? 1 : sgg[dofSts2[EFEDof.σp3]]) * (6 / ((Math.Sqrt(3) * (1 + 1 / yld.Par["ρ"]) * Math.Cos(tht) - 3 * (1 - 1 / yld.Par["ρ"]) * Math.Sin(tht))));

                                    //set dilation angle
                                    yld.Par["M"] = 0;
                                    
                                    //untransformed parameter
                                    yld.Par["Hᶜ"] = 1;

                                    break;
                            }

                            #region Tension cutoff

                            // The AUS tension cutoff follows the Tresca rules, and pLmt is not set
                            // here either.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian angle
                                pta = (double)nodPar["φᵗ"];

                                if (!double.IsInfinity(ptc) && ptc < pLmt && pta > 0 && !(pff && EST))
                                {
                                    yld.Par["kᵗ"] = ptc;   yld.Par["φᵗ"] = pta;
                                }
                            }

                            #endregion

                            //lower limit on cohesion
                            yld.Par["k"] = System.Math.Max(Par["c min"] * utscFct, yld.Par["k"]);

                            break;

                        #endregion

                        #region Hoek-Brown Yield

                        // Hoek-Brown derives mb, s and a from GSI and D and computes the crossover
                        // stresses. It then intersects with a mean-stress line under EST, or
                        // otherwise evaluates σ1 at the stored σ3. Optional MC dilation,
                        // compression cap and blow-out follow.
                        case "Hoek-Brown":

                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // I1 and σ3 are damped whenever transform has nodDmp, whether or not
                            // the point is plastically damped.
                            if (transform && nodDmp != null) { sI1 = Damp(sI1, nodDmp["I1"]); sig3 = Damp(sig3, nodDmp["σ3"]); }

                            //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                            if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                            #region UpdateParameters

                            //retrieve yield parameters
                            ap1 = (double)nodPar["σᶜᵢ"] * utscFct; ap2 = (double)nodPar["mᵢ"];

                            // ap1 to ap4 are reused here to hold σᶜᵢ, mᵢ, GSI and D.
                            ap3 = (double)nodPar["GSI"]; ap4 = (double)nodPar["D"];

                            // Only σᶜᵢ and mb carry redFct; s and a do not.
                            yld.Par["σᶜᵢ"] = ap1 * redFct;

                            // mb = mᵢ·exp((GSI − 100)/(28 − 14D))·redFct. Example: GSI = 50, D =
                            // 0, mᵢ = 10 and redFct = 1 give 10·e^(−1.786) ≈ 1.677.
                            yld.Par["mb"] = ap2 * System.Math.Exp((ap3 - 100) / (28 - 14 * ap4)) * redFct;

                            // s = exp((GSI − 100)/(9 − 3D)). Example: GSI = 50 and D = 0 give
                            // e^(−5.556) ≈ 0.00387.
                            yld.Par["s"] = System.Math.Exp((ap3 - 100) / (9 - 3 * ap4));

                            // a = 0.5 + (e^(−GSI/15) − e^(−20/3))/6. Example: GSI = 50 gives 0.5 +
                            // (0.0357 − 0.0013)/6 ≈ 0.5057.
                            yld.Par["a"] = .5 + (System.Math.Exp(-ap3 / 15) - System.Math.Exp(-20.0 / 3)) / 6;

                            //updated intial crossover stress
                            yld.Par["σᵗ"] = yld.GetCrossAxisOne();

                            // The crossover stresses are computed only after σᶜᵢ, mb, s and a are
                            // stored in Par.
                            yld.Par["σᶜ"] = yld.GetCrossAxisTwo();

                            yld.Par["c min"] = Par["c min"] * utscFct;

                            yld.Par["σ1"] = sig1;

                            // σ3 is kept at least 1E-12 below the tension crossover σᵗ.
                            yld.Par["σ3"] = System.Math.Min(yld.Par["σᵗ"] - 1E-12, sig3);

                            #endregion

                            // Under EST, pff switches to the initial invariants. GetHBxLine then
                            // receives line coefficients 1, 1 and −2·I1, and a NaN component keeps
                            // the value already stored. Without EST, σ1 comes from GetYHB at the
                            // stored σ3.
                            if (EST)
                            {
                                sI1 = pff ? I1i : sI1; sP = pff ? pIni : sP;

                                if (pff | transform)
                                {
                                    //find tension intersection
                                    pint = yld.GetHBxLine(yld.Par["σᵗ"], yld.Par["σᶜᵢ"], yld.Par["mb"], yld.Par["s"], yld.Par["a"], 1, 1, -2 * sI1);

                                    //assign stress
                                    yld.Par["σ3"] = !double.IsNaN(pint[0]) ? pint[0] : yld.Par["σ3"];

                                    yld.Par["σ1"] = !double.IsNaN(pint[1]) ? pint[1] : yld.Par["σ1"];
                                }
                            }
                            else { yld.Par["σ1"] = yld.GetYHB(yld.Par["σ3"], yld.Par["σᵗ"], yld.Par["σᶜᵢ"], yld.Par["mb"], yld.Par["s"], yld.Par["a"]); }

                            #region Use plastic dilation

                            // Plastic damping runs GetDynamicMC(0.01, 1) and GetCeffMC only during
                            // transform or pff, with ψ = 0 under pff. Without plastic damping,
                            // only GetDynamicMC(0.01, 3) runs, and only during transform.
                            if (isPld)
                            {
                                if (transform | pff)
                                {
                                    //update dynamic parameters
                                    yld.GetDynamicMC(0.01, 1);

                                    //no dilation in elastoplastic phases
                                    if (pff) { yld.Par["ψ"] = 0; }

                                    //non-associated flow
                                    else
                                    {
                                        //set dilation angle in degrees
                                        pRma = (double)nodPar["ψ"];

                                        //after dilation cap
                                        obj = GetParameterValue(material, "UseDilationCap", null);

                                        // Between zero and the crossover, ψ (in degrees) rises
                                        // linearly to 89° at σ3 = σᵗ unless EST holds. Example: ψ
                                        // = 10 at σ3 = 0.5σᵗ gives 49.5. A σᵗ of at most 1E-12
                                        // gives 89 directly.
                                        if (sig3 > 0 && sig3 < yld.Par["σᵗ"])
                                        {
                                            pRma = EST ? pRma : yld.Par["σᵗ"] > 1E-12 ? (89 - pRma) * sig3 / yld.Par["σᵗ"] + pRma : 89;
                                        }

                                        else if ((EYesNo)obj == EYesNo.Yes)
                                        {
                                            //define transition region
                                            pMx = Math.Min(-1E-12, -(double)nodPar["σψ"]) * utscFct;

                                            //no dilation after reaching dilation threshold
                                            pRma = sig3 > pMx ? (1 - sig3 / pMx) * pRma : 0;

                                            //set to zero once the cap has been reached
                                            if (nodDmp != null) { if (pRma == 0) { nodDmp["eps"][0] = double.PositiveInfinity; }
                                                // Here UseDilationCap is read as EYesNo. ψ falls
                                                // linearly to 0 as σ3 reaches −σψ, with σψ floored
                                                // at 1E-12 and scaled: σψ = 10 and σ3 = −5 halve it.
                                                // Once ψ is 0 the nodDmp latch keeps it there, which
                                                // needs nodDmp to hold "eps".
                                                if (double.IsInfinity(nodDmp["eps"][0])) { pRma = 0; } 
                                            }                                        
                                        }

                                        //convert to radian
                                        pRma = Math.Atan((redFct * Math.Tan(pRma * Math.PI / 180)));

                                        // ψ is converted from degrees, reduced by redFct without
                                        // pft, blended toward φ by psiFct and capped at φ.
                                        // Example: ψ = 10°, redFct = 1 and psiFct = 0 give 0.1745
                                        // rad when φ is larger.
                                        yld.Par["ψ"] = Math.Min(yld.Par["φ"], pRma + psiFct * (yld.Par["φ"] - pRma));
                                    }

                                    //apply effective MC
                                    yld.GetCeffMC(prbSts, sI1, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min, NA"] * utscFct);
                                    
                                    if (!pff) { isBlw = blwOpt != EEPBlowOut.Elastic && !EST; }
                                }
                            }
                            else { if (transform) { yld.GetDynamicMC(0.01, 3); } }

                            #endregion

                            #region Compression cap

                            // Only elastoplastic effective-stress phases intersect the surface
                            // with the cap; other phases store kᶜ and φᶜ.
                            if (useCmp)
                            {
                                //compression cap
                                pxc = (double)nodPar["kᶜ"] * utscFct;

                                //compression cap meridian angle
                                pca = (double)nodPar["φᶜ"];

                                if (!double.IsInfinity(pxc) && pxc > -pLmt)
                                {
                                    // The cap line has coefficients −1 − sin φᶜ, 1 − sin φᶜ and
                                    // −2·pxc·sin φᶜ. pMx is the mean of the two returned principal
                                    // stresses and is NaN without an intersection, which skips the
                                    // update.
                                    if (EST && pff)
                                    {
                                        //effective compression
                                        ap2 = Math.Sin(pca); 
                                        
                                        //get intersection with cap
                                        pint = yld.GetHBxLine(yld.Par["σᵗ"], yld.Par["σᶜᵢ"], yld.Par["mb"], yld.Par["s"], yld.Par["a"], -1 - ap2, 1 - ap2, -2 * pxc * ap2);

                                        //mean value
                                        pMx = 0.5 * (pint[0] + pint[1]);

                                        //limit of reduction
                                        if (transform && !double.IsNaN(pMx) && sI1 < pMx)
                                        {
                                            //store principal stresses
                                            yld.Par["σ3"] = pint[0];

                                            yld.Par["σ1"] = pint[1];

                                            //apply hardening
                                            if (useHrd) {
                                                
                                                //get modulus parameters
                                                switch ((EParSet)GetParameterValue(material, "ParSet", xyz, scaled))
                                                {

                                                    case EParSet.Poisson:

                                                        //get elastic parameters
                                                        ela = (double)GetParameterValue(material, "E", xyz, scaled);

                                                        nu = (double)GetParameterValue(material, "Nu", xyz, scaled);

                                                        break;

                                                    case EParSet.Shear:

                                                        //get bulk modulus
                                                        blk = (double)GetParameterValue(material, "K", xyz, scaled);

                                                        //get shear modulus
                                                        shr = (double)GetParameterValue(material, "G", xyz, scaled);

                                                        //calculate elastic modulus
                                                        ela = 9 * blk * shr / (3 * blk + shr);

                                                        //calculate Poisson ratio
                                                        nu = (3 * blk - 2 * shr) / 2 / (3 * blk + shr);

                                                        // blk then becomes E/(2(1 − ν − 2ν²)) and feeds a
                                                        // hardened line built from blk, phc and sI1. Its
                                                        // result replaces σ3 and σ1 only when the new mean
                                                        // is valid and above sI1.
                                                        break;
                                                }

                                                //calculate oedometric modulus
                                                blk = ela / 2 / (1 - nu - 2 * nu * nu);

                                                //find hardened intersection
                                                pint = yld.GetHBxLine(yld.Par["σᵗ"], yld.Par["σᶜᵢ"], yld.Par["mb"], yld.Par["s"], yld.Par["a"], -blk - ap2 * blk - ap2 * phc, blk - ap2 * blk - ap2 * phc, -2 * ap2 * (pxc * blk - phc * sI1));

                                                //mean value
                                                pMx = 0.5 * (pint[0] + pint[1]);

                                                //inelastic compression
                                                if (!double.IsNaN(pMx) && sI1 < pMx) { yld.Par["σ3"] = pint[0]; yld.Par["σ1"] = pint[1]; }
                                            }

                                            //update dynamic parameters
                                            yld.GetDynamicMC(0.01, 1);

                                            // This call receives pMx in place of I1, together with
                                            // sP and "c min" rather than "c min, NA".
                                            yld.GetCeffMC(prbSts, pMx, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min"] * utscFct);
                                        }
                                    }
                                    else { yld.Par["kᶜ"] = pxc; yld.Par["φᶜ"] = pca; }

                                    //outside elastoplastic phases, add hardening modulus to tangent matrix
                                    if (useHrd && !pff)
                                    {
                                        //add modulus to tangent
                                        yld.Par["Hᶜ"] = phc;

                                        //add initial cap location, if not available then set to cap at origin
                                        yld.Par["kᶜ"] = sgg != null ? sgg[dofSts2[EFEDof.σp3]] : pxc;
                                    }
                                }
                            }
                            #endregion

                            #region Blow out, section G2_5_9_4_3_2_2 

                            // Hoek-Brown blow-out has no apex test, so isBlw alone decides.
                            if (isBlw)
                            {
                                switch (blwOpt)
                                {

                                    // Borrow sets kᵇ to −σᵗ, the negated crossover stress.
                                    case EEPBlowOut.Borrow: //Initial ductile compression

                                        //unrestricted compression capacity
                                        yld.Par["kᵇ"] = -yld.Par["σᵗ"];

                                        break;

                                    // Unbounded puts kᵗ at −σᵗ with a vertical meridian of π/2.
                                    case EEPBlowOut.Unbounded: //Initial brittle tension

                                        //unrestricted tension capacity
                                        yld.Par["kᵗ"] = -yld.Par["σᵗ"]; yld.Par["φᵗ"] = System.Math.PI / 2;

                                        break;
                                }
                            }

                            #endregion

                            break;

                        #endregion

                        #region GSK Yield

                        // GSK mirrors the Hoek-Brown flow, with a bilinear-type surface described
                        // by a1, a2, k2 and σᵗ instead of mb, s and a.
                        case "GSK":

                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // As for Hoek-Brown, I1 and σ3 are damped whenever transform has
                            // nodDmp.
                            if (transform && nodDmp != null) { sI1 = Damp(sI1, nodDmp["I1"]); sig3 = Damp(sig3, nodDmp["σ3"]); }

                            //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                            if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                            #region UpdateParameters

                            // φ0 and φ2 are used as radians by Math.Tan.
                            double gPhi = (double)nodPar["φ0"]; double gPhi2 = (double)nodPar["φ2"];

                            double gC2 = (double)nodPar["c2"] * utscFct;

                            //update safety factors
                            yld.Par["c2"] = gC2 * redFct;

                            // gPhi is overwritten with the reduced angle, which the tension-zone
                            // dilation interpolation later uses.
                            yld.Par["φ"] = gPhi = Math.Atan(redFct * Math.Tan(gPhi));

                            yld.Par["φ2"] = Math.Atan(redFct * Math.Tan(gPhi2));

                            yld.Par["σᵗ"] = (double)nodPar["σᵗ"] * utscFct;

                            yld.Par["c min"] = Par["c min"] * utscFct;

                            double gSn = Math.Sin(yld.Par["φ"]);

                            double gSn2 = Math.Sin(yld.Par["φ2"]);

                            double gCs2 = Math.Cos(yld.Par["φ2"]);

                            //set tensile strength consistent with a stable solution, convergence issues for large values of σᵗ
                            yld.Par["σᵗ"] = Math.Min(yld.Par["σᵗ"] * redFct, 2 * yld.Par["c2"] * gCs2 / (1 + gSn2));

                            // σᵗ has just been reduced and capped at 2·c2·cos φ2/(1 + sin φ2).
                            // Example: c2 = 10 and φ2 = 30° give 11.55. a1 = (1 + sin φ)/(1 − sin
                            // φ), so 30° gives 3.
                            yld.Par["a1"] = (1 + gSn) / (1 - gSn);

                            yld.Par["a2"] = (1 + gSn2) /( 1 - gSn2);

                            // k2 = 2·c2·cos φ2/(1 − sin φ2), floored at 1E-8. Example: c2 = 10 and
                            // φ2 = 30° give 34.64.
                            yld.Par["k2"] = Math.Max(2 * yld.Par["c2"] * gCs2 / (1 - gSn2), 1E-8);

                            yld.Par["σ1"] = sig1;

                            // σ3 is kept at least 1E-8 below σᵗ.
                            yld.Par["σ3"] = Math.Min(yld.Par["σᵗ"] - 1E-8, sig3);

                            #endregion

                            // Under EST the same line intersection as Hoek-Brown is used, through
                            // GetGSKxLine. Otherwise σ1 comes from GetYGSK.
                            if (EST)
                            {
                                sI1 = pff ? I1i : sI1; sP = pff ? pIni : sP;

                                if (pff | transform)
                                {
                                    //find tension intersection
                                    pint = yld.GetGSKxLine(yld.Par["σᵗ"], yld.Par["a1"], yld.Par["a2"], yld.Par["k2"], 1, 1, -2 * sI1);

                                    //assign stress
                                    yld.Par["σ3"] = !double.IsNaN(pint[0]) ? pint[0] : yld.Par["σ3"];

                                    yld.Par["σ1"] = !double.IsNaN(pint[1]) ? pint[1] : yld.Par["σ1"];
                                }
                            }
                            else { yld.Par["σ1"] = yld.GetYGSK(yld.Par["σ3"], yld.Par["σᵗ"], yld.Par["a1"], yld.Par["a2"], yld.Par["k2"]); }

                            #region Use plastic dilation

                            // Same gating as Hoek-Brown: GetDynamicMC(0.01, 1) and GetCeffMC run
                            // only during transform or pff.
                            if (isPld)
                            {
                                if (transform | pff)
                                {
                                    //update dynamic parameters
                                    yld.GetDynamicMC(0.01, 1);

                                    //no dilation in elastoplastic phases
                                    if (pff) { yld.Par["ψ"] = 0; }

                                    //non-associated flow
                                    else
                                    {
                                        //get GSK flow rule
                                        EGSKFlowRule gfl = (EGSKFlowRule)(GetParameterValue(material, "GSKFlowRule", xyz, scaled));

                                        //set dilation angle
                                        pRma = 0;

                                        // GSKFlowRule is unboxed directly. A rule not listed
                                        // leaves pRma at 0.
                                        switch (gfl)
                                        {
                                            //calculate MC dilation angle
                                            case EGSKFlowRule.Arrow:
                                                // ap3 is reused here and equals a1 when σ3 = σᵗ,
                                                // because the exponent is then 0.
                                                ap3 = yld.Par["a2"] - (yld.Par["a2"] - yld.Par["a1"]) * System.Math.Exp((yld.Par["a2"] - yld.Par["a1"]) * (yld.Par["σᵗ"] - yld.Par["σ3"]) / (yld.Par["k2"] - yld.Par["a2"] * yld.Par["σᵗ"])); 

                                                // This inverts a = (1 + sin φ)/(1 − sin φ): ap3 = 3
                                                // gives asin(0.5) = 30°. ψ then becomes max(0,
                                                // β·(φMC − φ2)).
                                                yld.Par["φMC"] = System.Math.Asin((ap3 - 1) / (ap3 + 1));

                                                //GSK dilation angle with dilation focus point
                                                pRma = System.Math.Max(0, (double)nodPar["β"] * (yld.Par["φMC"] - yld.Par["φ2"]));

                                                break;

                                            // The input ψ is used in radians and reduced by
                                            // redFct.
                                            case EGSKFlowRule.Cvasnickza:

                                                //GSK dilation angle at cap
                                                pRma = System.Math.Max(0, (double)nodPar["ψ"]);

                                                //apply strength reduction
                                                pRma = Math.Atan((redFct * Math.Tan(pRma)));

                                                break;
                                        }

                                        //after dilation cap
                                        obj = GetParameterValue(material, "UseDilationCap", null);

                                        // In tension, only the Cvasnickza rule adjusts ψ,
                                        // interpolating toward gPhi as σ3 approaches σᵗ unless EST
                                        // holds. The strain cap applies only when σ3 ≤ 0 and
                                        // strain exists, and it runs for every analysis type.
                                        if (yld.Par["σ3"] > 0)
                                        {
                                            if (gfl == EGSKFlowRule.Cvasnickza)
                                            {
                                                pRma = EST ? pRma : Math.Abs(yld.Par["σᵗ"]) > 1E-12 ? (gPhi - pRma) * yld.Par["σ3"] / yld.Par["σᵗ"] + pRma : gPhi;
                                            }
                                        }

                                        else if (eps != null)
                                        {
                                            //according to dilation cap type
                                            switch ((EDilationCap)obj)
                                            {

                                                // Volumetric strain ramp over εvmax, as for
                                                // Mohr-Coulomb.
                                                case EDilationCap.Volumetric:

                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εvmax"];

                                                    //calculate volumetric strain
                                                    evl = eps[dofSts[EFEDof.ε11]] + eps[dofSts[EFEDof.ε22]] + (dofSts.ContainsKey(EFEDof.ε33) ? eps[dofSts[EFEDof.ε33]] : 0);

                                                    //calculate cap
                                                    vp1 = evl < pxl ? 1 : evl < pxl + pfm ? 1 - ((evl - pxl) / pfm) : 0;

                                                    break;

                                                // Distortional ramp over εsmax, using the norm of
                                                // the Stress.I1 output.
                                                case EDilationCap.Distortional:

                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εsmax"];

                                                    //calculate invariants
                                                    Telmeza.Fem.Stress.I1(eps, ref epc, prbSts, false);

                                                    //updated strains
                                                    esn = Numeric.Vec.Norm(epc);

                                                    //calculate cap, this fully suppress dilation after reaching dilation cap
                                                    vp1 = esn < pxl ? 1 : esn < pxl + pfm ? 1 - ((esn - pxl) / pfm) : 0;

                                                    break;
                                            }

                                            //set to zero once the cap has been reached
                                            if (nodDmp != null && nodDmp.ContainsKey("eps")) { if (vp1 == 0) { nodDmp["eps"][0] = double.PositiveInfinity; }
                                                // The +∞ latch keeps vp1 at 0, and vp1 then scales
                                                // ψ.
                                                if (double.IsInfinity(nodDmp["eps"][0])) { vp1 = 0; } 
                                            }

                                            //apply cap
                                            pRma *= vp1;
                                        }

                                        // ψ is blended toward φ by psiFct and never exceeds φ.
                                        yld.Par["ψ"] = Math.Min(yld.Par["φ"], pRma + psiFct * (yld.Par["φ"] - pRma));
                                    }

                                    //apply effective MC
                                    yld.GetCeffMC(prbSts, sI1, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min, NA"] * utscFct);
                                }
                            }
                            else { if (transform) { yld.GetDynamicMC(0.01, 3); } }

                            #endregion

                            #region Compression cap

                            // The GSK compression cap follows the Hoek-Brown cap, with GetGSKxLine
                            // for both the plain and the hardened intersections.
                            if (useCmp)
                            {
                                //compression cap
                                pxc = (double)nodPar["kᶜ"] * utscFct;

                                //compression cap meridian angle
                                pca = (double)nodPar["φᶜ"];

                                if (!double.IsInfinity(pxc) && pxc > -pLmt)
                                {
                                    // The line coefficients −1 − sin φᶜ, 1 − sin φᶜ and −2·pxc·sin
                                    // φᶜ match the Hoek-Brown cap. pMx is the mean of the returned
                                    // pair.
                                    if (EST && pff)
                                    {
                                        //store effective compression
                                        ap2 = Math.Sin(pca); 
                                        
                                        //get intersection with cap
                                        pint = yld.GetGSKxLine(yld.Par["σᵗ"], yld.Par["a1"], yld.Par["a2"], yld.Par["k2"], -1 - ap2, 1 - ap2, -2 * pxc * ap2);

                                        //mean value
                                        pMx = 0.5 * (pint[0] + pint[1]);

                                        //limit of reduction
                                        if (transform && !double.IsNaN(pMx) && sI1 < pMx)
                                        {
                                            //store principal stresses
                                            yld.Par["σ3"] = pint[0];

                                            yld.Par["σ1"] = pint[1];

                                            //apply hardening
                                            if (useHrd)
                                            {
                                                //get modulus parameters
                                                switch ((EParSet)GetParameterValue(material, "ParSet", xyz, scaled))
                                                {

                                                    case EParSet.Poisson:

                                                        //get elastic parameters
                                                        ela = (double)GetParameterValue(material, "E", xyz, scaled);

                                                        nu = (double)GetParameterValue(material, "Nu", xyz, scaled);

                                                        break;

                                                    case EParSet.Shear:

                                                        //get bulk modulus
                                                        blk = (double)GetParameterValue(material, "K", xyz, scaled);

                                                        //get shear modulus
                                                        shr = (double)GetParameterValue(material, "G", xyz, scaled);

                                                        //calculate elastic modulus
                                                        ela = 9 * blk * shr / (3 * blk + shr);

                                                        //calculate Poisson ratio
                                                        nu = (3 * blk - 2 * shr) / 2 / (3 * blk + shr);

                                                        // blk is replaced below by E/(2(1 − ν − 2ν²)). The
                                                        // hardened result is accepted only when its mean is
                                                        // valid and above sI1.
                                                        break;
                                                }

                                                //calculate oedometric modulus
                                                blk = ela / 2 / (1 - nu - 2 * nu * nu);

                                                //find hardened intersection
                                                pint = yld.GetGSKxLine(yld.Par["σᵗ"], yld.Par["a1"], yld.Par["a2"], yld.Par["k2"], -blk - ap2 * blk - ap2 * phc, blk - ap2 * blk - ap2 * phc, -2 * ap2 * (pxc * blk - phc * sI1));

                                                //mean value
                                                pMx = 0.5 * (pint[0] + pint[1]);

                                                //inelastic compression
                                                if (!double.IsNaN(pMx) && sI1 < pMx) { yld.Par["σ3"] = pint[0]; yld.Par["σ1"] = pint[1]; }
                                            }

                                            //update dynamic parameters
                                            yld.GetDynamicMC(0.01, 1);

                                            // As for Hoek-Brown, this receives pMx as I1 and "c
                                            // min".
                                            yld.GetCeffMC(prbSts, pMx, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min"] * utscFct);
                                        }
                                    }
                                    else { yld.Par["kᶜ"] = pxc; yld.Par["φᶜ"] = pca; }

                                    //outside elastoplastic phases, add hardening modulus to tangent matrix
                                    if (useHrd && !pff)
                                    {
                                        //add modulus to tangent
                                        yld.Par["Hᶜ"] = phc;

                                        //add initial cap location, if not available then set to cap at origin
                                        yld.Par["kᶜ"] = sgg != null ? sgg[dofSts2[EFEDof.σp3]] : pxc;
                                    }
                                }
                            }

                            #endregion

                            #region Blow out, section G2_5_9_4_3_2_2 

                            // GSK blow-out has no apex test either.
                            if (isBlw)
                            {
                                switch (blwOpt)
                                {

                                    // kᵇ uses the raw nodPar σᵗ, before reduction and capping,
                                    // times (1 + sin φ2)/(2·sin φ2). Example: σᵗ = 2 and φ2 = 30°
                                    // give 3.
                                    case EEPBlowOut.Borrow: //Initial ductile compression

                                        //unrestricted compression capacity
                                        yld.Par["kᵇ"] = (double)nodPar["σᵗ"] * utscFct * (1 + gSn2) / gSn2 / 2;

                                        break;

                                    // Unbounded writes the same value as a tension cutoff with a
                                    // vertical meridian.
                                    case EEPBlowOut.Unbounded: //Initial brittle tension

                                        //unrestricted tension capacity
                                        yld.Par["kᵗ"] = (double)nodPar["σᵗ"] * utscFct * (1 + gSn2) / gSn2 / 2; yld.Par["φᵗ"] = System.Math.PI / 2;

                                        break;
                                }
                            }

                            #endregion

                            break;

                        #endregion

                        #region Bolton Yield

                        // Bolton computes a mobilised friction angle from the current I1 through a
                        // logarithmic dilatancy index, then follows the Hoek-Brown pattern using
                        // I1 and J2 pairs instead of principal stresses.
                        case "Bolton":

                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // Only I1 is damped here, whenever transform has nodDmp.
                            if (transform && nodDmp != null) { sI1 = Damp(sI1, nodDmp["I1"]); }

                            //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                            if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                            //get hardening parameters function
                            yld.Par["φᶜᵛ"] = (double)nodPar["φᶜᵛ"];

                            yld.Par["b"] = (double)nodPar["b"];

                            yld.Par["Id"] = (double)nodPar["Id"];

                            yld.Par["Q"] = (double)nodPar["Q"];

                            yld.Par["R"] = (double)nodPar["R"];

                            yld.Par["cc"] = (double)nodPar["cc"];

                            // σᵗ is fixed at 0, which simplifies the friction recomputation in the
                            // cap block.
                            yld.Par["σᵗ"] = 0;

                            // When inputs are scaled, stresses are multiplied by
                            // 1/Tables.SclFct["Stress"] before the logarithm.
                            yld.Par["sclFct"] = scaled ? 1 / Tables.SclFct["Stress"] : 1;

                            yld.Par["redFct"] = redFct;

                            yld.Par["c min"] = Par["c min"] * utscFct;

                            //mean stress limited to compression
                            yld.Par["I1"] = Math.Min(sI1, -1E-12);

                            //deviatoric measure from principal stresses
                            yld.Par["J2"] = .5 * (sig1 - sig3);

                            // Just above, I1 is limited to at most −1E-12 and J2 is half of σ1 −
                            // σ3. φ° = φcv + b·(Id·(Q − ln(−I1·sclFct + cc)) − R), clamped to
                            // [φcv, 89]. Example: φcv = 33, b = 3, Id = 0.8, Q = 10, R = 1,
                            // −I1·sclFct = 100 and cc = 0 give 33 + 3·(0.8·5.395 − 1) ≈ 42.95.
                            yld.Par["φ"] = Math.Max(yld.Par["φᶜᵛ"], Math.Min(89, yld.Par["φᶜᵛ"] + yld.Par["b"] * (yld.Par["Id"] * (yld.Par["Q"] - Math.Log(-yld.Par["I1"] * yld.Par["sclFct"] + yld.Par["cc"])) - yld.Par["R"])));

                            // The angle is converted from degrees to radians and reduced through
                            // tan.
                            yld.Par["φ"] = Math.Atan(redFct * Math.Tan(yld.Par["φ"] * Math.PI / 180));

                            // Under EST, GetBoltonxLine receives coefficients 0, 1 and −sI1, and
                            // NaN components keep the stored I1 or J2. Otherwise J2 comes from
                            // GetYLine with slope −sin φ.
                            if (EST)
                            {
                                sI1 = pff ? I1i : sI1; sP = pff ? pIni : sP;

                                if (pff | transform)
                                {
                                    //find tension intersection
                                    pint = yld.GetBoltonxLine(yld.Par["φᶜᵛ"], yld.Par["cc"], yld.Par["Id"], yld.Par["Q"], yld.Par["R"], yld.Par["b"], yld.Par["sclFct"], redFct, 0, 1, -sI1);

                                    //assign stress
                                    yld.Par["I1"] = !double.IsNaN(pint[0]) ? pint[0] : yld.Par["I1"];

                                    yld.Par["J2"] = !double.IsNaN(pint[1]) ? pint[1] : yld.Par["J2"];
                                }
                            }
                            else { yld.Par["J2"] = yld.GetYLine(yld.Par["I1"], 1, -Math.Sin(yld.Par["φ"]), 0); }

                            #region Use plastic dilation

                            // Same gating as Hoek-Brown: the dilation work runs only during
                            // transform or pff, and ψ is 0 under pff.
                            if (isPld)
                            {
                                if (transform | pff)
                                {
                                    //update dynamic parameters
                                    yld.GetDynamicMC(0.01, 1);

                                    //no dilation in elastoplastic phases
                                    if (pff) { yld.Par["ψ"] = 0; }

                                    //non-associated flow
                                    else
                                    {
                                        //get Bolton flow rule
                                        EBMFlowRule bfl = (EBMFlowRule)(GetParameterValue(material, "BMFlowRule", xyz, scaled));

                                        //set dilation angle
                                        pRma = 0;

                                        // BMFlowRule is unboxed directly. A rule not listed leaves
                                        // pRma at 0.
                                        switch (bfl)
                                        {

                                            // ψ = max(0, β·(φ − atan(redFct·tan φcv))). Example: φ
                                            // = 42.95°, φcv = 33°, redFct = 1 and β = 0.5 give
                                            // about 4.97°, held in radians.
                                            case EBMFlowRule.Fast_Eddy:

                                                //Bolton dilation angle with dilation focus point
                                                pRma = System.Math.Max(0, (double)nodPar["β"] * (yld.Par["φ"] - System.Math.Atan(System.Math.Tan(yld.Par["φᶜᵛ"] * Math.PI / 180) * redFct)));

                                                break;

                                            // The input ψ is used in radians and reduced by
                                            // redFct.
                                            case EBMFlowRule.Cvasnickza:

                                                //Bolton dilation angle at cap
                                                pRma = System.Math.Max(0, (double)nodPar["ψ"]);

                                                //apply strength reduction
                                                pRma = Math.Atan((redFct * Math.Tan(pRma)));

                                                break;
                                        }

                                        //after dilation cap
                                        obj = GetParameterValue(material, "UseDilationCap", null);

                                        // The Bolton strain cap has no analysis-type or
                                        // stress-sign condition; strain being present is enough.
                                        if (eps != null)
                                        {
                                            //according to dilation cap type
                                            switch ((EDilationCap)obj)
                                            {

                                                // Volumetric strain ramp over εvmax.
                                                case EDilationCap.Volumetric:

                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εvmax"];

                                                    //calculate volumetric strain
                                                    evl = eps[dofSts[EFEDof.ε11]] + eps[dofSts[EFEDof.ε22]] + (dofSts.ContainsKey(EFEDof.ε33) ? eps[dofSts[EFEDof.ε33]] : 0);

                                                    //calculate cap
                                                    vp1 = evl < pxl ? 1 : evl < pxl + pfm ? 1 - ((evl - pxl) / pfm) : 0;

                                                    break;

                                                // Distortional ramp over εsmax.
                                                case EDilationCap.Distortional:

                                                    //access to cap parameters
                                                    pxl = (double)nodPar["εsmax"];

                                                    //calculate invariants
                                                    Telmeza.Fem.Stress.I1(eps, ref epc, prbSts, false);

                                                    //updated strains
                                                    esn = Numeric.Vec.Norm(epc);

                                                    //calculate cap, this fully suppress dilation after reaching dilation cap
                                                    vp1 = esn < pxl ? 1 : esn < pxl + pfm ? 1 - ((esn - pxl) / pfm) : 0;

                                                    break;
                                            }

                                            //set to zero once the cap has been reached
                                            if (nodDmp != null && nodDmp.ContainsKey("eps")) { if (vp1 == 0) { nodDmp["eps"][0] = double.PositiveInfinity; }
                                                // The +∞ latch keeps vp1 at 0 once reached.
                                                if (double.IsInfinity(nodDmp["eps"][0])) { vp1 = 0; } 
                                            }

                                            //apply cap
                                            pRma *= vp1;
                                        }

                                        // ψ is blended toward φ by psiFct and capped at φ.
                                        yld.Par["ψ"] = Math.Min(yld.Par["φ"], pRma + psiFct * (yld.Par["φ"] - pRma));
                                    }

                                    //apply effective MC
                                    yld.GetCeffMC(prbSts, sI1, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min, NA"] * utscFct);
                                }
                            }
                            else { if (transform) { yld.GetDynamicMC(0.01, 3); } }

                            #endregion

                            #region Compression cap

                            // The Bolton cap stores kᶜ and φᶜ, or, in elastoplastic
                            // effective-stress phases, moves the stored I1 and J2 onto the cap.
                            if (useCmp)
                            {
                                //compression cap
                                pxc = (double)nodPar["kᶜ"] * utscFct;

                                //compression cap meridian angle
                                pca = (double)nodPar["φᶜ"];

                                if (!double.IsInfinity(pxc) && pxc > -pLmt)
                                {
                                    // The coefficients −1, −sin φᶜ and −pxc·sin φᶜ are passed. pMx
                                    // is the returned I1 itself, not a mean.
                                    if (EST && pff)
                                    {
                                        //store effective compression
                                        ap2 = Math.Sin(pca);

                                        //get intersection with cap
                                        pint = yld.GetBoltonxLine(yld.Par["φᶜᵛ"], yld.Par["cc"], yld.Par["Id"], yld.Par["Q"], yld.Par["R"], yld.Par["b"], yld.Par["sclFct"], redFct, -1, -ap2, -pxc * ap2);

                                        //limit apex pressure
                                        pMx = pint[0];

                                        //limit of reduction
                                        if (transform && !double.IsNaN(pMx) && sI1 < pMx)
                                        {
                                            //store invariants
                                            yld.Par["I1"] = pint[0];

                                            // With hardening, blk becomes E/(2(1 − ν − 2ν²)), and
                                            // the hardened pair is accepted only when its I1
                                            // exceeds I1i rather than sI1.
                                            yld.Par["J2"] = pint[1];

                                            //apply hardening
                                            if (useHrd)
                                            {
                                                //get modulus parameters
                                                switch ((EParSet)GetParameterValue(material, "ParSet", xyz, scaled))
                                                {

                                                    case EParSet.Poisson:

                                                        //get elastic parameters
                                                        ela = (double)GetParameterValue(material, "E", xyz, scaled);

                                                        nu = (double)GetParameterValue(material, "Nu", xyz, scaled);

                                                        break;

                                                    case EParSet.Shear:

                                                        //get bulk modulus
                                                        blk = (double)GetParameterValue(material, "K", xyz, scaled);

                                                        //get shear modulus
                                                        shr = (double)GetParameterValue(material, "G", xyz, scaled);

                                                        //calculate elastic modulus
                                                        ela = 9 * blk * shr / (3 * blk + shr);

                                                        //calculate Poisson ratio
                                                        nu = (3 * blk - 2 * shr) / 2 / (3 * blk + shr);

                                                        break;
                                                }

                                                //calculate oedometric modulus
                                                blk = ela / 2 / (1 - nu - 2 * nu * nu);

                                                //find hardened intersection
                                                pint = yld.GetBoltonxLine(yld.Par["φᶜᵛ"], yld.Par["cc"], yld.Par["Id"], yld.Par["Q"], yld.Par["R"], yld.Par["b"], yld.Par["sclFct"], redFct, -blk, -ap2 * blk - ap2 * phc, -ap2 * (pxc * blk - phc * sI1));

                                                //limit apex pressure
                                                pMx = pint[0];

                                                //inelastic compression
                                                if (!double.IsNaN(pMx) && I1i < pMx) { yld.Par["I1"] = pint[0]; yld.Par["J2"] = pint[1]; }
                                            }

                                            //recalculate frictional angle
                                            yld.Par["φ"] = Math.Asin((yld.Par["J2"] + yld.Par["σᵗ"]) / (yld.Par["I1"] - yld.Par["σᵗ"]));

                                            //update dynamic parameters
                                            yld.GetDynamicMC(0.01, 1);

                                            // φ has just been recomputed from the stored pair as
                                            // asin((J2 + σᵗ)/(I1 − σᵗ)), which with σᵗ = 0 is
                                            // asin(J2/I1). pMx is passed as I1 with "c min".
                                            yld.GetCeffMC(prbSts, pMx, sP, yld.Par["c"], yld.Par["φ"], yld.Par["ψ"], pff, transform, Par["c min"] * utscFct);
                                        }
                                    }
                                    else { yld.Par["kᶜ"] = pxc; yld.Par["φᶜ"] = pca; }

                                    //outside elastoplastic phases, add hardening modulus to tangent matrix
                                    if (useHrd && !pff)
                                    {
                                        //add modulus to tangent
                                        yld.Par["Hᶜ"] = phc;

                                        //add initial cap location, if not available then set to cap at origin
                                        yld.Par["kᶜ"] = sgg != null ? sgg[dofSts2[EFEDof.σp3]] : pxc;
                                    }
                                }
                            }

                            #endregion

                            #region Blow out, section G2_5_9_4_3_2_2 

                            // Bolton blow-out writes zero capacities, with a vertical meridian for
                            // Unbounded.
                            if (isBlw)
                            {
                                switch (blwOpt)
                                {

                                    case EEPBlowOut.Borrow: //Initial ductile compression

                                        //unrestricted compression capacity                    
                                        yld.Par["kᵇ"] = 0;

                                        break;

                                    case EEPBlowOut.Unbounded: //Initial brittle tension

                                        //unrestricted tension capacity
                                        yld.Par["kᵗ"] = 0; yld.Par["φᵗ"] = System.Math.PI / 2;

                                        break;
                                }
                            }

                            #endregion

                            break;

                        #endregion

                        #region MCC Yield

                        // Modified Cam Clay combines a reduced Mohr-Coulomb strength with a
                        // preconsolidation-based critical-state cone whose slope depends on
                        // dimensionality.
                        case "Modified Cam Clay":

                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // θ is cached in "θₒ" as for AUS, and the mean stress is damped only
                            // during transform with nodDmp.
                            if (transform) { nodPar["θₒ"] = tht = nodPar.ContainsKey("θ") ? (double)nodPar["θ"] : nodDmp != null ? Damp(tht, nodDmp["θ"]) : tht; 
                                if (nodDmp != null) { sP = Damp(sP, nodDmp["p"]); }
                            }
                            else { tht = nodPar.ContainsKey("θₒ") ? (double)nodPar["θₒ"] : tht; }

                            //get safety factors
                            pfc = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["c"]; pft = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["Phi"];


                            #region Parameters

                            //retrieve yield parameters
                            pRmx = (double)nodPar["c"] * utscFct;

                            // φ is used in radians by Math.Tan. Cc and Cr are stored next in ap1
                            // and ap2.
                            pRmp = (double)nodPar["φ"];

                            ap1 = (double)nodPar["Cc"]; ap2 = (double)nodPar["Cr"];

                            //update for safety factor
                            pRmx *= redFct / pfc;

                            // φ is reduced through tan and pft and floored at "φ min", so ap3, ap4
                            // and ap5 never come from a smaller angle.
                            pRmp = System.Math.Max(Par["φ min"], Math.Atan((redFct * Math.Tan(pRmp)) / pft)); 

                            //for safety analysis
                            ap3 = System.Math.Sin(pRmp); ap4 = System.Math.Cos(pRmp); double ap5 = System.Math.Tan(pRmp);

                            yld.Par["c"] = System.Math.Max(pRmx, Par["c min"] * utscFct);

                            yld.Par["φ"] = pRmp;

                            // The attraction is c/tan φ. Example: c = 5 and φ = 30° give 8.66. The
                            // unnamed pTmp just below uses the reduced but unfloored pRmx instead.
                            yld.Par["a"] = Math.Abs(ap5) > 1E-16 ? yld.Par["c"] / ap5 : 0;

                            //attraction
                            pTmp = (Math.Abs(ap5) > 1E-16 ? pRmx / ap5 : 0);

                            //shifted mean stress
                            double pSh = -sP + pTmp;

                            //current preconsolidation pressure
                            double pcc = sgg != null && dofSts2.ContainsKey(EFEDof.pc) ? sgg[dofSts2[EFEDof.pc]] : 0;

                            //shifted initial mean stress
                            pIni = Math.Max(0, -pIni + pTmp);

                            //initial preconsolidation pressure
                            double pci = Math.Max(0, sig_i != null && dofSts2.ContainsKey(EFEDof.pc) ? sig_i[dofSts2[EFEDof.pc]] : 0);

                            //overconsolidation power law
                            double ocr = Math.Pow(0.5 * pci / Math.Max(pIni, Par["p min"]), 1 - ap2 / ap1);

                            // ocr = (0.5·pci / max(pIni, "p min"))^(1 − Cr/Cc), where pIni is the
                            // attraction-shifted initial pressure floored at 0. Example: pci =
                            // 200, pIni = 50 and Cr/Cc = 0.2 give 2^0.8 ≈ 1.741, and pcs = 87.1.
                            double pcs = pIni * ocr;

                            switch (prbSts)
                            {

                                case EDimensionality.FPS:
                                case EDimensionality.TPS:

                                    // Plane problems use M = 3·sin φ/√(3 + sin²φ). Example: sin φ
                                    // = 0.5 gives 1.5/1.803 ≈ 0.832.
                                    dpM = 3 * ap3 / Math.Sqrt(3 + ap3 * ap3);

                                    break;

                                case EDimensionality.Axi:

                                    // Axisymmetric problems use the Lode angle: M = 3·sin
                                    // φ/(√3·cos θ + sin φ·sin θ). Example: θ = 0 and sin φ = 0.5
                                    // give 0.866.
                                    dpM = 3 * ap3 / (Math.Sqrt(3) * Math.Cos(tht) + ap3 * Math.Sin(tht));

                                    break;
                            }

                            // N is 0 under EST and psiFct·M otherwise.
                            dpN = EST ? 0 : psiFct * dpM;

                            // Example: M = 0.832 and pcs = 87.1 give kCs ≈ 72.4. All three cone
                            // constants are floored at 0.
                            double kSh = Math.Max(0, dpM * pSh); double kIni = Math.Max(0, dpM * pIni); double kCs = Math.Max(0, dpM * pcs);

                            //Material Stability Parameters
                            obj = GetParameterValue(material, "UseCSL", null); bool UseCSL = obj != null ? (EYesNo)obj == EYesNo.Yes : false;

                            #endregion

                            // Phases not listed here store neither M nor k.
                            switch (anlPhs)
                            {

                                #region Association Phase

                                case EAnalysisPhase.Characteristic:
                                case EAnalysisPhase.Deformation:
                                case EAnalysisPhase.Elastic:
                                case EAnalysisPhase.ShiftEP:
                                case EAnalysisPhase.Safety:
                                case EAnalysisPhase.DeformationEP:

                                    // Under EST with pff, plane problems get a dilation-free cone
                                    // (M = 0) whose constant is kCs, or the smaller of kIni and
                                    // kCs when UseCSL is set; axisymmetric problems go through
                                    // GetCeffMC with ocr. Otherwise M is dpM for axisymmetric
                                    // problems or 3·dpM/√(9 + dpM²) for plane ones (0.832 gives
                                    // 0.802), and k = M·pTmp.
                                    if (EST && pff)
                                    {
                                        switch (prbSts)
                                        {

                                            case EDimensionality.FPS:
                                            case EDimensionality.TPS:

                                                //no dilation
                                                yld.Par["M"] = 0;

                                                //CV boundary
                                                yld.Par["k"] = UseCSL ? Math.Min(kIni, kCs) : kCs;

                                                //set to be associated
                                                yld.Par["DP"] = 1;
                                                
                                                break;

                                            // GetCeffMC receives I1i, zero dilation, "c min" and
                                            // ocr as an extra argument.
                                            case EDimensionality.Axi:

                                                //apply effective MC
                                                yld.GetCeffMC(prbSts, I1i, sP, pRmx, pRmp, 0, pff, transform, Par["c min"] * utscFct, ocr);
                                                
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        //dilation slope for associated RB flow correct
                                        yld.Par["M"] = prbSts == EDimensionality.Axi ? dpM : 3 * dpM / Math.Sqrt(9 + dpM * dpM);

                                        //slope of CV boundary surface
                                        yld.Par["k"] = yld.Par["M"] * pTmp;

                                        //set to be associated
                                        yld.Par["DP"] = 1;
                                    }

                                    break;

                                #endregion

                                #region Rigid plastic

                                // The rigid-plastic phase stores only M and the "Rigid" flag.
                                case EAnalysisPhase.EffectiveStressParameter:

                                    //set M for rigid plastic
                                    yld.Par["M"] = dpM;

                                    yld.Par["Rigid"] = 1;

                                    break;

                                #endregion

                                #region Flow Correct

                                // k is written only when UseCSL is set, or when the current
                                // preconsolidation pcc exceeds 1.01·pci + "pc min" without EST.
                                // Example: pci = 200 and "pc min" = 1 need pcc above 203. Then k =
                                // kSh + sP·N.
                                case EAnalysisPhase.RBFlowCorrectorMesh:
                                case EAnalysisPhase.RBFlowCorrectorField:
                                case EAnalysisPhase.EffectiveStressScaling:
                                case EAnalysisPhase.RBFlowCorrectorSpace:
                                case EAnalysisPhase.LimitUpper:
                                case EAnalysisPhase.LimitLower:

                                    //update M, N
                                    yld.Par["M"] = dpM; yld.Par["N"] = dpN;

                                    //critical state line or overconsolidated state
                                    if (UseCSL || (pcc > 1.01 * pci + Par["pc min"] && !EST)) { yld.Par["k"] = kSh + sP * dpN; }

                                    break;

                                #endregion

                            }

                            #region Tension cutoff

                            // The tension cutoff follows Mohr-Coulomb, using the reduced φ and c.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian angle
                                pta = (double)nodPar["φᵗ"];

                                // pLmt becomes the reduced apex c·cos φ / sin φ when sin φ > 0.01.
                                if (ap3 > .01) { pLmt = pRmx * ap4 / ap3; } //sin 1 degree

                                // The meridian angle must exceed the reduced φ held in pRmp.
                                if (!double.IsInfinity(ptc) && ptc < pLmt && pta > pRmp)
                                {
                                    if (EST && pff)
                                    {
                                        // ap1 held Cc, which has already gone into ocr, so reusing
                                        // it for sin φᵗ here leaves ocr unchanged.
                                        ap1 = System.Math.Sin(pta);
                                        
                                        //get limit apex pressure
                                        pMn = yld.GetI1_MCxCap(pRmx * ap4, ap3, ptc, -ap1);

                                        //limit of reduction
                                        if (I1i > pMn)
                                        {
                                            // Unlike Mohr-Coulomb, this cohesion increase does not
                                            // require transform.
                                            yld.Par["c"] = System.Math.Max(yld.Par["c"], pRmx * ap4 - pMn * ap3);
                                        }
                                    }
                                    else { yld.Par["kᵗ"] = ptc; yld.Par["φᵗ"] = pta; }
                                }
                            }
                            #endregion

                            //lower limit on k
                            if (yld.Par.ContainsKey("k") & transform)
                            {  yld.Par["k"] = System.Math.Max(Par["c min"] * utscFct, yld.Par["k"]); }         

                            // k is floored only when it exists and transform is set. Phases that
                            // wrote no k are skipped by the ContainsKey test.
                            break;

                        #endregion

                        #region HMC Yield

                        // HMC mixes a Lode-dependent Mohr-Coulomb cone with a flow-corrector
                        // modulus n*. The mean stress and Lode angle are cached in nodPar during
                        // transform and reused afterwards.
                        case "HMC":

                            #region Compute Plasticity Parameters

                            if (sgg != null) { Stress.GetStressInvariants(sgg, prbSts, ref sI1, ref sJ2, ref sP, ref sQ, ref tht, ref sig1, ref sig2, ref sig3); }

                            // Transform takes θ and p from nodPar "θ" and "p" when present, else
                            // from their damped values, and stores them under "θₒ" and "pₒ".
                            if (transform)
                            {
                                //reset effective stress parameters
                                nodPar["θₒ"] = tht = nodPar.ContainsKey("θ") ? (double)nodPar["θ"] : nodDmp != null ? Damp(tht, nodDmp["θ"]) : tht;

                                nodPar["pₒ"] = sP = nodPar.ContainsKey("p") ? (double)nodPar["p"] : nodDmp != null ? Damp(sP, nodDmp["p"]) : sP;
                            }

                            else
                            {
                                //reset effective stress parameters
                                tht = nodPar.ContainsKey("θₒ") ? (double)nodPar["θₒ"] : tht;

                                // Non-transform calls reuse the cached p when it exists, so pNg
                                // below follows the value stored during transform.
                                sP = nodPar.ContainsKey("pₒ") ? (double)nodPar["pₒ"] : sP;
                            }

                            //negative mean stress
                            double pNg = -sP;

                            //get safety factors
                            pfc = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["c"]; pft = ((SafTable)Tables.SafFct)[EDAType.Constant][gmat]["Phi"];

                            //retrieve yield parameters
                            pRmx = (double)nodPar["c"] * utscFct;

                            // A strain-based dilation cap follows, limited to Safety, Quick and
                            // Dynamics analyses with strain present, with the same ramps and +∞
                            // latch as Mohr-Coulomb.
                            pRmp = (double)nodPar["φ"];

                            //apply dilation cap parameters
                            obj = GetParameterValue(material, "UseDilationCap", null);

                            //after dilation cap
                            if (anlTyp == EAnalysisType.Safety || anlTyp == EAnalysisType.Quick || anlTyp == EAnalysisType.Dynamics)
                            {
                                //from strains
                                if (eps != null)
                                {
                                    //according to dilation cap type
                                    switch ((EDilationCap)obj)
                                    {

                                        // Volumetric strain against εvmax with the 0.001 ramp.
                                        case EDilationCap.Volumetric:

                                            //access to cap parameters
                                            pxl = (double)nodPar["εvmax"];

                                            //calculate volumetric strain
                                            evl = eps[dofSts[EFEDof.ε11]] + eps[dofSts[EFEDof.ε22]] + (dofSts.ContainsKey(EFEDof.ε33) ? eps[dofSts[EFEDof.ε33]] : 0);

                                            //calculate cap
                                            vp1 = evl < pxl ? 1 : evl < pxl + pfm ? 1 - ((evl - pxl) / pfm) : 0;                                            

                                            break;

                                        // Norm of the Stress.I1 output against εsmax with the same
                                        // ramp.
                                        case EDilationCap.Distortional:

                                            //access to cap parameters
                                            pxl = (double)nodPar["εsmax"];

                                            //calculate invariants
                                            Telmeza.Fem.Stress.I1(eps, ref epc, prbSts, false);

                                            //updated strains
                                            esn = Numeric.Vec.Norm(epc);

                                            //calculate cap, this fully suppresses dilation after reaching dilation cap
                                            vp1 =  esn < pxl ? 1 : esn < pxl + pfm ? 1 - ((esn - pxl) / pfm) : 0;

                                            break;
                                    }

                                    //set to zero once the cap has been reached
                                    if (nodDmp != null && nodDmp.ContainsKey("eps")) { if(vp1 == 0){nodDmp["eps"][0] = double.PositiveInfinity;}
                                        // Once latched, vp1 stays 0 on later calls.
                                        if (double.IsInfinity(nodDmp["eps"][0])) { vp1 = 0; }
                                    }
                                }
                            }
                            
                            //get mobillized dilation angle
                            pRma = EST && pff ? 0 : (double)nodPar["ψ"] * vp1; pRma += (EST ? 0 : psiFct) * (pRmp - pRma);

                            // ψ was mobilised just above from the unreduced ψ·vp1 and blended
                            // toward the unreduced φ, or set to 0 under EST with pff. Only now are
                            // c, φ and ψ reduced, in that order.
                            pRmx *= redFct / pfc;

                            // φ is floored at "φ min"; ψ on the next step has no floor.
                            pRmp = System.Math.Max(Par["φ min"], Math.Atan((redFct * Math.Tan(pRmp)) / pft)); 
                            
                            pRma = Math.Atan((redFct * Math.Tan(pRma)) / pft); 

                            yld.Par["φ"] = pRmp;

                            // Cohesion in Par is floored at "c min", while pRmx keeps the
                            // unfloored value used by the apex formulas.
                            yld.Par["c"] = System.Math.Max(pRmx, Par["c min"] * utscFct);

                            //for safety analysis
                            ap3 = System.Math.Sin(pRmp); ap4 = System.Math.Cos(pRmp); ap1 = Math.Sin(pRma);

                            #endregion

                            // Phases not listed store only φ and c for HMC.
                            switch (anlPhs)
                            {

                                #region Association Phase

                                // These phases use plain Mohr-Coulomb, with "MC" set as a flag.
                                // Under EST with pff, ψ is 0 and GetCeffMC receives the initial
                                // invariants.
                                case EAnalysisPhase.Characteristic:
                                case EAnalysisPhase.Deformation:
                                case EAnalysisPhase.Elastic:
                                case EAnalysisPhase.ShiftEP:
                                case EAnalysisPhase.Safety:
                                case EAnalysisPhase.DeformationEP:

                                    //factor for σZ = .5*(σX + σY) in plane stress, only use for non-total strain
                                    if (!pff || prbSts == EDimensionality.Axi) { yld.Par["SigZZ"] = 1; }

                                    //Use traditional Mohr-Coulomb for effective stresses
                                    if (EST && pff)
                                    {
                                        //plastic dilation after transformation of effective stresses
                                        yld.Par["ψ"] = 0;

                                        //handle effective stresses
                                        yld.GetCeffMC(prbSts, I1i, pIni, pRmx, pRmp, 0, pff, transform, Par["c min"] * utscFct);
                                    }

                                    //MC version
                                    yld.Par["MC"] = 1;

                                    break;

                                #endregion

                                #region Flow Correct

                                // The flow-corrector phases build Lode-dependent slopes for
                                // friction and dilation and combine them into n* and the product
                                // n*·p.
                                case EAnalysisPhase.RBFlowCorrectorMesh:
                                case EAnalysisPhase.RBFlowCorrectorField:
                                case EAnalysisPhase.EffectiveStressParameter:
                                case EAnalysisPhase.EffectiveStressScaling:
                                case EAnalysisPhase.RBFlowCorrectorSpace:
                                case EAnalysisPhase.LimitUpper:
                                case EAnalysisPhase.LimitLower:

                                    double hSt = Math.Sin(tht);

                                    double hCt = Math.Cos(tht);

                                    // hM = 3·sin φ/(√3·cos θ + sin θ·sin φ). Example: φ = 30° and
                                    // θ = 0 give 0.866.
                                    double hM = 3 * ap3 / (Math.Sqrt(3) * hCt + hSt * ap3);

                                    // hN uses the same form with ψ in place of φ.
                                    double hN = 3 * ap1 / (Math.Sqrt(3) * hCt + hSt * ap1);

                                    // hNs is the stress's ns component, or 0 without stress.
                                    double hNs = sgg != null ? sgg[dofSts2[EFEDof.ns]] : 0;

                                    //handle non-associated RB flow correct
                                    EHMCFlowRule FMH = (EHMCFlowRule)GetParameterValue(material, "HMCFlowRule", xyz, scaled);

                                    // n* is hN for the Cvasnickza rule or under EST. Otherwise it
                                    // is −(hM − hN − hNs). Example: hM = 0.866, hN = 0.5 and hNs =
                                    // 0 give −0.366.
                                    if (FMH == EHMCFlowRule.Cvasnickza || EST)
                                    { yld.Par["n*"] = hN; }
                                    
                                    //transformed HMC module could be negative
                                    else { yld.Par["n*"] = -(hM - hN - hNs); }
                                    
                                    //guard against tensile apex
                                    pTmp = pRmx * ap4 / Math.Max(1E-16, ap3); pNg = Math.Max(pNg, - pTmp); yld.Par["μ factor"] = Math.Max(0.001, pNg + pTmp);

                                    // Just above, pNg (−p) is kept no lower than minus the apex
                                    // c·cos φ / sin φ, and "μ factor" = max(0.001, pNg + apex).
                                    // Example: c = 10, φ = 30° and pNg = 5 give an apex of 17.32
                                    // and a factor of 22.32. kᵇ is that apex, with cohesion raised
                                    // by 1E-6.
                                    yld.Par["kᵇ"] = (pRmx + 1E-6) * ap4 / ap3;                                   

                                    // GetCeffMC receives the current sI1 and the cached or damped
                                    // sP with the reduced c, φ and ψ.
                                    yld.GetCeffMC(prbSts, sI1, sP, pRmx, pRmp, pRma, pff, transform, Par["c min, NA"] * utscFct);

                                    // With nodDmp, n* and the c left by GetCeffMC are damped
                                    // against their node histories before the product below.
                                    if (nodDmp != null){ yld.Par["n*"] = Damp(yld.Par["n*"], nodDmp["n*"]); yld.Par["c"] = Damp(yld.Par["c"], nodDmp["c"]);  }
                                    
                                    // The product uses the clamped pNg. Example: n* = −0.366 and
                                    // pNg = 5 give −1.83.
                                    yld.Par["n*p*"] = yld.Par["n*"] * pNg;

                                    break;

                                #endregion

                            }

                            #region Tension cutoff

                            // The tension cutoff follows Mohr-Coulomb, with ap1 reused for sin φᵗ.
                            if (useTns)
                            {
                                //tensile cutoff with minimum
                                ptc = System.Math.Max((double)nodPar["kᵗ"] * utscFct, Par["kt min"]);

                                //tensile meridian angle
                                pta = (double)nodPar["φᵗ"];

                                // pLmt is the reduced apex when sin φ > 0.01.
                                if (ap3 > .01) { pLmt = pRmx * ap4 / ap3; } //sin 1 degree

                                // The meridian angle must exceed the reduced φ.
                                if (!double.IsInfinity(ptc) && ptc < pLmt && pta > pRmp)
                                {
                                    if (EST && pff)
                                    {
                                        //limit of reduction
                                        ap1 = Math.Sin(pta); pMn = yld.GetI1_MCxCap(pRmx * ap4, ap3, ptc, -ap1);

                                        // Cohesion is raised only with transform set and I1i
                                        // beyond pMn.
                                        if (transform && I1i > pMn) { yld.Par["c"] = System.Math.Max(yld.Par["c"], pRmx * ap4 - pMn * ap3); }
                                    }

                                    else { yld.Par["kᵗ"] = ptc; yld.Par["φᵗ"] = pta; }
                                }
                            }

                            #endregion

                            break;

                        #endregion

                        #region Fluid

                        // A fluid gets a water shear strength in stress units and no friction or
                        // dilation.
                        case "Fluid":

                            //water shear strength
                            yld.Par["c"] = Par["c water"] * utscFct;

                            // φ and ψ are both 0.
                            yld.Par["φ"] = 0;

                            // In elastoplastic phases without EST, the case exits before SigZZ is
                            // set.
                            yld.Par["ψ"] = 0;

                            //in elastoplastic phases without effective stress, bypass stress parameters
                            if ((anlPhs == EAnalysisPhase.ShiftEP || anlPhs == EAnalysisPhase.Safety || anlPhs == EAnalysisPhase.DeformationEP) && !EST) { break; }

                            //add guard for nonsymmetric stresses
                            else { yld.Par["SigZZ"] = 1; }

                            break;
                            #endregion

                        #region Plate Yield

                        // Plates store moment and axial capacities m0 and n0, converted to
                        // unscaled units when scaled is false.
                        case "Plate":

                            #region Retrieve Parameters

                            // ParSet is read without a position, as a material-wide choice.
                            switch ((EParSet)GetParameterValue(material, "ParSet", null))
                            {

                                case EParSet.Poisson:

                                    // Example: m0 = 50 with redFct = 0.8 and scaled input gives
                                    // 40.
                                    yld.Par["m0"] = redFct * (double)nodPar["m0"] / (scaled ? 1 : SclFct["Moment"]);

                                    yld.Par["n0"] = redFct * (double)nodPar["n0"] / (scaled ? 1 : SclFct["Force"]);

                                    break;

                                // Section area and modulus are converted with Length and Length²
                                // when unscaled. m0 = redFct·S·σ0·0.001 and n0 = redFct·A·σ0·0.1;
                                // S = 2, A = 0.5 and σ0 = 100 give 0.2 and 5.
                                case EParSet.Shear:

                                    double plA = (double)nodPar["A"] / (scaled ? 1 : SclFct["Length"]); double plS = (double)nodPar["S"] / (scaled ? 1 : SclFct["Length"] * SclFct["Length"]);

                                    double plSg = (double)nodPar["σ0"] * utscFct;

                                    yld.Par["m0"] = redFct * plS * plSg * 0.001;

                                    yld.Par["n0"] = redFct * plA * plSg * 0.1;

                                    break;
                            }

                            // YieldOption comes from the element's own material, cast through int
                            // and stored as a double.
                            yld.Par["type"] = (double)(int)GetParameterValue((nod.Elt as G2FElement).Mat, "YieldOption", null);

                            #endregion

                            break;

                        #endregion

                        #region Simple foundation type

                        // Pile elements get a new material-less yield. Other element types keep
                        // the original yld with no parameters.
                        case "Pile":

                            switch (nod.Elt.Typ)
                            {

                                //shaft yield property
                                case EFEType.FPile:

                                    // Shaft springs store axial FA and lateral FL capacities, both
                                    // multiplied by redFct.
                                    yld = new Yield(mat: null, typ: "SpringShaft");

                                    yld.Par["FA"] = (double)nodPar["FA"] * redFct;

                                    yld.Par["FL"] = (double)nodPar["FL"] * redFct;

                                    break;

                                //base yield property
                                case EFEType.Tip:

                                    // Base springs store FB multiplied by redFct.
                                    yld = new Yield(mat: null, typ: "SpringBase");

                                    yld.Par["FB"] = (double)nodPar["FB"] * redFct;

                                    break;
                            }

                            break;

                        #endregion

                        #region Nail

                        // Only shaft elements get a spring yield; any other element keeps the
                        // empty material yld.
                        case "Nail":

                            switch (nod.Elt.Typ)
                            {


                                //shaft yield property
                                case EFEType.FPile:

                                    yld = new Yield(mat: null, typ: "SpringShaft");

                                    yld.Par["FA"] = (double)nodPar["FA"] * redFct;

                                    yld.Par["FL"] = (double)nodPar["FL"] * redFct;

                                    break;
                            }

                            break;

                        #endregion

                        #region Geogrid

                        //General yield parameter mapping
                        case "Geogrid":

                            // Geogrids store a small negative compression limit n0− from "c min"
                            // and a reduced tensile capacity n0+.
                            switch ((EParSet)GetParameterValue(material, "ParSet", null))
                            {

                                // n0− = −"c min"·SclFct["Force"]/SclFct["Stress"] for scaled
                                // input, or −"c min"/SclFct["Stress"] otherwise.
                                case EParSet.Poisson: yld.Par["n0-"] = - Par["c min"] * (scaled ? SclFct["Force"] / SclFct["Stress"] : 1 / SclFct["Stress"]); 
                                    
                                    // n0+ = redFct·n0, divided by SclFct["Force"] when unscaled.
                                    yld.Par["n0+"] = redFct * (double)nodPar["n0"] / (scaled ? 1 : SclFct["Force"]); break;

                                // Area times tensile strength gives the capacity.
                                case EParSet.Shear:

                                    //sectional area
                                    ap2 = (double)nodPar["A"] / (scaled ? 1 : SclFct["Length"]);

                                    //tensile strength
                                    ap1 = (double)nodPar["σ0"] * utscFct;

                                    yld.Par["n0-"] = - Par["c min"] * (scaled ? SclFct["Force"] / SclFct["Stress"] : 1 / SclFct["Stress"]);
                                    
                                    // Example: A = 0.5, σ0 = 100 and redFct = 1 give 0.5·100·0.1 =
                                    // 5.
                                    yld.Par["n0+"] = redFct * ap2 * ap1 * 0.1; break;
                            }

                            break;

                        #endregion

                        #region Connector

                        // Connectors store one axial capacity n0.
                        case "Connector":

                            switch ((EParSet)GetParameterValue(material, "ParSet", null))
                            {

                                case EParSet.Poisson:

                                    // Example: n0 = 20 and redFct = 0.5 give 10 for scaled input.
                                    yld.Par["n0"] = redFct * (double)nodPar["n0"] / (scaled ? 1 : SclFct["Force"]); break;

                                case EParSet.Shear:

                                    //sectional area
                                    ap2 = (double)nodPar["A"] / (scaled ? 1 : SclFct["Length"]);

                                    //tensile strength
                                    ap1 = (double)nodPar["σ0"] * utscFct;

                                    // The same area-strength product as the geogrid.
                                    yld.Par["n0"] = redFct * ap2 * ap1 * 0.1; break;
                            }

                            break;

                        #endregion

                        #region Hinge

                        // Hinges store only a reduced moment capacity m0, divided by
                        // SclFct["Moment"] when unscaled.
                        case "Hinge":

                            yld.Par["m0"] = redFct * (double)nodPar["m0"] / (scaled ? 1 : SclFct["Moment"]);

                            break;

                        #endregion
                    }

                    //store yield
                    yldSet.Add(yld);

                    break;
            }

            //add fluid material if value contains suction
            if (dofSts2.ContainsKey(EFEDof.p) && EST && !pff)
            {

                //create effective potential based
                yld = new Yield(mat: null, typ: "EPWP");

                //store yield
                yldSet.Add(yld);

                //get option to use absolute zero pressure 
                obj = GetParameterValue(material, "UseCavitationCutOff", null); if ((obj != null ? (EYesNo)obj == EYesNo.Yes : false) & EST)
                {

                    //correct for cavitation limit
                    rmx = yld.Par["pᵗ"] = (double)nodPar["pᵗ"] - pCut;
                }
            }

            // Just above, the "EPWP" yield is appended only when dofSts2 has a p DOF, EST holds
            // and pff is false, so Gravity can also receive it after "Free". With
            // UseCavitationCutOff Yes, its pᵗ becomes nodPar "pᵗ" minus the cavitation limit pCut.
            // Example: 100 and 20 give 80.
            return yldSet;
        }
    }
}
