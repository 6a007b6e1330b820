/*
 * Enumeration with Square at 0, so default(EYieldPlate) is Square.
 */
using Synevan.Localize;
using Synevan.Shared.Attributes;

namespace Synevan.Data
{
    public enum EYieldPlate
	{
        [LocalizedDescription("Enm_Square", "")]
        Square = 0,
        [LocalizedDescription("Enm_Diamond", "")]
        Diamond = 1,
        /// <summary>
        /// Hidden members continue after Diamond: Isotropic 2, K1 3, K2 4.
        /// </summary>
        [Hidden] Isotropic,
        [Hidden] K1,
        [Hidden] K2
	}
}
