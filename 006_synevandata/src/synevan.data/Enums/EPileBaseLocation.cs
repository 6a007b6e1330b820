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
        End = 2,
        [LocalizedDescription("Enm_Begin")]
        Begin = Bgn,
        [LocalizedDescription("Enm_Begin")]
        bgn = Bgn,
        [LocalizedDescription("Enm_Begin")]
        AtStart = Bgn,
        [LocalizedDescription("Enm_Begin")]
        FanAtFirstEdge = Bgn,
        [LocalizedDescription("Enm_End")]
        end = End,
        [LocalizedDescription("Enm_End")]
        FanAtLastEdge = End,
        [LocalizedDescription("Enm_None")]
        No = None,
        [LocalizedDescription("Enm_None")]
        none = None,
        [LocalizedDescription("Enm_None")]
        NoSpecialBase = None,
        [LocalizedDescription("Enm_None")]
        NotActive = None
    }
}
