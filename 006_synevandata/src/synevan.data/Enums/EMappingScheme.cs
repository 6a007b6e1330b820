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
        Averaged = 1
    }
}
