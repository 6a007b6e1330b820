namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possible modes to control the multiple elasto-plastic stages.
    /// </summary>
    public enum EMEPtarget
    {
		/// <summary>Displacement mode.</summary>
        [LocalizedDescription("Enm_Displacement")]
        Displacement = 1,

		/// <summary>Multiplier mode.</summary>
        [LocalizedDescription("Enm_Multiplier")]
        Multiplier,

		/// <summary>Work mode.</summary>
        [LocalizedDescription("Enm_Work")]
        Work,
        /// <summary>
        /// Load is 4, and the hidden members run up to RuntimeTarget at 11. No member is 0, so
        /// default(EMEPtarget) has no name.
        /// </summary>
        [Hidden] Load,
        [Hidden] Acceleration,
        [Hidden] Approach,
        [Hidden] Both,
        [Hidden] External,
        [Hidden] Failure,
        [Hidden] Reduction,
        [Hidden] RuntimeTarget
    }
}
