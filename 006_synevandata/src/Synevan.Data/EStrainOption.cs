namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enmuration of possible options in MSD computation.
    /// </summary>
    public enum EStrainOption
    {
		/// <summary>MSD default computation.</summary>
        [LocalizedDescription("Enm_StrainDefault")]
        Default = 1,

		/// <summary>MSD secant computation.</summary>
        [LocalizedDescription("Enm_StrainSecant")]
        Secant,
        /// <summary>
        /// These continue after Secant as All 3, First 4 and FirstSoilStructureInteraction 5. No
        /// member has value 0.
        /// </summary>
        All,
        First,
        FirstSoilStructureInteraction,
        /// <summary>
        /// TOTAL is another name for All (3).
        /// </summary>
        TOTAL = All
    }
}
