/*
 * Selects the coordinate system for output plots, with Local = 0 and Global = 1, while
 * Axisymmetric follows as 2 with no display text. Each hidden alias repeats the display key of the
 * value it shares, so every name for 0 or 1 shows the same text.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify coordinate system on output plots.
    /// </summary>
    public enum ECoordinateSystem
    {
		/// <summary>Local system.</summary>
        [LocalizedDescription("Enm_Local")]
        Local = 0,

		/// <summary>Global system.</summary>
        [LocalizedDescription("Enm_Global")]
        Global = 1,
        [Hidden] Axisymmetric,
        [LocalizedDescription("Enm_Global")]
        [Hidden] Cartesian = Global,
        [LocalizedDescription("Enm_Global")]
        [Hidden] GlobalXY = Global,
        [LocalizedDescription("Enm_Global")]
        [Hidden] global = Global,
        [LocalizedDescription("Enm_Local")]
        [Hidden] local = Local,
        [LocalizedDescription("Enm_Local")]
        [Hidden] Tangential = Local
    }
}
