namespace Synevan.Data
{
    using Synevan.Localize;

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
        ByParentElt,
        GaussPoint,
        Interpolate,
        xOnly,
        [LocalizedDescription("Enm_Averaged")]
        ByNode = Averaged,
        [LocalizedDescription("Enm_Averaged")]
        Nodal = Averaged,
        [LocalizedDescription("Enm_Direct")]
        ByElement = Direct
    }
}
