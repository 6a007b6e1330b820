/*
 * Yes/no enumeration in which No is 0, so default(EYesNo) is No; the lowercase hidden names are
 * aliases for the same two values.
 */
using Synevan.Localize;
using Synevan.Shared.Attributes;

namespace Synevan.Data
{
    public enum EYesNo
	{
        [LocalizedDescription("Enm_No", "")]
        No = 0,
        [LocalizedDescription("Enm_Yes", "")]
        Yes = 1,
        [Hidden] no = No,
        [Hidden] yes = Yes
	}
}
