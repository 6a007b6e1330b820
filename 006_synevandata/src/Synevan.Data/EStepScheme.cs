namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify choices in stepping scheme for elasto-plastic analysis.
    /// </summary>
    public enum EStepScheme
    {
        /// <summary>Stepping is based on a target value.</summary>
        [LocalizedDescription("Enm_Auto")]
        Auto = 1,

        /// <summary>Stepping is at given target value.</summary>
        [LocalizedDescription("Enm_Target")]
        Target,
        /// <summary>
        /// Numbering starts at 1, so no member has value 0. The hidden members run from ArcLength 3
        /// to Regular 8.
        /// </summary>
        [Hidden] ArcLength,
        [Hidden] Limit,
        [Hidden] Load,
        [Hidden] MEP,
        [Hidden] Manual,
        [Hidden] Regular,
        /// <summary>
        /// Automatic and MEPtarget are aliases of Auto (1) and Target (2).
        /// </summary>
        [LocalizedDescription("Enm_Auto")]
        [Hidden] Automatic = Auto,
        [LocalizedDescription("Enm_Target")]
        [Hidden] MEPtarget = Target
    }
}
