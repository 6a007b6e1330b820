namespace Synevan.Data
{
    using Synevan.Localize;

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
        Global = 1
    }
}
