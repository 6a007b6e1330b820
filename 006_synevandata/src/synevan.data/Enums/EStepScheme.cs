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
        Target
    }
}
