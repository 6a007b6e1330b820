using Synevan.Localize;

namespace Synevan.Data
{
    public enum ETimeScope
	{
        [LocalizedDescription("Enm_LongTerm", "")]
        LongTerm = 1,
        [LocalizedDescription("Enm_ShortTerm", "")]
        ShortTerm = 2,
        Dynamic,
        Actual,
        Dissipation,
        LE,
        Reduction,
        Transient,
        [LocalizedDescription("Enm_ShortTerm", "")]
        Short = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        Undrained = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        Instantaneous = ShortTerm,
        [LocalizedDescription("Enm_ShortTerm", "")]
        InstantaneousResponse = ShortTerm,
        [LocalizedDescription("Enm_LongTerm", "")]
        Static = LongTerm,
        [LocalizedDescription("Enm_LongTerm", "")]
        Effective = LongTerm,
        [LocalizedDescription("Enm_LongTerm", "")]
        Sustained = LongTerm
    }
}
