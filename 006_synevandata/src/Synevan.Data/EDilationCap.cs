namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possible modes to cap the dilation angle.
    /// </summary>
    public enum EDilationCap
    {
		/// <summary>Model without cap.</summary>
        [LocalizedDescription("Enm_No")]
        No = 1,

		/// <summary>Model with volumetric cap.</summary>
        [LocalizedDescription("Enm_Volumetric")]
        Volumetric,

		/// <summary>Model with shear strain cap.</summary>
        [LocalizedDescription("Enm_Shear")]
        Shear,
        /// <summary>
        /// Yes takes 4 by count; Deviatoric and Distortional are aliases of Shear (3). No member is
        /// 0.
        /// </summary>
        [Hidden] Yes,
        [Hidden] Deviatoric = Shear,
        [Hidden] Distortional = Shear
    }
}
