namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enmuration of possible parameter sets for dilation angle in GSK material.
    /// </summary>
    public enum EParSetGSK
    {
		/// <summary>Dilation angle parameters set for generic soil materials.</summary>
        [LocalizedDescription("Enm_General")]
        General = 0,

		/// <summary>Dilation angle parameters set for NGI-Sand material.</summary>
        [LocalizedDescription("Enm_NGISand")]
        NGISand,
        /// <summary>
        /// CompAngInt is 2, and the values run up to Standard at 6, following NGISand (1).
        /// </summary>
        [Hidden] CompAngInt,
        [Hidden] CompTension,
        [Hidden] Correlation,
        [Hidden] Regular,
        [Hidden] Standard
    }
}
