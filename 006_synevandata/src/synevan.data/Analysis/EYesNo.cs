using Synevan.Localize;

namespace Synevan.Data
{
    public enum EYesNo
	{
        [LocalizedDescription("Enm_No", "")]
        No = 0,
        [LocalizedDescription("Enm_Yes", "")]
        Yes = 1,
        no = No,
        yes = Yes
	}
}
