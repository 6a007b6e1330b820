namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of spring model used in soil-pile stiffness parameter set selection.
    /// </summary>
    public enum EParSetSoilPileStiffness
    {
		/// <summary> Spring model is generated from internally calculated interaction factors.</summary>
        [LocalizedDescription("Enm_Default")]
        Default = 1,

		/// <summary> Spring model is generated from user input of interaction factors.</summary>
        [LocalizedDescription("Enm_InteractionFactors")]
        InteractionFactors,

		/// <summary> Spring model is generated from user input of spring stiffness and gap length.</summary>
        [LocalizedDescription("Enm_SpringStiffness")]
        SpringStiffness,
        /// <summary>
        /// BBCComparison is 4 and the next member is 5, continuing after SpringStiffness (3).
        /// </summary>
        [Hidden] BBCComparison,
        [Hidden] PlaxisKSoil,
        /// <summary>
        /// This equals Default (1), so it selects the same spring model rather than a new one.
        /// </summary>
        [Hidden] KishidaUchida = Default
    }
}
