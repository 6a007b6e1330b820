namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        /// <summary>
        /// Approach to TotalStrain take 3 to 6.
        /// </summary>
        [Hidden] Approach,
        [Hidden] Consolidation,
        [Hidden] Load,
        [Hidden] TotalStrain,
        /// <summary>
        /// Each alias repeats its target's description because attributes are read from each field,
        /// not from the shared number.
        /// </summary>
        [LocalizedDescription("Enm_ConsolidationTime")]
        [Hidden] TimeTarget = Time,
        [LocalizedDescription("Enm_ConsolidationDegree")]
        [Hidden] DegreeTarget = Degree,
        [LocalizedDescription("Enm_ConsolidationDegree")]
        [Hidden] DoC = Degree
    }
}
