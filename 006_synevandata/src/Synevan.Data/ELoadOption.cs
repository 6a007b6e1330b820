/*
 * Marks a load as Multiplier = 0 or Fixed = 1, each with a color key and a localization key. The
 * hidden aliases map other names onto these two values and repeat the same two attributes. Dead
 * and PorewaterBodyLoad resolve to Fixed (1), and NonPorewaterBodyLoad resolves to Multiplier (0).
 * A lookup through any of these names therefore yields the target's color and text.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        [Hidden] Load = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        [Hidden] Mass = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        [Hidden] Dead = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        [Hidden] Applied = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        [Hidden] PorewaterBodyLoad = Fixed,
        [AssociatedColor("LoadMultiplier", 1)]
        [LocalizedDescription("Enm_Multiplier")]
        [Hidden] NonPorewaterBodyLoad = Multiplier,
        [AssociatedColor("LoadFixed", 1)]
        [LocalizedDescription("Enm_Fixed")]
        [Hidden] Prescribed = Fixed
    }
}
