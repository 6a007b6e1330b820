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
        Global = 1,
        Axisymmetric,
        [LocalizedDescription("Enm_Global")]
        Cartesian = Global,
        [LocalizedDescription("Enm_Global")]
        GlobalXY = Global,
        [LocalizedDescription("Enm_Global")]
        global = Global,
        [LocalizedDescription("Enm_Local")]
        local = Local,
        [LocalizedDescription("Enm_Local")]
        Tangential = Local
    }
}
