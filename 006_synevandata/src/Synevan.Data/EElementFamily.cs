namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possible solid elements to be used fo purpose of stress interpolation.
    /// </summary>
    public enum EElementFamily
    {
		/// <summary>Gauss element.</summary>
        [LocalizedDescription("Enm_Gauss")]
        Gauss = 0,

		/// <summary>Lagrange element.</summary>
        [LocalizedDescription("Enm_Lagrange")]
        Lagrange = 1,
        /// <summary>
        /// Standard to TRI take 2 to 10 by count; Gauss (0) is the default value.
        /// </summary>
        [Hidden] Standard,
        [Hidden] Displacement,
        [Hidden] P,
        [Hidden] Primary,
        [Hidden] Quad,
        [Hidden] Simplex,
        [Hidden] Solid,
        [Hidden] StressStrain,
        [Hidden] TRI,
        /// <summary>
        /// Lagrangian and LagrangeClassic are aliases of Lagrange (1).
        /// </summary>
        [LocalizedDescription("Enm_Lagrange")]
        [Hidden] Lagrangian = Lagrange,
        [LocalizedDescription("Enm_Lagrange")]
        [Hidden] LagrangeClassic = Lagrange
    }
}
