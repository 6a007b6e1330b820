namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        /// <summary>
        /// Circular, LodeFixed, LodeVariable and VonMises take 3 to 6; no member is 0, which is
        /// what default gives.
        /// </summary>
        [Hidden] Circular,
        [Hidden] LodeFixed,
        [Hidden] LodeVariable,
        [Hidden] VonMises
    }
}
