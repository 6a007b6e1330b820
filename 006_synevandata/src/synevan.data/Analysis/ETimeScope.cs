using Synevan.Localize;

namespace Synevan.Data
{
    public enum ETimeScope
	{
        [LocalizedDescription("Enm_LongTerm", "")]
        LongTerm = 1,
        [LocalizedDescription("Enm_ShortTerm", "")]
        ShortTerm = 2,
    }
}
