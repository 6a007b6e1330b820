using Synevan.Localize;

namespace Synevan.Data
{
    public enum ETSOption
	{
        [LocalizedDescription("Enm_Standard", "")]
        Standard = 1,
        [LocalizedDescription("Enm_Generalized", "")]
        Generalised = 2,
    }
}
