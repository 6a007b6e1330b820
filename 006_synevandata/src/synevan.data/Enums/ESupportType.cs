namespace Synevan.Data
{
    using Synevan.Localize;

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
        AboveGround,
        Boundary,
        Expulsion,
        Mixim,
        NonIntegrated,
        Translation,
        [LocalizedDescription("Enm_SupportFree", "14~")]
        Free = NoneFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        Fixed = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        Encastre = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        Rigid = FullyFixed,
        [LocalizedDescription("Enm_SupportFull", "11~")]
        xy = FullyFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        Roller = NormalFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        SlidingHinge = NormalFixed,
        [LocalizedDescription("Enm_SupportNormal", "12~")]
        x = NormalFixed
    }
}
