namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possibilities mapping schemes.
    /// </summary>
    public enum EMappingScheme
    {
		/// <summary>Without smoothing (material point method).</summary>
        [LocalizedDescription("Enm_Direct")]
        Direct = 0,

		/// <summary>With smoothing (sector method).</summary>
        [LocalizedDescription("Enm_Averaged")]
        Averaged = 1,
        /// <summary>
        /// ByParentElt is 2, and the values run up to xOnly at 5.
        /// </summary>
        [Hidden] ByParentElt,
        [Hidden] GaussPoint,
        [Hidden] Interpolate,
        [Hidden] xOnly,
        /// <summary>
        /// ByNode and Nodal equal Averaged (1), and ByElement equals Direct (0). Each repeats its
        /// target's description.
        /// </summary>
        [LocalizedDescription("Enm_Averaged")]
        [Hidden] ByNode = Averaged,
        [LocalizedDescription("Enm_Averaged")]
        [Hidden] Nodal = Averaged,
        [LocalizedDescription("Enm_Direct")]
        [Hidden] ByElement = Direct
    }
}
