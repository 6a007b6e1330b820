/*
 * Builds and keeps shared static tables used when setting up materials: scaling factors, material
 * parameter values, safety factors and cloned material derivatives. InitScalingFactors fills
 * SclFct from the mesh scaling setting and a length factor. InitMaterialParameters then reads each
 * material's properties into MatPar, multiplying each value by a factor drawn from the scaling
 * table it is given. ScaleMaterialParameters later rescales MatPar and a separate parameter
 * dictionary in place from one scaling table to another, so MatPar must already be filled. Each
 * Init method replaces its table with a new dictionary rather than merging, and nothing in these
 * methods locks the shared tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Synevan.Data;
using Synevan.Parameters;
using Synevan.Shapes;


namespace Telmeza.Extensions
{
	//! scaling and parameters tables
	public static class Tables
	{
		//! material parameters
		public static Dictionary<Material, Dictionary<string, object>> MatPar = null;
		//! safety/action factors 
		public static Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>> SafFct = null;
		//! numerical scaling factors
		public static Dictionary<string, double> SclFct = null;

		//! material derivatives
		public static Dictionary<KeyValuePair<Material, EFEType>, Material> MatDrv = null;

		//-----------------------------------------------------------------------------------------------
		//! init material parameters information
		public static MaterialParameter InitAsMaterialParameter(this SynevanProperty prop, string name, SynevanParameters info, int run)
		{

			// retrieve structured digits and reciprocal value
			object val = info.GetValue("DigitsGeometry");
			// Maps DigitsGeometry to a tolerance of 10^-d, with d clamped to 1..8: 3 gives 1e-3, 0
			// gives 0.1 and 12 gives 1e-8. A missing setting gives 1e-3. The cast needs the
			// setting to be a boxed int.
			double scl = val != null ? Math.Pow(10.0, -Math.Max(1, Math.Min((int)val, 8))) : 1e-3;
			// retrieve material parameter 				
			MaterialParameter mparNan = prop.GetValue(name) as MaterialParameter;
			//(from) dependency type						val ranking		constant
			MaterialParameterData mpdFrm = mparNan.Data[EMaterialParameterDependency.Value];
			//(intensity) Function of dependency			rnd ranking		constant
			MaterialParameterData mpdInt = mparNan.Data[EMaterialParameterDependency.Intensity];

			//	Min
			if (prop.setMinimumValue != null) mparNan.Min = double.Parse(prop.setMinimumValue, System.Globalization.CultureInfo.InvariantCulture);

			//	Max
			if (prop.setMaximumValue != null) mparNan.Max = double.Parse(prop.setMaximumValue, System.Globalization.CultureInfo.InvariantCulture);

			//	index of dependency
			if (mpdFrm.Type == EMaterialParameterType.Map)
			{
				// An invalid map is built with the tolerance. A valid, linked map instead reloads
				// a column: the run number when the intensity is a plain value, otherwise column
				// 1. For example, run 4 with a Value intensity loads column 4.
				if (!mpdFrm.Map.IsValid) mpdFrm.Map.Build(scl, name);
				else if (mpdFrm.IsLinked) mpdFrm.LoadColumn(mpdInt.Type == EMaterialParameterType.Value ? run : 1);
			}
			else if (mpdFrm.Type == EMaterialParameterType.Profile)
			{
				// Profiles follow the same rule as maps.
				if (!mpdFrm.Profile.IsValid) mpdFrm.Profile.Build(scl, name);
				else if (mpdFrm.IsLinked) mpdFrm.LoadColumn(mpdInt.Type == EMaterialParameterType.Value ? run : 1);
			}

			//	intensity type
			if (mpdInt.Type != EMaterialParameterType.Value)
			{
				// Random-field settings are read only when the intensity is not a plain value.
				// Each one falls back when missing: seed 0, the NemethPowerSpectrum type and 1000
				// terms.
				val = info.GetValue("RFseed");
				int seed0 = val != null ? (int)val : 0;
				// Only the first run passes the configured seed and later runs pass 0, so with
				// seed0 = 5, run 1 gives 5 and run 2 gives 0.
				int seed = run == 1 ? seed0 : 0;
				val = info.GetValue("RFtype");
				ERandomField type = val != null ? (ERandomField)val : ERandomField.NemethPowerSpectrum;
				val = info.GetValue("RFterms");
				int terms = val != null ? (int)val : 1000;

				// The field is rebuilt when it is not yet valid, or on run 1 with a nonzero seed.
				// Otherwise it is updated, and the last argument is true when the stored seed
				// differs from seed0 by anything other than run - 1. For example, Seed 7, seed0 5
				// and run 3 give false.
				if (!mpdInt.Random.IsValid || seed != 0) mpdInt.Random.Build(seed, type, terms, name);
				else mpdInt.Random.Update(type, terms, name, mpdInt.Random.Seed - seed0 != run - 1);
			}

			// The caller scales the object that Clone returns, not the mparNan instance held by
			// the property.
			return mparNan.Clone() as MaterialParameter;
		}

		//-----------------------------------------------------------------------------------------------
		//! init material parameters information
		public static void InitMaterialParameters(IEnumerable<Material> materials, SynevanParameters info, Dictionary<string, double> SclFct, int run)
		{
			// Each call discards the previous MatPar. Inside this method SclFct is the parameter,
			// which hides the static field of the same name, so every factor comes from the table
			// the caller passes in.
			MatPar = new Dictionary<Material, Dictionary<string, object>>();

			foreach (Material mat in materials)
			{

				MatPar[mat] = new Dictionary<string, object>();

				// The cast assumes every material's Parameters is a SynevanParameters. Properties
				// are visited in collection order, and that order matters for the Gamma short-cut
				// below.
				PropertyDescriptorCollection properties = (mat.Parameters as SynevanParameters).GetProperties();

				for (int j = 0; j < properties.Count; j++)
				{
					// The as cast assumes every descriptor is a SynevanProperty.
					SynevanProperty prop = properties[j] as SynevanProperty;

					// S stays 1 for names not listed in the switch and for all option-like names,
					// so those keep their raw value.
					string name = prop.Name;
					// scale factor
					double S = 1.0;

					// An option-like property is stored as-is when its value has the expected
					// type, otherwise as null (false for the two bool flags). Dimensional names
					// only choose S here and are stored after the switch.
					switch (name)
					{
						// rankings and bools
						case "Permeable":
						case "DampOscillations":
							object par = prop.GetValue(name);
							MatPar[mat][name] = par is bool ? par : false;
							break;

						case "WeightType":
							object eLoadType = prop.GetValue(name);
							MatPar[mat][name] = eLoadType is EDALoadType ? eLoadType : null;
							break;

						case "Drainage":
							object eDrainage = prop.GetValue(name);
							MatPar[mat][name] = eDrainage is EDrainage ? eDrainage : null;
							break;

						case "ParSet":
							object eParSet = prop.GetValue(name);
							MatPar[mat][name] = eParSet is EParSet ? eParSet : null;
							break;

						case "ParSetGSK":
							object e0ParSet = prop.GetValue(name);
							MatPar[mat][name] = e0ParSet is EParSetGSK ? e0ParSet : null;
							break;

						case "ParSetPile":
							object eParSetb = prop.GetValue(name);
							MatPar[mat][name] = eParSetb is EParSetPile ? eParSetb : null;
							break;

						case "ParSetSoilPileStiffness":
							object eParSetc = prop.GetValue(name);
							MatPar[mat][name] = eParSetc is EParSetSoilPileStiffness ? eParSetc : null;
							break;

						case "FlowRule":
							object par1 = prop.GetValue(name);
							MatPar[mat][name] = par1 is EFlowRule ? par1 : null;
							break;

						case "GSKFlowRule":
							object par2 = prop.GetValue(name);
							MatPar[mat][name] = par2 is EGSKFlowRule ? par2 : null;
							break;

						case "BMFlowRule":
							object par3 = prop.GetValue(name);
							MatPar[mat][name] = par3 is EBMFlowRule ? par3 : null;
							break;

						case "HMCFlowRule":
							object par4 = prop.GetValue(name);
							MatPar[mat][name] = par4 is EHMCFlowRule ? par4 : null;
							break;

						case "TSOption":
							object par5 = prop.GetValue(name);
							MatPar[mat][name] = par5 is ETSOption ? par5 : null;
							break;

						case "AUSOption":
							object par6 = prop.GetValue(name);
							MatPar[mat][name] = par6 is EAUSOption ? par6 : null;
							break;

						case "YieldOption":
							object par7 = prop.GetValue(name);
							MatPar[mat][name] = par7 is EYieldPlate ? par7 : null;
							break;

						case "Saturation":
							object par8 = prop.GetValue(name);
							MatPar[mat][name] = par8 is ESaturationOption ? par8 : null;
							break;

						case "Directionality":
							object par9 = prop.GetValue(name);
							MatPar[mat][name] = par9 is EDirectionality ? par9 : null;
							break;

						case "StrengthAnisotropy":
							object par10 = prop.GetValue(name);
							MatPar[mat][name] = par10 is EStrengthAnisotropy ? par10 : null;
							break;

						case "DeviatoricFit":
							object par11 = prop.GetValue(name);
							MatPar[mat][name] = par11 is EDeviatoricFit ? par11 : null;
							break;

						case "InitialConditions":
							object par12 = prop.GetValue(name);
							MatPar[mat][name] = par12 is EInitialConditions ? par12 : null;
							break;

						case "UseDilationCap":
							object par13 = prop.GetValue(name);
							// This entry accepts either of two enum types.
							MatPar[mat][name] = par13 is EDilationCap || par13 is EYesNo ? par13 : null;
							break;

						case "UseReducedSystem":
						case "UseTensionCutOff":
						case "UseCompressionCap":
						case "UseShearLimits":
						case "UseHardening":
						case "UseFissures":
						case "UsePlaneOne":
						case "UsePlaneTwo":
						case "UseCSL":
						case "UseCavitationCutOff":
						case "UseCreep":
						case "ReducibleStrength":
						case "DavisCorrection":
							object par14 = prop.GetValue(name);
							MatPar[mat][name] = par14 is EYesNo ? par14 : null;
							break;

						case "Gamma":
						case "GammaSat":
						case "GammaDry":
							// All three unit weights use the Gamma factor, which is 1e-9 under
							// ToMeters with a length factor of 1000.
							S = SclFct["Gamma"];
							break;

						case "c":
						case "k":
						case "cu":
						case "suc":
						case "sue":
						case "cumin":
						case "cumax":
						case "SIGci":
						case "cInf":
						case "SIGt":
						case "SigPsi":
						case "K0Sig0":
						case "Sigma0":
						case "ElasticModulus":
						case "A":
						case "C":
						case "kt":
						case "kc":
						case "cF1":
						case "cF2":
						case "ktF1":
						case "ktF2":
						case "Hc":
						case "Weight":
						case "pt":
						case "Pref":
						case "deltaPmin":
							// Stress-like names take the Stress factor, so with Stress = 1e-6 a
							// value of 10 is stored as 1e-5.
							S = SclFct["Stress"];
							break;

						case "PlasticModulus":
						case "CrossAreaPile":
							S = SclFct["Length"] * SclFct["Length"];
							break;

						case "K":
						case "E":
						case "Ey":
						case "Eu":
						case "E50":
						case "Eur":
						case "G":
						case "Gxy":
						case "Gur":
						case "G50":
						case "Kur":
							// Moduli take the stress factor times 1e3, so with Stress = 1e-6 a
							// value of 20000 becomes 20.
							S = SclFct["Stress"] * 1e3;
							break;

						case "kx":
						case "ky":
						case "Spacing":
						case "Diameter":
						case "WallThickness":
						case "Width":
							S = SclFct["Length"];
							break;

						case "B":
						case "betta":
							// This is the reciprocal of the stress factor: Stress = 1e-6 gives S =
							// 1e6.
							S = 1 / SclFct["Stress"];
							break;

						case "NormalStiffness":
						case "BaseStiffness":
						case "AxialStrength":
						case "LateralStrength":
						case "n0":
							S = SclFct["Force"];
							break;

						case "BaseStrength":
							S = SclFct["Force"] * SclFct["Length"];
							break;

						case "AxialStiffness":
						case "LateralStiffness":
							// Force over length: Force = 1e-3 and Length = 1000 give S = 1e-6.
							S = SclFct["Force"] / SclFct["Length"];
							break;

						case "CrossArea":
							S = SclFct["Length"];
							break;

						case "MomentInertia":
							S = SclFct["Length"] * SclFct["Length"] * SclFct["Length"];
							break;

						case "MomentInertiaPile":
							S = SclFct["Length"] * SclFct["Length"] * SclFct["Length"] * SclFct["Length"];
							break;

						case "RotationalStiffness":
						case "m0":
							S = SclFct["Moment"];
							break;

						case "BendingStiffness":
							// ScaleMaterialParameters builds its ratio from this same moment,
							// length and work expression.
							S = SclFct["Moment"] * SclFct["Moment"] * SclFct["Length"] / SclFct["Work"];
							break;
					}

					// Only MaterialParameter and double properties are stored here, and their
					// entry replaces anything the switch stored under the same name. Properties of
					// other types keep only what the switch stored, or get no entry at all.
					if (prop.PropertyType == typeof(MaterialParameter)){
						// Scale receives S and the length factor; SclFct["Length"] is read for
						// every MaterialParameter property, whatever its name.
						MatPar[mat][name] = InitAsMaterialParameter(prop, name, info, run);
						(MatPar[mat][name] as MaterialParameter).Scale(S, SclFct["Length"]);
					}
					else if (prop.PropertyType == typeof(double))
					{
						// A plain double is wrapped in a new MaterialParameter whose Value
						// dependency holds the property value times S. The cast requires the
						// property to return a boxed double.
						MatPar[mat][name] = new MaterialParameter();
						(MatPar[mat][name] as MaterialParameter).Data[EMaterialParameterDependency.Value].SetParameterValue((double)(double)prop.GetValue(name) * S);
					}

					// short-cuts
					switch (name)
					{

						// Gamma is cloned after scaling into GammaSat and GammaDry. If those
						// properties are visited later they overwrite the clones; if they were
						// visited earlier, the clones overwrite them.
						case "Gamma":
							MatPar[mat]["GammaSat"] = (MatPar[mat]["Gamma"] as MaterialParameter).Clone();
							MatPar[mat]["GammaDry"] = (MatPar[mat]["Gamma"] as MaterialParameter).Clone();
							break;

						case "CrossArea":
						case "NormalStiffness":
						// These entries are also scaled by 1 / the material's raw Spacing value
						// when one is set, with 1.0 as the second argument, so Spacing 2 halves
						// them. The cast needs Spacing to be a boxed double.
						case "n0":
							// needs to know about neighbouring gauss points
							if ((mat.Parameters as SynevanParameters).GetValue("Spacing") != null)
							{
								(MatPar[mat][name] as MaterialParameter).Scale(1.0 / (double)(mat.Parameters as SynevanParameters).GetValue("Spacing"), 1.0);
							}
							break;
					}
				}
			}
		}

		//! init material derivatives
		//-----------------------------------------------------------------------------------------------
		public static void InitMaterialDerivatives(Dictionary<Material, HashSet<SynevanShape>> materials)
		{
			// Each call replaces MatDrv. Entries are keyed by a material paired with an element
			// type, and each holds a clone of that material.
			MatDrv = new Dictionary<KeyValuePair<Material, EFEType>, Material>();

			foreach (Material mat in materials.Keys)
			{
				switch (mat.Category)
				{
					// @cat: isotropic, hmc, tre, aus
					case EMaterialCategory.Hmc:
						// Hmc materials get two clones, one for Table and one for Geometric. The
						// Any check skips a pair that is already present, scanning all keys each
						// time.
						if (!MatDrv.Keys.Any(k => k.Key == mat && k.Value == EFEType.Table))
						{
							MatDrv[new KeyValuePair<Material, EFEType>(mat, EFEType.Table)] = mat.Clone() as Material;
						}
						if (!MatDrv.Keys.Any(k => k.Key == mat && k.Value == EFEType.Geometric))
						{
							MatDrv[new KeyValuePair<Material, EFEType>(mat, EFEType.Geometric)] = mat.Clone() as Material;
						}
						break;

					// @cat: transversely isotropic, plates, hmc, tre and aus
					case EMaterialCategory.Trai:
						// Trai materials get only a Geometric clone, and materials of any other
						// category get no entry.
						if (!MatDrv.Keys.Any(k => k.Key == mat && k.Value == EFEType.Geometric))
						{
							MatDrv[new KeyValuePair<Material, EFEType>(mat, EFEType.Geometric)] = mat.Clone() as Material;
						}
						break;
				}
			}
		}

		//-----------------------------------------------------------------------------------------------
		//! scale material parameters
		public static void ScaleMaterialParameters(Dictionary<object, double> Par, Dictionary<string, double> OldSclFct, Dictionary<string, double> NewSclFct)
		{

			// first scale regular parameters!
			ScalePar(Par, OldSclFct, NewSclFct);

			// ScalePar runs first on the separate Par dictionary. Then every MaterialParameter
			// entry in MatPar is rescaled in place, so InitMaterialParameters must have run and
			// OldSclFct must be the table the current values reflect. ToList snapshots the keys
			// before looping.
			foreach (Material mat in Tables.MatPar.Keys.ToList())
			{
				// get list of names associated with material parameters
				foreach (string name in Tables.MatPar[mat].Keys.ToList().Where(name => Tables.MatPar[mat][name] is MaterialParameter))
				{

					// short-cut
					MaterialParameter inp = Tables.MatPar[mat][name] as MaterialParameter;
					// Each ratio is the new-over-old value of the same expression used as S in
					// InitMaterialParameters, so constant parts cancel. Names not listed keep a
					// ratio of 1.
					double ratio = 1.0;
					//			based on the range, choose the respective factor
					switch (name)
					{

						// @p: Gamma
						case "Gamma":
						case "GammaSat":
						case "GammaDry":
							// For example, Gamma going from 1 to 1e-9 gives a ratio of 1e-9.
							ratio = NewSclFct["Gamma"] / OldSclFct["Gamma"];
							break;

						// @p: regular stress
						case "c":
						case "k":
						case "cu":
						case "suc":
						case "sue":
						case "cumin":
						case "cumax":
						case "SIGci":
						case "cInf":
						case "SIGt":
						case "SigPsi":
						case "K0Sig0":
						case "Sigma0":
						case "ElasticModulus":
						case "A":
						case "C":
						case "kt":
						case "kc":
						case "cF1":
						case "cF2":
						case "ktF1":
						case "ktF2":
						case "Hc":
						case "Weight":
						case "pt":
						case "Pref":
						case "deltaPmin":
							ratio = NewSclFct["Stress"] / OldSclFct["Stress"];
							break;

						// @p: length squared
						case "CrossAreaPile":
						case "PlasticModulus":
							ratio = Math.Pow(NewSclFct["Length"], 2) / Math.Pow(OldSclFct["Length"], 2);
							break;

						// @p: gigapascal
						case "K":
						case "E":
						case "Ey":
						case "Eu":
						case "E50":
						case "Eur":
						case "G":
						case "Gxy":
						case "Gur":
						case "G50":
						case "Kur":
							// Moduli use the plain stress ratio because the extra 1e3 in their
							// initial factor cancels.
							ratio = NewSclFct["Stress"] / OldSclFct["Stress"];
							break;

						// @p: lentgh
						case "kx":
						case "ky":
						case "Spacing":
						case "Diameter":
						case "WallThickness":
						case "Width":
							ratio = NewSclFct["Length"] / OldSclFct["Length"];
							break;

						// @p: recip stress
						case "B":
						case "betta":
							// The ratio is inverted because B and betta were scaled by 1 / Stress:
							// old Stress 1e-6 and new Stress 1 give a ratio of 1e-6.
							ratio = OldSclFct["Stress"] / NewSclFct["Stress"];
							break;

						// @p: force
						case "NormalStiffness":
						case "BaseStiffness":
						case "AxialStrength":
						case "LateralStrength":
						case "n0":
							ratio = NewSclFct["Force"] / OldSclFct["Force"];
							break;

						// @p: force to axial
						case "BaseStrength":
							ratio = NewSclFct["Force"] * NewSclFct["Length"] / OldSclFct["Force"] / OldSclFct["Length"];
							break;

						// @p: force to rotational
						case "AxialStiffness":
						case "LateralStiffness":
							// This equals (new Force / new Length) / (old Force / old Length).
							// Force going from 1e-3 to 1 and Length from 1000 to 1 gives 1e6.
							ratio = NewSclFct["Force"] * OldSclFct["Length"] / NewSclFct["Length"] / OldSclFct["Force"];
							break;

						// @p: mechanical area
						case "CrossArea":
							ratio = NewSclFct["Length"] / OldSclFct["Length"];
							break;

						// @p: mechanical second moment of area
						case "MomentInertia":
							ratio = Math.Pow(NewSclFct["Length"], 3) / Math.Pow(OldSclFct["Length"], 3);
							break;

						// @p: mechanical second moment of area for pile
						case "MomentInertiaPile":
							ratio = Math.Pow(NewSclFct["Length"], 4) / Math.Pow(OldSclFct["Length"], 4);
							break;

						// @p: moment
						case "RotationalStiffness":
						case "m0":
							ratio = NewSclFct["Moment"] / OldSclFct["Moment"];
							break;

						// @p: bending
						case "BendingStiffness":
							double nControlValue = Math.Pow(NewSclFct["Moment"], 2) * NewSclFct["Length"] / (NewSclFct["Work"]);
							double oControlValue = Math.Pow(OldSclFct["Moment"], 2) * OldSclFct["Length"] / (OldSclFct["Work"]);
							// The ratio of moment squared times length over work, taken between
							// the two tables.
							ratio = nControlValue / oControlValue;
							break;

					}
					// Every entry, including those with ratio 1, also receives the length ratio as
					// the second argument. GammaSat and GammaDry are scaled as entries of their
					// own.
					inp.Scale(ratio, NewSclFct["Length"] / OldSclFct["Length"]);
				}
			}

		}

		//! scale regular parameters from gradient expressions
		public static void ScalePar(Dictionary<object, double> Par, Dictionary<string, double> OldSclFct, Dictionary<string, double> NewSclFct)
		{

			// stress
			Par["E min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			// Each listed key is multiplied in place by the stress ratio; old 1 and new 1e-6 turn
			// 50 into 5e-5. Every key must already exist in Par, or the read part of the compound
			// assignment throws KeyNotFoundException.
			Par["K min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["H min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["H rcv"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["HMC min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];

			Par["p min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["κ min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["pc min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["μ min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["p suit"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["pc suit"] *= NewSclFct["Stress"] / OldSclFct["Stress"];

			Par["c min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["c min, NA"] *= NewSclFct["Stress"] / OldSclFct["Stress"];
			Par["kt min"] *= NewSclFct["Stress"] / OldSclFct["Stress"];

			Par["c water"] *= NewSclFct["Stress"] / OldSclFct["Stress"];

		}

		//! init safety factors
		//-----------------------------------------------------------------------------------------------
		public static void InitSafetyFactors(SynevanParameters info, string design)
		{
			// Each call rebuilds SafFct with three top-level groups. The nesting is group, then
			// load type or model name, then load category or parameter name, then the factor.
			SafFct = new Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>()
			{
				{ EDAType.P, new Dictionary<object, Dictionary<object, double>>() },
				{ EDAType.I, new Dictionary<object, Dictionary<object, double>>() },
				{ EDAType.M, new Dictionary<object, Dictionary<object, double>>() }
			};

			// Every factor below follows one rule: the info value when it is present and design is
			// not "Unity", otherwise 1.0. A present value must be a boxed double for the cast.
			object value;

			//	undrained cohesion
			value = info.GetValue("UWU_Permanent");
			SafFct[EDAType.I][EDALoadType.Cohesion] = new Dictionary<object, double>()
			{
				{EDALoadCategory.Permanent, value != null && design != "Unity" ? (double)value : 1.0}
			};

			//	undrained friction
			value = info.GetValue("UWF_Permanent");
			SafFct[EDAType.I][EDALoadType.Friction] = new Dictionary<object, double>()
			{
				{EDALoadCategory.Permanent, value != null && design != "Unity" ? (double)value : 1.0}
			};

			// The P group holds Permanent, Variable and Accidental factors, both for stress and
			// for loads.
			SafFct[EDAType.P][EDALoadType.Stress] = new Dictionary<object, double>();

			value = info.GetValue("U_Permanent");
			SafFct[EDAType.P][EDALoadType.Stress][EDALoadCategory.Permanent] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("U_Variable");
			SafFct[EDAType.P][EDALoadType.Stress][EDALoadCategory.Variable] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("U_Accidental");
			SafFct[EDAType.P][EDALoadType.Stress][EDALoadCategory.Accidental] = value != null && design != "Unity" ? (double)value : 1.0;


			SafFct[EDAType.P][EDALoadType.Load] = new Dictionary<object, double>();

			value = info.GetValue("F_Permanent");
			SafFct[EDAType.P][EDALoadType.Load][EDALoadCategory.Permanent] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("F_Variable");
			SafFct[EDAType.P][EDALoadType.Load][EDALoadCategory.Variable] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("F_Accidental");
			SafFct[EDAType.P][EDALoadType.Load][EDALoadCategory.Accidental] = value != null && design != "Unity" ? (double)value : 1.0;

			// Mohr-Coulomb, Modified Cam Clay and HMC all read the same c and Phi settings, so
			// they share values; Tresca and AUS share cu in the same way.
			SafFct[EDAType.M]["Mohr-Coulomb"] = new Dictionary<object, double>();

			value = info.GetValue("c");
			SafFct[EDAType.M]["Mohr-Coulomb"]["c"] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("Phi");
			SafFct[EDAType.M]["Mohr-Coulomb"]["Phi"] = value != null && design != "Unity" ? (double)value : 1.0;

			SafFct[EDAType.M]["Modified Cam Clay"] = new Dictionary<object, double>();

			value = info.GetValue("c");
			SafFct[EDAType.M]["Modified Cam Clay"]["c"] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("Phi");
			SafFct[EDAType.M]["Modified Cam Clay"]["Phi"] = value != null && design != "Unity" ? (double)value : 1.0;

			SafFct[EDAType.M]["HMC"] = new Dictionary<object, double>();

			value = info.GetValue("c");
			SafFct[EDAType.M]["HMC"]["c"] = value != null && design != "Unity" ? (double)value : 1.0;

			value = info.GetValue("Phi");
			SafFct[EDAType.M]["HMC"]["Phi"] = value != null && design != "Unity" ? (double)value : 1.0;

			SafFct[EDAType.M]["Tresca"] = new Dictionary<object, double>();

			value = info.GetValue("cu");
			SafFct[EDAType.M]["Tresca"]["cu"] = value != null && design != "Unity" ? (double)value : 1.0;

			SafFct[EDAType.M]["AUS"] = new Dictionary<object, double>();

			value = info.GetValue("cu");
			SafFct[EDAType.M]["AUS"]["cu"] = value != null && design != "Unity" ? (double)value : 1.0;
		}

		//-----------------------------------------------------------------------------------------------
		//! init scaling factors
		public static void InitScalingFactors(SynevanParameters info, double lenScl, EDimensionality prbSts)
		{
			// Each call replaces SclFct, and a missing MeshScaling setting falls back to
			// LeaveUntouched.
			SclFct = new Dictionary<string, double>();

			object val = info.GetValue("MeshScaling");
			EScaling value = val != null ? (EScaling)val : EScaling.LeaveUntouched;
			// adjust for auto selection
			value = value == EScaling.AutomaticOptimal ? (lenScl > 1.0 ? EScaling.ToMeters : (lenScl < 1.0 ? EScaling.ToMillimetres : EScaling.LeaveUntouched)) : value;
			// AutomaticOptimal has just been resolved from lenScl: above 1 gives ToMeters, below 1
			// gives ToMillimetres and exactly 1 gives LeaveUntouched. If the resolved value
			// matches none of the three cases, SclFct stays empty and later lookups throw
			// KeyNotFoundException.
			switch (value)
			{
				// All twelve factors are 1.
				case EScaling.LeaveUntouched:
					SclFct["Length"] = 1.0;
					SclFct["Velocity"] = 1.0;
					SclFct["Head"] = 1.0;

					SclFct["Stress"] = 1.0;
					SclFct["Gamma"] = 1.0;
					SclFct["Weight"] = 1.0;

					SclFct["C_Load"] = 1.0;
					SclFct["D_Load"] = 1.0;
					SclFct["B_Load"] = 1.0;

					SclFct["Moment"] = 1.0;
					SclFct["Force"] = 1.0;
					SclFct["Work"] = 1.0;

					break;

				case EScaling.ToMeters:
					// With lenScl 1000 this gives Length 1000, Stress 1e-6, Gamma 1e-9, C_Load
					// 1e-3, D_Load 1e-6, B_Load 1e-9, Force 1e-3 and Moment 1.
					SclFct["Length"] = lenScl;
					SclFct["Velocity"] = lenScl;
					SclFct["Head"] = lenScl;

					SclFct["Stress"] = 1.0 / lenScl / lenScl;
					SclFct["Gamma"] = 1.0 / (lenScl * lenScl * lenScl);
					SclFct["Weight"] = 1.0 / lenScl / lenScl;

					SclFct["C_Load"] = 1.0 / lenScl;
					SclFct["D_Load"] = 1.0 / lenScl / lenScl;
					SclFct["B_Load"] = 1.0 / lenScl / lenScl / lenScl;

					SclFct["Moment"] = 1.0;
					SclFct["Force"] = 1.0 / lenScl;
					// Work is lenScl for plane strain and 1 otherwise.
					SclFct["Work"] = prbSts == EDimensionality.Plane_Strain ? lenScl : 1.0;

					break;

				case EScaling.ToMillimetres:
					// With lenScl 0.001 this gives Gamma 1000, C_Load 1e-3, B_Load 1000, Moment
					// 1e-6 and Force 1e-3, while Stress, Weight and D_Load stay 1.
					SclFct["Length"] = lenScl;
					SclFct["Velocity"] = lenScl;
					SclFct["Head"] = lenScl;

					SclFct["Stress"] = 1.0;
					SclFct["Gamma"] = 1.0 / lenScl;
					SclFct["Weight"] = 1.0;

					SclFct["C_Load"] = lenScl;
					SclFct["D_Load"] = 1.0;
					SclFct["B_Load"] = 1.0 / lenScl;

					SclFct["Moment"] = lenScl * lenScl;
					SclFct["Force"] = lenScl ;
					// Plane strain gives lenScl cubed (1e-9 for 0.001); other cases give lenScl
					// squared (1e-6).
					SclFct["Work"] = prbSts == EDimensionality.Plane_Strain ? lenScl * lenScl * lenScl : lenScl * lenScl;

					break;
			}
		}

	}
}
