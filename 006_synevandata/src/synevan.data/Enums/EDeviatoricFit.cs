namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of possible approximation approaches of the Mohr-Coulomb failure criterion.
    /// </summary>
    public enum EDeviatoricFit
    {
		/// <summary>Plane strain approximation.</summary>
        [LocalizedDescription("Enm_PlaneStrain")]
        PlaneStrain = 1,

		/// <summary>Triaxial compression approximation.</summary>
        [LocalizedDescription("Enm_TriaxialCompression")]
        TriaxialCompression,
        Circular,
        LodeFixed,
        LodeVariable,
        VonMises
    }
}
