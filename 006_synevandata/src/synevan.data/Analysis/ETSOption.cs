using Synevan.Localize;

namespace Synevan.Data
{
    public enum ETSOption
	{
        [LocalizedDescription("Enm_Standard", "")]
        Standard = 1,
        [LocalizedDescription("Enm_Generalized", "")]
        Generalised = 2,
        Absolute,
        RankineTrimmed,
        Relative,
        Tresca,
        Ts1Ts3,
        TsFix,
        [LocalizedDescription("Enm_Standard", "")]
        Isotropic = Standard,
        [LocalizedDescription("Enm_Generalized", "")]
        Anisotropic = Generalised
    }
}
