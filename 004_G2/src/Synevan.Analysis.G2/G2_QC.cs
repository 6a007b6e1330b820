using System;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Extensions
    /// </summary>
    public static partial class G2Extensions
    {

        /// <summary>
        /// Gets the fem parameters of the head of a material
        /// </summary>
        /// <param name="material">material.</param>
        /// <param name="nod">G2 Node number (that may be needed for derived parameters).</param>       
        /// <param name="Info">Synevan parameter oject.</param>        
        /// <param name="Par">Dictonary with named constitutive model parameters (can be null).</param>       
        /// <param name="anlTyp">Analysis type.</param>        
        /// <param name="anlPhs">Analysis phase.</param>       
        /// <param name="dofHed">Degree of freedom header.</param>       
        /// <param name="nodPar">Node parameters.</param>      
        /// <param name="prbSts">Problem status.</param>      
        /// <param name="timeScope">Time scope.</param>      
        /// <param name="SclFct">Scaling factors.</param>      
        /// <param name="scaled">Should values be scaled</param>
        public static List<Telmeza.Fem.Yield> GetHeadPara(this Data.Material material, G2FENode nod, Parameters.SynevanParameters Info,
            Dictionary<object, double> Par, Data.EAnalysisType anlTyp, Data.EAnalysisPhase anlPhs,
            Dictionary<Data.EFEDof, int> dofHed, Dictionary<string, object> nodPar, Data.EDimensionality prbSts, Data.ETimeScope timeScope,
            Dictionary<string, double> SclFct, bool scaled = true)
        {

            // Head pressures
            List<Telmeza.Fem.Yield> Head = new List<Telmeza.Fem.Yield>();
            // A missing "Sˢe" entry, or a null nodPar, counts as Sₑ = 1.0. The suction yield is
            // therefore still added in short-term analyses. Only the first element of the stored
            // array is read.
            double Sₑ = nodPar != null && nodPar.ContainsKey("Sˢe") ? ((double[])nodPar["Sˢe"])[0] : 1.0;
            // Without a "pᶠ" entry the offset is 0, so the cavitation limit below becomes the raw
            // "pᵗ" value.
            double pᶠ = nodPar != null && nodPar.ContainsKey("pᶠ") ? ((double[])nodPar["pᶠ"])[0] : 0.0;
            // The SPWP entry is added only for a positive Sₑ in a short time scope. In every other
            // case the method returns an empty list, never null.
            if (Sₑ > 0.0 && timeScope == Data.ETimeScope.Short)
            {
                // The cast on null selects the Material constructor overload, so the suction yield
                // carries no material of its own.
                Telmeza.Fem.Yield suction = new Telmeza.Fem.Yield((Data.Material)null, "SPWP");
                Head.Add(suction);
                // A null result means the option is absent, and that is treated as No.
                object cutoff = material.GetParameterValue("UseCavitationCutOff", null, true);
                // Here "pᵗ" is unboxed as a plain double, while "Sˢe" and "pᶠ" are read as arrays.
                // The stored limit is pᵗ − pᶠ; for example pᵗ = 50 and pᶠ = 10 give 40.
                if (cutoff != null && (Data.EYesNo)cutoff == Data.EYesNo.Yes && nodPar != null && nodPar.ContainsKey("pᵗ"))
                    suction.Par["pᵗ"] = (double)nodPar["pᵗ"] - pᶠ;
            }
            // The list holds at most one entry.
            return Head;

        }

        /// <summary>
        /// Get the su names for a list of materials
        /// </summary>
        /// <param name="materials">Materials.</param>
        /// <param name="prbSts">Problem status.</param>      
        public static List<String> GetSuNames(this IEnumerable<Data.Material> materials, Data.EDimensionality prbSts)
        {
            // Union keeps each name once, in first-seen order, across all materials. An empty
            // input or unknown types give an empty list.
            List<string> sus = new List<string>();
            foreach (Data.Material mat in materials)
            {
                string type = mat.MaterialTypeName.Name;
                switch (type)
                {
                    case "Mohr-Coulomb":
                    case "Drucker-Prager":
                    case "Hoek-Brown":
                    case "GSK":
                    case "Bolton":
                    case "Modified Cam Clay":
                    case "HMC":
                        // In axisymmetric problems these types contribute two names, otherwise
                        // only "s[u]". A mix of materials can therefore yield all three names.
                        sus = sus.Union(prbSts == Data.EDimensionality.Axisymmetric ? new List<string> { "s[uc]", "s[ue]" } : new List<string> { "s[u]" }).ToList();
                        break;
                    case "Tresca":
                        // A missing TSOption is read as Isotropic here.
                        object TresOpt = mat.GetParameterValue("TSOption", null, true);
                        Data.ETSOption TresOptVal = TresOpt != null ? (Data.ETSOption)TresOpt : Data.ETSOption.Isotropic;
                        // The anisotropic option forces the two-name set even outside axisymmetry.
                        sus = sus.Union(prbSts == Data.EDimensionality.Axisymmetric || TresOptVal == Data.ETSOption.Anisotropic ? new List<string> { "s[uc]", "s[ue]" } : new List<string> { "s[u]" }).ToList();
                        break;
                    case "AUS":
                        // AUS always contributes both names, regardless of dimensionality.
                        sus = sus.Union(new List<string> { "s[uc]", "s[ue]" }).ToList();
                        break;
                    // Other material types add no names.
                    default:
                        break;
                }
            }
            return sus;
        }
    }
}
