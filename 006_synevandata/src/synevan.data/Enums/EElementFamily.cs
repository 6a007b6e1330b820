namespace Synevan.Data
{
    using Synevan.Localize;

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
        Standard,
        Displacement,
        P,
        Primary,
        Quad,
        Simplex,
        Solid,
        StressStrain,
        TRI,
        [LocalizedDescription("Enm_Lagrange")]
        Lagrangian = Lagrange,
        [LocalizedDescription("Enm_Lagrange")]
        LagrangeClassic = Lagrange
    }
}
