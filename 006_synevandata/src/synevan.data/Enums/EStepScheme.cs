namespace Synevan.Data
{
    using Synevan.Localize;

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
        ArcLength,
        Limit,
        Load,
        MEP,
        Manual,
        Regular,
        [LocalizedDescription("Enm_Auto")]
        Automatic = Auto,
        [LocalizedDescription("Enm_Target")]
        MEPtarget = Target
    }
}
