namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of pile base locations.
    /// </summary>
    public enum EPileBaseLocation
    {
        /// <summary>None.</summary>
        [LocalizedDescription("Enm_None")]
        None = 0,
        /// <summary>Begin.</summary>
        [LocalizedDescription("Enm_Begin")]
        Bgn = 1,
        /// <summary>End.</summary>
        [LocalizedDescription("Enm_End")]
        End = 2
    }
}
