using Synevan.Localize;

namespace Synevan.Data
{
    public enum EUpdateOption
	{
        [LocalizedDescription("Enm_Default", "")]
        Default = 1,
        [LocalizedDescription("Enm_Auto", "")]
        Auto = 2,
        [LocalizedDescription("Enm_User", "")]
        User = 3,
        UpdateFlow,
        UpdateStress,
        WriteAgain
    }
}
