namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of load options.
    /// </summary>
    /// <remarks>
    /// AssociatedColor is used for coloring of each sub type.
    /// </remarks>
    public enum ELoadOption
    {
        /// <summary>Multiplier.</summary>
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        Multiplier = 0,

        /// <summary>Fixed.</summary>
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        Fixed = 1,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        Load = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        Mass = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        Dead = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        Applied = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        PorewaterBodyLoad = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        NonPorewaterBodyLoad = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        Prescribed = Fixed
    }
}
