namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;
    /// <summary>
    /// Enumeration used to identify material parameter sets.
    /// </summary>	
    public enum EParSet
    {
        /// <summary> Set of parabolic/hyperbolic parameters.</summary>
        A = 0,
        /// <summary> Set of triangular parameters.</summary>
        B = 1,
        /// <summary> Nonlinear type material - parameter A = 2, parameter B >1.</summary>
        [LocalizedDescription("Enm_Nonlinear")]
        Nonlinear = 2,
        /// <summary> Graham Houlsby constitutive theory.</summary>
        [LocalizedDescription("Enm_GrahamHoulsby")]
        GrahamHoulsby = 3,
        /// <summary>
        /// Anisotropic is 4, and the list runs to Y_and_N at 19. Derived1 is 7, not 1. Any
        /// insertion shifts every later value.
        /// </summary>
        [Hidden] Anisotropic,
        [Hidden] Craig,
        [Hidden] Credo,
        [Hidden] Derived1,
        [Hidden] Directional,
        [Hidden] K_and_G,
        [Hidden] NonLinearElastic,
        [Hidden] Phase,
        [Hidden] Poisson,
        [Hidden] Primary,
        [Hidden] Resultant,
        [Hidden] Secondary,
        [Hidden] Shear,
        [Hidden] Standard,
        [Hidden] Stress,
        [Hidden] Y_and_N
    }
}
