namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of possible modes to control the consolidation.
    /// </summary>
    public enum EConsolidationTarget
    {
		/// <summary>Time of consolidation.</summary>
        [LocalizedDescription("Enm_ConsolidationTime")]
        Time = 1,

		/// <summary>Degree of consolidation.</summary>
        [LocalizedDescription("Enm_ConsolidationDegree")]
        Degree = 2,
        Approach,
        Consolidation,
        Load,
        TotalStrain,
        [LocalizedDescription("Enm_ConsolidationTime")]
        TimeTarget = Time,
        [LocalizedDescription("Enm_ConsolidationDegree")]
        DegreeTarget = Degree,
        [LocalizedDescription("Enm_ConsolidationDegree")]
        DoC = Degree
    }
}
