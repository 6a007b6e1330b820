namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify load categories allocated to design approach.
    /// </summary>
    public enum EDALoadCategory
    {
		/// <summary>Permanent load.</summary>
        [LocalizedDescription("Enm_Permanent")]
        Permanent = 0,

		/// <summary>Variable load.</summary>
        [LocalizedDescription("Enm_Variable")]
        Variable = 1,

		/// <summary>Accidental load.</summary>
        [LocalizedDescription("Enm_Accidental")]
        Accidental = 2,
        /// <summary>
        /// Nominal and Reduction continue the count as 3 and 4 and carry no description, unlike the
        /// three above.
        /// </summary>
        [Hidden] Nominal,
        [Hidden] Reduction
    }
}
