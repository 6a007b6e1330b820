namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of two main categories of load and used in limit analysis.
    /// </summary>
    public enum ELoadCategory
    {
		/// <summary>Multipler for external loading (concentrated, line, distributed and body types).</summary>
        [LocalizedDescription("Enm_Load")]
        ForceMultiplier = 0,

		/// <summary>Multiplier for gravity loading.</summary>
        [LocalizedDescription("Enm_Gravity")]
        GravityMultiplier = 1,
        /// <summary>
        /// These take 2 through 10 in order, so adding or moving one renumbers every member after
        /// it.
        /// </summary>
        [Hidden] ConcentratedLoad,
        [Hidden] Drained,
        [Hidden] Element,
        [Hidden] Field,
        [Hidden] MSC,
        [Hidden] MSR,
        [Hidden] Static,
        [Hidden] Undrained,
        [Hidden] UpdatedMech,
        /// <summary>
        /// ForceShare is 0 and Geo is 1. Each repeats its target's description, so reading the text
        /// through either name gives the same result.
        /// </summary>
        [LocalizedDescription("Enm_Load")]
        [Hidden] ForceShare = ForceMultiplier,
        [LocalizedDescription("Enm_Gravity")]
        [Hidden] Geo = GravityMultiplier
    }
}
