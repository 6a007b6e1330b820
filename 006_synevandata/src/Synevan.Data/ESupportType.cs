/*
 * Lists node support constraints: NormalFixed = 0, TangentialFixed = 1, FullyFixed = 2 and
 * NoneFixed = 3, each with a localization key and a second string. Hidden members AboveGround
 * through Translation take 4 to 9 with no text.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>Enumeration identifying different node type constraints.</summary>
    public enum ESupportType
    {
        /// <summary>(N) normal constraint.</summary>
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        NormalFixed = 0,
        /// <summary>(N+T) tangential constraint.</summary>
        [LocalizedDescription("Enm_SupportTangential", "13~")]
        TangentialFixed = 1,
        /// <summary>(N+T+Rx) normal, tangential and rotation constraint.</summary>
        [LocalizedDescription("Enm_SupportFull", "11~")]
        FullyFixed = 2,
        /// <summary>(None) free constraint.</summary>
        [LocalizedDescription("Enm_SupportFree", "14~")]
        NoneFixed = 3,
        [Hidden] AboveGround,
        [Hidden] Boundary,
        [Hidden] Expulsion,
        [Hidden] Mixim,
        [Hidden] NonIntegrated,
        [Hidden] Translation,
        /// <summary>
        /// Aliases map by constraint: Fixed, Encastre, Rigid and xy give FullyFixed (2), Roller,
        /// SlidingHinge and x give NormalFixed (0), and Free gives NoneFixed (3). Each alias
        /// repeats its target's two attribute arguments.
        /// </summary>
        [LocalizedDescription("Enm_SupportFree", "14~")]
        [Hidden] Free = NoneFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        [Hidden] Fixed = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        [Hidden] Encastre = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        [Hidden] Rigid = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        [Hidden] xy = FullyFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        [Hidden] Roller = NormalFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        [Hidden] SlidingHinge = NormalFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        [Hidden] x = NormalFixed
    }
}
