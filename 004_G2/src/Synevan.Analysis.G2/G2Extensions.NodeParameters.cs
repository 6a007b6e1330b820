/*
 * Turns a material's stored parameters into the node's parameter dictionary, under short keys such
 * as "c", "φ", "su" or "FA". SetYieldPara chooses the keys from the material model name. It reads
 * each value through GetParameterValue at the node's coordinates, converts angles with
 * Const.DGTORD, and passes strength values through Reduce with the factor RF from the node's
 * element. Option flags are read first and decide which extra keys are added, such as flow rule,
 * tension cut-off and compression cap. SetHeadPara handles only the cavitation cut-off for
 * hydraulic head. Both methods write into the dictionary they receive and return that same
 * instance.
 */
using System;
using System.Collections.Generic;
using Synevan.Numeric;

namespace Synevan.Analysis.G2
{
    public static partial class G2Extensions
    {
        //To set the facet material parameters
        /// <param name="material">pointer to the facet material of the analysis facet</param>
        /// <param name="fem">G2FEM type of the analysis</param>
        /// <param name="nod">G2FENode type of the analysis facet node</param>
        /// <param name="nodPar">current dictionary of parameters(Will be continously updated in the process of material definition)</param>
        /// <param name="anlTyp">EAnalysisType of the analysis</param>
        /// <param name="Info">SynevanParameters type pointer of the analysis node </param>
        public static Dictionary<string, object> SetYieldPara(this Synevan.Data.Material material, G2FEM fem, G2FENode nod, Dictionary<string, object> nodPar, Synevan.Data.EAnalysisType anlTyp,
                Synevan.Parameters.SynevanParameters Info, Dictionary<object, double> Par, bool scaled = true)
        {
            // The node coordinates must already be stored under "X" as a double[], because the
            // unboxing cast throws otherwise. X is passed to the numeric lookups, while most
            // option flags are fetched with null coordinates and scaled set to true, whatever the
            // caller's scaled flag is.
            double[] X = (double[])nodPar["X"];

            //-- Set material and element parameters

            string matName = material.MaterialTypeName.Name;

            // Dof holds this material's displacement-type degrees of freedom. It is used only
            // after the model switch, where a Pressure entry turns on the cavitation cut-off
            // check.
            var Dof = Telmeza.Fem.FENode.MatDof[material][Synevan.Data.EFEDofType.Displacement];
            // For Pile and Nail rod elements, the element code decides which DOF type is used to
            // find the coupled element whose size scales the strengths.
            var fecode = fem.Info.ElementCode;

            // The parameter is fetched once for the null test and again for the cast. A stored
            // value must be a boxed EFlowRule, because the unboxing cast to that enum throws for
            // any other type.
            int FlowRule = GetParameterValue(material, "FlowRule", null, true) != null ? (int)(Synevan.Data.EFlowRule)GetParameterValue(material, "FlowRule", null, true) : 1; //default 1 - associated flow

            var inter = nod.Elt as G2FElement;
            // RF is computed once and handed to every Reduce call below. Values stored without
            // Reduce are not affected by it, such as tension cut-off, cap, fissure and structural
            // strengths.
            double RF = G2FElementStatic.InterfaceRFactor(inter); //for interface element, manipulate the input material parameters

            var intsr = Info.GetValue("InterfaceSROption");
            // interfacesr is applied only to the angles of Mohr-Coulomb, GSK, Bolton, Modified Cam
            // Clay and HMC. Every other reduced value uses EInterfaceSR.Strength, including the
            // Hoek-Brown ψ.
            int interfacesr = intsr != null ? (int)(Synevan.Data.EInterfaceSR)intsr : (int)Synevan.Data.EInterfaceSR.Strength; //default STRENGTH reduction

            // Only FlowRule 2 sets use_flow here. The GSK and Bolton cases can still turn it on
            // later from their own flow-rule options.
            bool use_flow = FlowRule == 2;
            bool use_cutoff = false;
            bool use_cap = false;

            // A missing UseTensionCutOff is replaced by EYesNo.No, so the enum cast that follows
            // always has a value.
            var _usecutoff = GetParameterValue(material, "UseTensionCutOff", null, true) != null ? GetParameterValue(material, "UseTensionCutOff", null, true) : Synevan.Data.EYesNo.No;
            use_cutoff = (Synevan.Data.EYesNo)_usecutoff == Synevan.Data.EYesNo.Yes; //default NO

            // Unlike the tension cut-off, no default is substituted here: use_cap simply stays
            // false when the parameter is missing.
            var _useTcap = GetParameterValue(material, "UseCompressionCap", null, true);
            if (_useTcap != null)
            {
                use_cap = (Synevan.Data.EYesNo)_useTcap == Synevan.Data.EYesNo.Yes; //default NO
                if (use_cap)
                {
                    // When the cap is on, UseHardening must exist, because the unboxing cast of a
                    // null result throws. With hardening, Hc is stored before the model switch,
                    // whatever the material name.
                    var _usehardening = GetParameterValue(material, "UseHardening", null, true);
                    if ((Synevan.Data.EYesNo)_usehardening == Synevan.Data.EYesNo.Yes) nodPar["Hc"] = (double)GetParameterValue(material, "Hc", X, scaled);
                }
            }
            // The switch key is the material type's Name string. A name that matches no case adds
            // no model keys, leaving only Hc and the cavitation cut-off, which are handled outside
            // the switch.
            switch (matName)
            {
                case "Mohr-Coulomb":
                    // Cohesion is reduced with the Strength option, while φ and ψ follow
                    // interfacesr. The angle is multiplied by Const.DGTORD before Reduce, so
                    // Reduce receives the converted angle.
                    nodPar["c"] = Reduce((double)GetParameterValue(material, "c", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["φ"] = Reduce((double)GetParameterValue(material, "Phi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    if (use_flow)
                    {
                        nodPar["ψ"] = Reduce((double)GetParameterValue(material, "Psi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                        // UseDilationCap must be present whenever use_flow is set, because the
                        // unboxing cast throws on null. An enum value other than Volumetric or
                        // Deviatoric stores neither strain limit.
                        switch ((Synevan.Data.EDilationCap)GetParameterValue(material, "UseDilationCap", null, true))
                        {
                            case Synevan.Data.EDilationCap.Volumetric:
                                // Strain limits are divided by 100 before storage, so an input of
                                // 5 is stored as 0.05. The same scaling is used for εvmax and
                                // εsmax in every model.
                                nodPar["εvmax"] = (double)GetParameterValue(material, "EpsVMax", X, scaled) / 100;
                                break;
                            case Synevan.Data.EDilationCap.Deviatoric:
                                nodPar["εsmax"] = (double)GetParameterValue(material, "EpsSMax", X, scaled) / 100;
                                break;
                        }
                    }

                    // Tension cut-off and cap values are stored as read, with angles converted but
                    // without Reduce, so RF does not change them.
                    if (use_cutoff)
                    {
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["φᵗ"] = (double)GetParameterValue(material, "Phit", X, scaled) * Const.DGTORD;
                    }
                    if (use_cap)
                    {
                        nodPar["kᶜ"] = (double)GetParameterValue(material, "kc", X, scaled);
                        nodPar["φᶜ"] = (double)GetParameterValue(material, "Phic", X, scaled) * Const.DGTORD;
                    }
                    // Fissure planes are read only if UseFissures exists and is Yes. In that case
                    // UsePlaneOne and UsePlaneTwo must both be present, and each enabled plane
                    // gets its own φ, c, kᵗ and α keys tagged (F1) or (F2).
                    if (GetParameterValue(material, "UseFissures", null, true) != null && (Synevan.Data.EYesNo)GetParameterValue(material, "UseFissures", null, true) == Synevan.Data.EYesNo.Yes)
                    {
                        if ((Synevan.Data.EYesNo)GetParameterValue(material, "UsePlaneOne", null, true) == Synevan.Data.EYesNo.Yes)
                        {
                            nodPar["φ (F1)"] = (double)GetParameterValue(material, "PhiF1", X, scaled) * Const.DGTORD;
                            nodPar["c (F1)"] = (double)GetParameterValue(material, "cF1", X, scaled);
                            nodPar["kᵗ(F1)"] = (double)GetParameterValue(material, "ktF1", X, scaled);
                            nodPar["α (F1)"] = (double)GetParameterValue(material, "alphaF1", X, scaled) * Const.DGTORD;
                        }
                        if ((Synevan.Data.EYesNo)GetParameterValue(material, "UsePlaneTwo", null, true) == Synevan.Data.EYesNo.Yes)
                        {
                            nodPar["φ (F2)"] = (double)GetParameterValue(material, "PhiF2", X, scaled) * Const.DGTORD;
                            nodPar["c (F2)"] = (double)GetParameterValue(material, "cF2", X, scaled);
                            nodPar["kᵗ(F2)"] = (double)GetParameterValue(material, "ktF2", X, scaled);
                            nodPar["α (F2)"] = (double)GetParameterValue(material, "alphaF2", X, scaled) * Const.DGTORD;
                        }
                    }
                    break;
                case "Drucker-Prager":
                    // Drucker-Prager stores k and M, plus N under use_flow, all reduced with the
                    // Strength option. None of them is multiplied by Const.DGTORD.
                    nodPar["k"] = Reduce((double)GetParameterValue(material, "k", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["M"] = Reduce((double)GetParameterValue(material, "M", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);

                    if (use_flow)
                    {
                        nodPar["N"] = Reduce((double)GetParameterValue(material, "N", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                        switch ((Synevan.Data.EDilationCap)GetParameterValue(material, "UseDilationCap", null, true))
                        {
                            case Synevan.Data.EDilationCap.Volumetric:
                                nodPar["εvmax"] = (double)GetParameterValue(material, "EpsVMax", X, scaled) / 100;
                                break;
                            case Synevan.Data.EDilationCap.Deviatoric:
                                nodPar["εsmax"] = (double)GetParameterValue(material, "EpsSMax", X, scaled) / 100;
                                break;
                        }
                    }

                    if (use_cutoff)
                    {
                        // This model's cut-off and cap use Mᵗ and Mᶜ in place of the angle keys φᵗ
                        // and φᶜ.
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["Mᵗ"] = (double)GetParameterValue(material, "Mt", X, scaled);
                    }
                    if (use_cap)
                    {
                        nodPar["kᶜ"] = (double)GetParameterValue(material, "kc", X, scaled);
                        nodPar["Mᶜ"] = (double)GetParameterValue(material, "Mc", X, scaled);
                    }
                    break;
                case "Tresca":
                    // A missing TSOption falls back to Absolute. An option other than Absolute or
                    // Relative stores no strength keys but still reaches the tension cut-off.
                    var _TSOption = GetParameterValue(material, "TSOption", null, true) != null ? GetParameterValue(material, "TSOption", null, true) : Synevan.Data.ETSOption.Absolute;
                    Synevan.Data.ETSOption TSOption = _TSOption != null ? (Synevan.Data.ETSOption)_TSOption : Synevan.Data.ETSOption.Absolute; //default ABSOLUTE

                    switch (TSOption)
                    {
                        case Synevan.Data.ETSOption.Absolute:
                            var _useshearlimits = GetParameterValue(material, "UseShearLimits", null, true) != null ? GetParameterValue(material, "UseShearLimits", null, true) : Synevan.Data.EYesNo.No;
                            // Without shear limits the bounds are negative and positive infinity,
                            // still passed through Reduce, so sumin and sumax are always written
                            // for the Absolute option.
                            bool UseShearLimits = _useshearlimits != null ? (Synevan.Data.EYesNo)GetParameterValue(material, "UseShearLimits", null, true) == Synevan.Data.EYesNo.Yes : false; //default NO

                            nodPar["su"] = Reduce((double)GetParameterValue(material, "cu", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                            nodPar["sumin"] = Reduce(UseShearLimits ? (double)GetParameterValue(material, "cumin", X, scaled) : double.NegativeInfinity, RF, Synevan.Data.EInterfaceSR.Strength);
                            nodPar["sumax"] = Reduce(UseShearLimits ? (double)GetParameterValue(material, "cumax", X, scaled) : double.PositiveInfinity, RF, Synevan.Data.EInterfaceSR.Strength);
                            break;
                        case Synevan.Data.ETSOption.Relative:
                            // Relative stores the compression and extension strengths suc and sue
                            // instead of su.
                            nodPar["suc"] = Reduce((double)GetParameterValue(material, "suc", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                            nodPar["sue"] = Reduce((double)GetParameterValue(material, "sue", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                            break;
                    }
                    if (use_cutoff)
                    {
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["φᵗ"] = (double)GetParameterValue(material, "Phit", X, scaled) * Const.DGTORD;
                    }
                    break;
                case "AUS": //Asymmetric Undrained Strength
                    double sus = 0;
                    double rho = 1;
                    // The local sus holds the reduced compression strength suc for the ratio
                    // products below. It is not the "sus" key, which is written only under the
                    // TensionCutOff option.
                    nodPar["suc"] = sus = Reduce((double)GetParameterValue(material, "suc", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    // AUSOption must be present, because its unboxing cast throws on null.
                    Synevan.Data.EAUSOption AUSOption = (Synevan.Data.EAUSOption)GetParameterValue(material, "AUSOption", null, true);
                    // rho starts as the sue/suc ratio, so sue is rho times the reduced suc. Unless
                    // AUSOption is TensionCutOff, rho stays equal to t below, which makes a zero
                    // and su equal to suc.
                    rho = (double)GetParameterValue(material, "sueTosuc", X, scaled);
                    nodPar["sue"] = rho * sus;

                    if (AUSOption == Synevan.Data.EAUSOption.TensionCutOff)
                    {
                        var susT0suc = (double)GetParameterValue(material, "susTosuc", X, scaled);
                        var sus1 = susT0suc * sus;
                        nodPar["sus"] = sus1;
                        var XXX = (double)nodPar["sue"] + (double)nodPar["suc"];
                        // rho is replaced by a value derived from sue+suc and sus. Max(0, ...)
                        // keeps the square root real when sus exceeds half of sue+suc. Example:
                        // suc 100, sueTosuc 0.5 and susTosuc 0.5 give sue 50, sus 50 and a sum of
                        // 150, so sqrt(150·50)≈86.6 and rho≈(150−50−86.6)/50≈0.268.
                        rho = (XXX - (double)nodPar["sus"] - System.Math.Sqrt(XXX * (System.Math.Max(0, XXX - 2 * (double)nodPar["sus"])))) / (double)nodPar["sus"];
                    }

                    // t is the plain sue/suc ratio read back from the dictionary. Continuing the
                    // example, t is 0.5, a=4(0.268−0.5)/1.5/3≈−0.206 and su=100·1.5/1.268≈118.3.
                    var t = (double)nodPar["sue"] / (double)nodPar["suc"];
                    nodPar["ρ"] = rho;
                    nodPar["a"] = 4 * (rho - t) / (1 + t) / 3;
                    nodPar["su"] = (double)nodPar["suc"] * (1 + t) / (1 + rho);
                    if (use_cutoff)
                    {
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["φᵗ"] = (double)GetParameterValue(material, "Phit", X, scaled) * Const.DGTORD;
                    }
                    break;
                case "Hoek-Brown":
                    // σᶜᵢ and mᵢ are reduced with the Strength option, while GSI and D are stored
                    // unreduced.
                    nodPar["σᶜᵢ"] = Reduce((double)GetParameterValue(material, "SIGci", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["mᵢ"] = Reduce((double)GetParameterValue(material, "Mi", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["GSI"] = (double)GetParameterValue(material, "GSI", X, scaled);
                    nodPar["D"] = (double)GetParameterValue(material, "D", X, scaled);

                    if (use_flow)
                    {
                        // The Hoek-Brown ψ always uses the Strength option, not interfacesr. Its
                        // dilation cap flag is read as EYesNo rather than EDilationCap, and Yes
                        // stores σψ.
                        nodPar["ψ"] = Reduce((double)GetParameterValue(material, "Psi", X, scaled) * Const.DGTORD, RF, Synevan.Data.EInterfaceSR.Strength);
                        if ((Synevan.Data.EYesNo)GetParameterValue(material, "UseDilationCap", null, true) == Synevan.Data.EYesNo.Yes)
                        {
                            nodPar["σψ"] = (double)GetParameterValue(material, "SigPsi", X, scaled);
                        }
                    }
                    if (use_cap)
                    {
                        nodPar["kᶜ"] = (double)GetParameterValue(material, "kc", X, scaled);
                        nodPar["φᶜ"] = (double)GetParameterValue(material, "Phic", X, scaled) * Const.DGTORD;
                    }

                    break;
                case "GSK":
                    // A missing ParSetGSK falls back to Regular. The reads after this switch need
                    // φ0, φ2 and c2 to have been written by one of its two cases.
                    var _ParSetGSK = GetParameterValue(material, "ParSetGSK", null, true) != null ? GetParameterValue(material, "ParSetGSK", null, true) : Synevan.Data.EParSetGSK.Regular;
                    var ParSetGSK = _ParSetGSK != null ? (Synevan.Data.EParSetGSK)_ParSetGSK : Synevan.Data.EParSetGSK.Regular;

                    // Id is declared here in the switch's shared scope, which is why the Bolton
                    // case assigns it without a declaration.
                    double Id = 0;
                    switch (ParSetGSK)
                    {
                        case Synevan.Data.EParSetGSK.Regular:
                            // Regular values are stored in the input's units at this point. The
                            // Const.DGTORD conversion and Reduce are applied after the switch, for
                            // both parameter sets.
                            nodPar["φ0"] = (double)GetParameterValue(material, "Phi1", X, scaled);
                            nodPar["φ2"] = (double)GetParameterValue(material, "Phi2", X, scaled);
                            nodPar["c2"] = (double)GetParameterValue(material, "c", X, scaled);
                            nodPar["σᵗ"] = (double)GetParameterValue(material, "SIGt", X, scaled);
                            break;
                        case Synevan.Data.EParSetGSK.Correlation:
                            Id = (double)GetParameterValue(material, "Id", X, scaled);
                            nodPar["σᵗ"] = 0.0;
                            // The correlation computes the angles and c2 as quadratics in Id and
                            // fixes σᵗ at zero. For Id 0.5: φ0=0.65+6.2+33.3=40.15,
                            // φ2=1.5+1.75+31.4=34.65 and c2=−2.025+12.2=10.175.
                            nodPar["φ0"] = 2.6 * Id * Id + 12.4 * Id + 33.3;
                            nodPar["φ2"] = 6 * Id * Id + 3.5 * Id + 31.4;
                            nodPar["c2"] = -8.1 * Id * Id + 24.4 * Id;

                            // DavisCorrection and DeviatoricFit must both be present for the
                            // Correlation option, since both are unboxed without a null test.
                            Synevan.Data.EYesNo DavisCorrection = (Synevan.Data.EYesNo)GetParameterValue(material, "DavisCorrection", null, true);

                            Synevan.Data.EDeviatoricFit DeviatoricFit = (Synevan.Data.EDeviatoricFit)GetParameterValue(material, "DeviatoricFit", null, true);

                            switch (DeviatoricFit)
                            {
                                case Synevan.Data.EDeviatoricFit.VonMises:
                                    switch (DavisCorrection)
                                    {
                                        case Synevan.Data.EYesNo.No:
                                            // The VonMises fit scales the angles by 1+0.163·Id and
                                            // c2 by 1+0.45·Id, so for Id 0.5 φ0 becomes
                                            // 40.15·1.0815≈43.42. With the Davis correction, the
                                            // angles are further scaled by 0.886 and c2 by 0.77.
                                            nodPar["φ0"] = (1 + 0.163 * Id) * (double)nodPar["φ0"];
                                            nodPar["φ2"] = (1 + 0.163 * Id) * (double)nodPar["φ2"];
                                            nodPar["c2"] = (1 + 0.45 * Id) * (double)nodPar["c2"];
                                            break;
                                        case Synevan.Data.EYesNo.Yes:
                                            nodPar["φ0"] = (1 + 0.163 * Id) * 0.886 * (double)nodPar["φ0"];
                                            nodPar["φ2"] = (1 + 0.163 * Id) * 0.886 * (double)nodPar["φ2"];
                                            nodPar["c2"] = (1 + 0.45 * Id) * 0.77 * (double)nodPar["c2"];
                                            break;
                                    }
                                    break;
                                // The Circular fit keeps the correlation values and applies only
                                // the Davis factors 0.886 and 0.77 when the correction is on.
                                case Synevan.Data.EDeviatoricFit.Circular:
                                    switch (DavisCorrection)
                                    {
                                        case Synevan.Data.EYesNo.No: break;
                                        case Synevan.Data.EYesNo.Yes:
                                            nodPar["φ0"] = 0.886 * (double)nodPar["φ0"];
                                            nodPar["φ2"] = 0.886 * (double)nodPar["φ2"];
                                            nodPar["c2"] = 0.77 * (double)nodPar["c2"];
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }

                    // The conversion and reduction run once for both parameter sets, after any
                    // scaling, so the factors above act on the unconverted values.
                    nodPar["φ0"] = Reduce((double)nodPar["φ0"] * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    nodPar["φ2"] = Reduce((double)nodPar["φ2"] * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    nodPar["c2"] = Reduce((double)nodPar["c2"], RF, Synevan.Data.EInterfaceSR.Strength);

                    // Unlike most option flags, GSKFlowRule is fetched with X and the caller's
                    // scaled flag. It must be present, because it is unboxed without a null test.
                    var GSKFlowRuleopt = (Synevan.Data.EGSKFlowRule)GetParameterValue(material, "GSKFlowRule", X, scaled);
                    // use_flow becomes true for the Alonso and Nonlinear options even when
                    // FlowRule is not 2. If use_flow was already true under another option, only
                    // the dilation cap keys are added.
                    use_flow = use_flow || GSKFlowRuleopt == Synevan.Data.EGSKFlowRule.Alonso || GSKFlowRuleopt == Synevan.Data.EGSKFlowRule.Nonlinear;

                    if (use_flow)
                    {
                        // Alonso stores β read from GSKbetta, while Nonlinear stores a ψ reduced
                        // with interfacesr.
                        switch (GSKFlowRuleopt)
                        {
                            case Synevan.Data.EGSKFlowRule.Alonso:
                                nodPar["β"] = (double)GetParameterValue(material, "GSKbetta", X, scaled);
                                break;
                            case Synevan.Data.EGSKFlowRule.Nonlinear:
                                nodPar["ψ"] = Reduce((double)GetParameterValue(material, "Psi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                                break;
                        }
                        switch ((Synevan.Data.EDilationCap)GetParameterValue(material, "UseDilationCap", null, true))
                        {
                            case Synevan.Data.EDilationCap.Volumetric:
                                nodPar["εvmax"] = (double)GetParameterValue(material, "EpsVMax", X, scaled) / 100;
                                break;
                            case Synevan.Data.EDilationCap.Deviatoric:
                                nodPar["εsmax"] = (double)GetParameterValue(material, "EpsSMax", X, scaled) / 100;
                                break;
                        }

                    }
                    if (use_cap)
                    {
                        nodPar["kᶜ"] = (double)GetParameterValue(material, "kc", X, scaled);
                        nodPar["φᶜ"] = (double)GetParameterValue(material, "Phic", X, scaled) * Const.DGTORD;
                    }

                    break;
                case "Bolton":

                    // φᶜᵛ is converted with Const.DGTORD only for Reduce and then divided back. It
                    // is therefore stored, and used in the cc formula alongside the constant 90,
                    // in the input's units.
                    var phicv = Reduce((double)GetParameterValue(material, "Phicv", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr) / Const.DGTORD;
                    Id = (double)GetParameterValue(material, "Id", X, scaled);
                    double Q = (double)GetParameterValue(material, "Q", X, scaled);
                    double R = (double)GetParameterValue(material, "R", X, scaled);
                    double b = (double)GetParameterValue(material, "b", X, scaled);
                    // cc is exp(Q − (90 − φᶜᵛ + b·R)/b/Id), floored at 1. Example: φᶜᵛ 33, Q 10, R
                    // 1, b 3 and Id 0.8 give (90−33+3)/3/0.8=25, and exp(10−25) is far below 1, so
                    // cc is 1.
                    nodPar["cc"] = System.Math.Max(1, System.Math.Exp(Q - (90 - phicv + b * R) / b / Id));
                    nodPar["φᶜᵛ"] = phicv;
                    nodPar["Id"] = Id;
                    nodPar["Q"] = Q;
                    nodPar["R"] = R;
                    nodPar["b"] = b;

                    // Like GSKFlowRule, BMFlowRule is read with X and scaled and must be present.
                    // Associated stores β from BMbetta, Nonlinear stores a reduced ψ, and either
                    // one turns on use_flow.
                    var BMFlowRuleopt = (Synevan.Data.EBMFlowRule)GetParameterValue(material, "BMFlowRule", X, scaled);
                    use_flow = use_flow || BMFlowRuleopt == Synevan.Data.EBMFlowRule.Associated || BMFlowRuleopt == Synevan.Data.EBMFlowRule.Nonlinear;

                    if (use_flow)
                    {
                        switch (BMFlowRuleopt)
                        {
                            case Synevan.Data.EBMFlowRule.Associated:
                                nodPar["β"] = (double)GetParameterValue(material, "BMbetta", X, scaled);
                                break;
                            case Synevan.Data.EBMFlowRule.Nonlinear:
                                nodPar["ψ"] = Reduce((double)GetParameterValue(material, "Psi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                                break;
                        }
                        switch ((Synevan.Data.EDilationCap)GetParameterValue(material, "UseDilationCap", null, true))
                        {
                            case Synevan.Data.EDilationCap.Volumetric:
                                nodPar["εvmax"] = (double)GetParameterValue(material, "EpsVMax", X, scaled) / 100;
                                break;
                            case Synevan.Data.EDilationCap.Deviatoric:
                                nodPar["εsmax"] = (double)GetParameterValue(material, "EpsSMax", X, scaled) / 100;
                                break;
                        }
                    }
                    if (use_cap)
                    {
                        nodPar["kᶜ"] = (double)GetParameterValue(material, "kc", X, scaled);
                        nodPar["φᶜ"] = (double)GetParameterValue(material, "Phic", X, scaled) * Const.DGTORD;
                    }
                    break;
                case "Modified Cam Clay":
                    // Modified Cam Clay reduces only c and φ, and stores OCR, K0, Cc, Cr and e0 as
                    // read.
                    nodPar["c"] = Reduce((double)GetParameterValue(material, "c", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["φ"] = Reduce((double)GetParameterValue(material, "Phi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    nodPar["OCR"] = (double)GetParameterValue(material, "OCR", X, scaled);
                    nodPar["K0"] = (double)GetParameterValue(material, "K0", X, scaled);
                    nodPar["Cc"] = (double)GetParameterValue(material, "Cc", X, scaled);
                    nodPar["Cr"] = (double)GetParameterValue(material, "Cr", X, scaled);
                    nodPar["e0"] = (double)GetParameterValue(material, "e0", X, scaled);
                    if (use_cutoff)
                    {
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["φᵗ"] = (double)GetParameterValue(material, "Phit", X, scaled) * Const.DGTORD;
                    }
                    break;
                case "HMC":
                    // HMC stores ψ and the dilation cap limits without checking use_flow. ∆φ is
                    // converted with Const.DGTORD but not reduced.
                    nodPar["c"] = Reduce((double)GetParameterValue(material, "c", X, scaled), RF, Synevan.Data.EInterfaceSR.Strength);
                    nodPar["φ"] = Reduce((double)GetParameterValue(material, "Phi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    nodPar["ψ"] = Reduce((double)GetParameterValue(material, "Psi", X, scaled) * Const.DGTORD, RF, (Synevan.Data.EInterfaceSR)interfacesr);
                    nodPar["∆φ"] = (double)GetParameterValue(material, "deltaPhi", X, scaled) * Const.DGTORD;
                    nodPar["Pref"] = (double)GetParameterValue(material, "Pref", X, scaled);
                    nodPar["m"] = (double)GetParameterValue(material, "m", X, scaled);
                    switch ((Synevan.Data.EDilationCap)GetParameterValue(material, "UseDilationCap", null, true))
                    {
                        case Synevan.Data.EDilationCap.Volumetric:
                            nodPar["εvmax"] = (double)GetParameterValue(material, "EpsVMax", X, scaled) / 100;
                            break;
                        case Synevan.Data.EDilationCap.Deviatoric:
                            nodPar["εsmax"] = (double)GetParameterValue(material, "EpsSMax", X, scaled) / 100;
                            break;
                    }
                    if (use_cutoff)
                    {
                        nodPar["kᵗ"] = (double)GetParameterValue(material, "kt", X, scaled);
                        nodPar["φᵗ"] = (double)GetParameterValue(material, "Phit", X, scaled) * Const.DGTORD;
                    }
                    break;
                case "Plate":
                    // ParSet must be present, since it is unboxed without a null test. Resultant
                    // stores m0 and n0, and Stress stores A, S and σ0.
                    switch ((Synevan.Data.EParSet)GetParameterValue(material, "ParSet", null, true))
                    {
                        case Synevan.Data.EParSet.Resultant:
                            nodPar["m0"] = (double)GetParameterValue(material, "m0", X, scaled);
                            nodPar["n0"] = (double)GetParameterValue(material, "n0", X, scaled);
                            break;
                        case Synevan.Data.EParSet.Stress:
                            nodPar["A"] = (double)GetParameterValue(material, "CrossArea", X, scaled);
                            nodPar["S"] = (double)GetParameterValue(material, "PlasticModulus", X, scaled);
                            nodPar["σ0"] = (double)GetParameterValue(material, "Sigma0", X, scaled);
                            break;
                    }
                    break;
                case "Pile":
                    // Spacing is read before the element type is checked, so it must exist for
                    // every Pile node. A zero spacing makes the divisions below give infinite or
                    // NaN strengths.
                    double spacing = (double)GetParameterValue(material, "Spacing", X, scaled);
                    switch (nod.Elt.Typ)
                    {
                        case Synevan.Data.EFEType.Rod2:
                            nodPar["FA"] = (double)GetParameterValue(material, "AxialStrength", X, scaled) / spacing;
                            nodPar["FL"] = (double)GetParameterValue(material, "LateralStrength", X, scaled) / spacing;
                            // xd is Displacement for Axsy elements and Rotation1 otherwise. It
                            // selects which of the element's node lists supplies the first node.
                            var xd = fecode == Synevan.Data.EFECode.Axsy ? Synevan.Data.EFEDofType.Displacement : Synevan.Data.EFEDofType.Rotation1;
                            // dd is half the Smp.Sze of the first element coupled to that node in
                            // fem.CplDic. The node must have an entry whose element is a
                            // G2FElement, or the lookup or member access throws.
                            double dd = (fem.CplDic[nod.Elt.Nod[xd][0] as G2FENode][0].CplElt as G2FElement).Smp.Sze / 2;
                            // The per-spacing strengths are multiplied by dd. For example,
                            // AxialStrength 100, spacing 2 and Sze 0.5 give FA=50·0.25=12.5.
                            nodPar["FA"] = (double)nodPar["FA"] * dd;
                            nodPar["FL"] = (double)nodPar["FL"] * dd;
                            break;
                        case Synevan.Data.EFEType.Shell2:
                            // Shell2 pile elements store only the base strength per spacing,
                            // without the dd factor. Other element types add no keys.
                            nodPar["FB"] = (double)GetParameterValue(material, "BaseStrength", X, scaled) / spacing;
                            break;
                    }
                    break;
                case "Nail":
                    {
                        // The braces around this case give Nail its own scope, so xd and dd can be
                        // declared again without clashing with the Pile case in the shared switch
                        // block.
                        double nailspacing = (double)GetParameterValue(material, "Spacing", X, scaled);
                        switch (nod.Elt.Typ)
                        {
                            // Nail handles only Rod2 elements, with the same spacing division and
                            // dd factor as Pile. Other element types add no keys.
                            case Synevan.Data.EFEType.Rod2:
                                nodPar["FA"] = (double)GetParameterValue(material, "AxialStrength", X, scaled) / nailspacing;
                                nodPar["FL"] = (double)GetParameterValue(material, "LateralStrength", X, scaled) / nailspacing;
                                var xd = fecode == Synevan.Data.EFECode.Axsy ? Synevan.Data.EFEDofType.Displacement : Synevan.Data.EFEDofType.Rotation1;
                                double dd = (fem.CplDic[nod.Elt.Nod[xd][0] as G2FENode][0].CplElt as G2FElement).Smp.Sze / 2;

                                nodPar["FA"] = (double)nodPar["FA"] * dd;
                                nodPar["FL"] = (double)nodPar["FL"] * dd;
                                break;
                        }
                        break;
                    }
                case "Geogrid":
                    // ParSet must be present. Resultant stores only n0, and Stress stores A and σ0
                    // without the plastic modulus that Plate reads.
                    switch ((Synevan.Data.EParSet)GetParameterValue(material, "ParSet", null, true))
                    {
                        case Synevan.Data.EParSet.Resultant:
                            nodPar["n0"] = (double)GetParameterValue(material, "n0", X, scaled);
                            break;
                        case Synevan.Data.EParSet.Stress:
                            nodPar["A"] = (double)GetParameterValue(material, "CrossArea", X, scaled);
                            nodPar["σ0"] = (double)GetParameterValue(material, "Sigma0", X, scaled);
                            break;
                    }
                    break;
                case "Connector":
                    // Connector reads the same keys as Geogrid under each ParSet option.
                    switch ((Synevan.Data.EParSet)GetParameterValue(material, "ParSet", null, true))
                    {
                        case Synevan.Data.EParSet.Resultant:
                            nodPar["n0"] = (double)GetParameterValue(material, "n0", X, scaled);
                            break;
                        case Synevan.Data.EParSet.Stress:
                            nodPar["A"] = (double)GetParameterValue(material, "CrossArea", X, scaled);
                            nodPar["σ0"] = (double)GetParameterValue(material, "Sigma0", X, scaled);
                            break;
                    }
                    break;
                case "Hinge":
                    // Hinge stores only m0 and reads no option flags.
                    nodPar["m0"] = (double)GetParameterValue(material, "m0", X, scaled);
                    break;
            }
            // The cavitation check runs after the switch for every material name, when the
            // displacement DOFs include Pressure or the analysis type is CAVL.
            if (Dof.ContainsKey(Synevan.Data.EFEDof.Pressure) || anlTyp == Synevan.Data.EAnalysisType.CAVL)
            {
                // A missing UseCavitationCutOff counts as No, and only Yes stores the cut-off pᵗ.
                var _usecavitycutoff = GetParameterValue(material, "UseCavitationCutOff", null, true) != null ? GetParameterValue(material, "UseCavitationCutOff", null, true) : Synevan.Data.EYesNo.No;
                bool UseCavitationCutOff = _usecavitycutoff != null ? (Synevan.Data.EYesNo)_usecavitycutoff == Synevan.Data.EYesNo.Yes : false; //default NO

                if (UseCavitationCutOff)
                {
                    nodPar["pᵗ"] = (double)GetParameterValue(material, "pt", X, scaled);
                }
            }

            // The returned object is the dictionary that was passed in. The indexer writes above
            // replace any existing values under the same keys.
            return nodPar;
        }
        //To set the material parameters
        /// <param name="material">pointer to the facet material of the analysis facet</param>
        /// <param name="nod">G2FENode type of the analysis facet node</param>
        /// <param name="nodPar">current dictionary of parameters</param>
        /// <param name="anlTyp">EAnalysisType of the analysis</param>
        /// <param name="Info">SynevanParameters type pointer of the analysis node </param>
        public static Dictionary<string, object> SetHeadPara(this Synevan.Data.Material material, G2FENode nod, Dictionary<string, object> nodPar, Synevan.Data.EAnalysisType anlTyp, Synevan.Parameters.SynevanParameters Info, Dictionary<object, double> Par, bool scaled = true)
        {
            // Reads the same "X" coordinates and, like the end of SetYieldPara, adds only the
            // cavitation cut-off pᵗ. No strength keys are written.
            double[] X = (double[])nodPar["X"];

            string matName = material.MaterialTypeName.Name;

            // This check uses the hydraulic DOF type and its Head entry instead of displacement
            // and Pressure, while a CAVL analysis enables it in both methods.
            var Dof = Telmeza.Fem.FENode.MatDof[material][Synevan.Data.EFEDofType.Hydraulic];
            if (Dof.ContainsKey(Synevan.Data.EFEDof.Head) || anlTyp == Synevan.Data.EAnalysisType.CAVL)
            {
                // A missing flag counts as No. When both methods run on the same dictionary, the
                // second one writes pᵗ again from the same parameter name.
                var _usecavitycutoff = GetParameterValue(material, "UseCavitationCutOff", null, true) != null ? GetParameterValue(material, "UseCavitationCutOff", null, true) : Synevan.Data.EYesNo.No;
                bool UseCavitationCutOff = _usecavitycutoff != null ? (Synevan.Data.EYesNo)_usecavitycutoff == Synevan.Data.EYesNo.Yes : false; //default NO

                if (UseCavitationCutOff)
                {
                    nodPar["pᵗ"] = (double)GetParameterValue(material, "pt", X, scaled);
                }
            }
            return nodPar;
        }
    }
}
