namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of the location of the results.
    /// </summary>
    public enum EResultLocation
    {
		/// <summary>Integrated into points.</summary>
        [LocalizedDescription("Enm_Integrated")]
        Integrated = 0,

		/// <summary>Separated per element.</summary>
        [LocalizedDescription("Enm_Separated")]
        Separated = 1,
        /// <summary>
        /// SeparateFile equals Separated (1) and has no description attribute of its own.
        /// </summary>
        SeparateFile = Separated
    }
}
