namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possible strenght properties of interface elements to be reduced.
    /// </summary>
    public enum EInterfaceSR
    {
		/// <summary>Cohesion and friction.</summary>
        [LocalizedDescription("Enm_c_Phi")]
        Phi = 0,

		/// <summary>Cohesion and tangent of friction.</summary>
        [LocalizedDescription("Enm_c_tanPhi")]
        TanPhi,
        /// <summary>
        /// Strength is 2, the only value beyond Phi and TanPhi.
        /// </summary>
        [Hidden] Strength,
        /// <summary>
        /// ConstantProportion equals Phi (0) and ConstantTangent equals TanPhi (1), so no
        /// comparison can tell them apart.
        /// </summary>
        [Hidden] ConstantProportion = Phi,
        [Hidden] ConstantTangent = TanPhi
    }
}
