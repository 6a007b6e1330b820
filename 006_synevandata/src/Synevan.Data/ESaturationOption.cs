namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify model usage for transition from saturated to full saturated state.
    /// </summary>
    public enum ESaturationOption
    {
		/// <summary>Linear.</summary>
        [LocalizedDescription("Enm_Linear")]
        Linear = 0,

		/// <summary>vanGenuchten.</summary>
        [LocalizedDescription("Enm_vanGenuchten")]
        Genutchen = 1,

		/// <summary>Tangent hyperbolic.</summary>
        [LocalizedDescription("Enm_Tanh")]
        Tanh = 2,
        /// <summary>
        /// Hidden members continue the numbering after Tanh, so Atan is 3 and Constant is 4.
        /// </summary>
        [Hidden] Atan,
        [Hidden] Constant,
        /// <summary>
        /// vanGenuchten shares value 1 with Genutchen, so both names parse to the same option.
        /// </summary>
        [Hidden] vanGenuchten = Genutchen
    }
}
