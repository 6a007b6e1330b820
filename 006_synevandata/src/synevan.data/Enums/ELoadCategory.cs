namespace Synevan.Data
{
    using Synevan.Localize;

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
        ConcentratedLoad,
        Drained,
        Element,
        Field,
        MSC,
        MSR,
        Static,
        Undrained,
        UpdatedMech,
        [LocalizedDescription("Enm_Load")]
        ForceShare = ForceMultiplier,
        [LocalizedDescription("Enm_Gravity")]
        Geo = GravityMultiplier
    }
}
