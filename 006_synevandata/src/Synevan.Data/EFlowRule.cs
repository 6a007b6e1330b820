namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used for type of plastic potential.
    /// </summary>
    public enum EFlowRule
    {
        /// <summary>Associated plastic potential.</summary>
        [LocalizedDescription("Enm_Associated")]
        Associated = 1,

        /// <summary>Non-Associated plastic potential.</summary>
        [LocalizedDescription("Enm_Nonassociated")]
        [Hidden("SynevanG3")]
        NonAssociated,
        /// <summary>
        /// Nonassociated differs from NonAssociated only in case and shares its value 2, but
        /// carries no description.
        /// </summary>
        [Hidden] Nonassociated = NonAssociated
    }
}
