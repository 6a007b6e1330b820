/*
 * Marks a pile base location as None = 0, Bgn = 1 or End = 2. Every hidden alias repeats its
 * target's localization key. Begin, bgn, AtStart and FanAtFirstEdge all parse to 1 and show the
 * Begin text. end and FanAtLastEdge parse to 2, while No, none, NoSpecialBase and NotActive parse
 * to 0.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        [Hidden] Begin = Bgn,
        [LocalizedDescription("Enm_Begin")]
        [Hidden] bgn = Bgn,
        [LocalizedDescription("Enm_Begin")]
        [Hidden] AtStart = Bgn,
        [LocalizedDescription("Enm_Begin")]
        [Hidden] FanAtFirstEdge = Bgn,
        [LocalizedDescription("Enm_End")]
        [Hidden] end = End,
        [LocalizedDescription("Enm_End")]
        [Hidden] FanAtLastEdge = End,
        [LocalizedDescription("Enm_None")]
        [Hidden] No = None,
        [LocalizedDescription("Enm_None")]
        [Hidden] none = None,
        [LocalizedDescription("Enm_None")]
        [Hidden] NoSpecialBase = None,
        [LocalizedDescription("Enm_None")]
        [Hidden] NotActive = None
    }
}
