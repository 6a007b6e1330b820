/*
 * Time-scope enumeration. LongTerm (1) and ShortTerm (2) are the members with descriptions, and
 * many hidden alias names map onto those two values.
 */
using Synevan.Localize;
using Synevan.Shared.Attributes;

namespace Synevan.Data
{
    public enum ETimeScope
	{
        [LocalizedDescription("Enm_LongTerm", "")]
        LongTerm = 1,
        [LocalizedDescription("Enm_ShortTerm", "")]
        ShortTerm = 2,
        /// <summary>
        /// These hidden members continue after ShortTerm, so Dynamic is 3 and Transient is 8; none
        /// of them shares a value with another name.
        /// </summary>
        [Hidden] Dynamic,
        [Hidden] Actual,
        [Hidden] Dissipation,
        [Hidden] LE,
        [Hidden] Reduction,
        [Hidden] Transient,
        /// <summary>
        /// Short, Undrained, Instantaneous and InstantaneousResponse all equal ShortTerm (2), so
        /// parsing any of these names gives 2. ToString on 2 may return any of these names, not
        /// always ShortTerm.
        /// </summary>
        [LocalizedDescription("Enm_ShortTerm", "")]
        [Hidden] Short = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        [Hidden] Undrained = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        [Hidden] Instantaneous = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        [Hidden] InstantaneousResponse = ShortTerm,
        /// <summary>
        /// Static, Effective and Sustained all equal LongTerm (1) and carry the same description.
        /// </summary>
        [LocalizedDescription("Enm_LongTerm", "")]
        [Hidden] Static = LongTerm,
        [LocalizedDescription("Enm_LongTerm", "")]
        [Hidden] Effective = LongTerm,
        [LocalizedDescription("Enm_LongTerm", "")]
        [Hidden] Sustained = LongTerm
    }
}
