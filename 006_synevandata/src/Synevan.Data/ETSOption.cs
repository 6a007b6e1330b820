/*
 * Enumeration in which only Standard and Generalised have localized descriptions; every other
 * member is marked Hidden.
 */
using Synevan.Localize;
using Synevan.Shared.Attributes;

namespace Synevan.Data
{
    public enum ETSOption
	{
        [LocalizedDescription("Enm_Standard", "")]
        Standard = 1,
        [LocalizedDescription("Enm_Generalized", "")]
        Generalised = 2,
        /// <summary>
        /// Absolute continues the numbering after Generalised, so the hidden members run from 3
        /// (Absolute) to 8 (TsFix).
        /// </summary>
        [Hidden] Absolute,
        [Hidden] RankineTrimmed,
        [Hidden] Relative,
        [Hidden] Tresca,
        [Hidden] Ts1Ts3,
        [Hidden] TsFix,
        /// <summary>
        /// Isotropic equals 1 and Anisotropic equals 2, so parsing either name gives the same value
        /// as Standard or Generalised. ToString on a shared value may return any of its names.
        /// </summary>
        [LocalizedDescription("Enm_Standard", "")]
        [Hidden] Isotropic = Standard,
        [LocalizedDescription("Enm_Generalized", "")]
        [Hidden] Anisotropic = Generalised
    }
}
