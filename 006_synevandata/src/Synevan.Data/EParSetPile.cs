namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// enumertation of Parameter set for Pile.
    /// </summary>
    /// <remarks>
    /// Choose shape based on cross section.
    /// </remarks>
    public enum EParSetPile
    {
        /// <summary>Pile  with massive circular cross section.</summary>
        [LocalizedDescription("Enm_MassiveCircular")]
        MassiveCircular = 1,

        /// <summary>Pile  with circular tube</summary>
        [LocalizedDescription("Enm_CircularTube")]
        CircularTube = 2,

        /// <summary>Pile with massive square cross section.</summary>
        [LocalizedDescription("Enm_MassiveSquare")]
        MassiveSquare = 3,

        /// <summary>Pile, with user-defined parameter set A, B, C and D.</summary>
        [LocalizedDescription("Enm_User")]
        User = 4,
        /// <summary>
        /// Circular, Hollow and Rectangular equal 1, 2 and 3; User (4) has no alias. No member is
        /// 0, so default(EParSetPile) names no shape.
        /// </summary>
        [Hidden] Circular = MassiveCircular,
        [Hidden] Hollow = CircularTube,
        [Hidden] Rectangular = MassiveSquare
    }
}
