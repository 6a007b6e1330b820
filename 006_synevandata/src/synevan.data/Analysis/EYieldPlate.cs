using Synevan.Localize;

namespace Synevan.Data
{
    public enum EYieldPlate
	{
        [LocalizedDescription("Enm_Square", "")]
        Square = 0,
        [LocalizedDescription("Enm_Diamond", "")]
        Diamond = 1,
        Isotropic,
        K1,
        K2
	}
}
